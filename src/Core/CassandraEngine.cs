/*
 * Owns one Cassandra cluster and one session built from the cassandraNodes app setting, and serves
 * pages of rows from them. GetSession must run before FetchRowsWithPage, because paging executes
 * on the session field that only GetSession sets. A page is reached by running the statement once
 * per page, with each run resuming from the previous run's paging state. The last result is then
 * trimmed to the requested rows.
 */
using System;
using System.Collections.Generic;
using Cassandra;
using Cassandra.Mapping;
using System.Configuration;

namespace MovieMvc.Core
{
    public class CassandraEngine
    {
        private Cluster cluster = null;
        private ISession session = null;
        private readonly IMapper mapper = null;

        public CassandraEngine()
        {
            SetCluster();
        }

        /// <summary>
        /// Builds the cluster only once; later calls keep the existing one.
        /// </summary>
        void SetCluster()
        {
            if(cluster == null)
            {
                cluster = Connect();
            }
        }

        /// <summary>
        /// Create a session
        /// </summary>
        /// <returns></returns>
        public ISession GetSession()
        {
            // Lazily creates the cluster and a single session, then returns that same session on
            // every later call.
            if(cluster == null)
            {
                SetCluster();
                session = cluster.Connect();
            } else
            {
                if(session == null)
                    session = cluster.Connect();
            }

            return session;
        }

        private Cluster Connect()
        {
            // Contact points come from a comma-separated setting; if the key is absent the setting
            // is null and Split throws.
            var allNodes = GetAppSetting("cassandraNodes").Split(',');

            // Every query defaults to consistency level One and to the videodb keyspace.
            var options = new QueryOptions()
                .SetConsistencyLevel(ConsistencyLevel.One);

            var result = Cluster.Builder()
                .AddContactPoints(allNodes)
                .WithDefaultKeyspace("videodb")
                .WithQueryOptions(options)
                .Build();
            return result;
        }
        private string GetAppSetting(string key)
        {
            string result = ConfigurationManager.AppSettings[key];
            return result;
        }

        private void Close()
        {
            cluster.Shutdown(-1);
        }

        /// <summary>
        /// Fetch rows with paging
        /// </summary>
        /// <param name="statement"></param>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public List<Row> FetchRowsWithPage(Statement statement, int start, int size)
        {
            // Start is 1-based, so start 21 with size 10 yields rows 21 to 30.
            RowSet result = SkipRows(statement, start, size);
            var rows = GetRows(result, start, size);
            return rows;
        }

        /// <summary>
        /// This function is so tightly bound with DataStax Cassandra database that we put it here.
        /// </summary>
        /// <param name="statement"></param>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private RowSet SkipRows(IStatement statement, int start, int size)
        {
            RowSet result = null;
            int pageNumber = GetPageNumber(start, size);
            byte[] pagingState = null;

            // The page size makes each Execute return at most size rows, plus a paging state for
            // the next page.
            statement.SetPageSize(size);

            bool reachedEnd = false;
            for (int i = 0; i < pageNumber; i++)
            {
                if (pagingState != null)
                {
                    // Setting the paging state makes the next Execute resume where the previous
                    // page ended.
                    statement = statement.SetPagingState(pagingState);
                }
                result = session.Execute(statement);
                pagingState = result.PagingState;
                // After the server reports no more pages, one further iteration is allowed. A
                // second end-of-data page means start lies past the last row, so null is returned
                // and GetRows yields an empty list.
                if (result.IsFullyFetched && pagingState == null)
                {
                    if (reachedEnd)
                        return null;
                    reachedEnd = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Get page number for current page. this function is DataStax specific.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private int GetPageNumber(int start, int size)
        {
            if (start < 1)
                throw new Exception("Starting row must be larger than 1");
            int pageNumber = 1;
            if (start > size)
            {
                // Integer division maps start to its page: start 11 with size 10 gives 10/10+1 =
                // 2, while start 10 stays on page 1.
                pageNumber = (start - 1) / size + 1;
            }
            return pageNumber;
        }

        private List<Row> GetRows(RowSet result, int start, int size)
        {
            List<Row> rows = new List<Row>(size);
            if (result == null)
                return rows;
            // This is the offset of start within its page: start 15 with size 10 skips the first 4
            // rows. The services pass starts of the form 10n+1, so for them skip is 0.
            int skip = (start - 1) % size;
            int idx = 0;
            foreach (var row in result)
            {
                // Collection stops once size rows are gathered.
                if (rows.Count >= size)
                    break;
                if (idx >= skip)
                {
                    rows.Add(row);
                }
                idx ++;
            }
            return rows;
        }
    }
}
