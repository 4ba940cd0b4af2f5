// Stand-in for the DataStax Cassandra driver: the members that src/ calls, written from those callers.
// Every session talks to the one in-memory node in Node.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Cassandra
{
    /// <summary>
    /// Only One is defined in this stub, while the driver's enum also has levels such as Quorum and
    /// All.
    /// </summary>
    public enum ConsistencyLevel { One }

    public class QueryOptions
    {
        // A single node answers at every consistency level.
        public QueryOptions SetConsistencyLevel(ConsistencyLevel level)
        {
            return this;
        }
    }

    public class Builder
    {
        private readonly List<string> contactPoints = new List<string>();
        private string keyspace;

        public Builder AddContactPoints(params string[] addresses)
        {
            contactPoints.AddRange(addresses.Select(a => a.Trim()));
            return this;
        }

        public Builder WithDefaultKeyspace(string name)
        {
            keyspace = name;
            return this;
        }

        /// <summary>
        /// The options are dropped in this stub, whereas the driver's builder keeps them for the
        /// cluster it builds.
        /// </summary>
        public Builder WithQueryOptions(QueryOptions options)
        {
            return this;
        }

        public Cluster Build()
        {
            return new Cluster(contactPoints, keyspace);
        }
    }

    public class Cluster
    {
        private readonly List<string> contactPoints;
        private readonly string keyspace;

        internal Cluster(List<string> contactPoints, string keyspace)
        {
            this.contactPoints = contactPoints;
            this.keyspace = keyspace;
        }

        public static Builder Builder()
        {
            return new Builder();
        }

        /// <summary>The node runs in this process, so it is reached only at an address of this machine.</summary>
        public ISession Connect()
        {
            IPAddress address;
            // With no loopback contact point this stub throws InvalidOperationException, where the
            // driver throws NoHostAvailableException after trying the hosts over the network; a
            // host name other than localhost is never resolved here.
            if (!contactPoints.Any(p => p == "localhost" || (IPAddress.TryParse(p, out address) && IPAddress.IsLoopback(address))))
                throw new InvalidOperationException("No host available at " + string.Join(", ", contactPoints));
            if (keyspace != null)
                Node.UseKeyspace(keyspace);
            return new Session(keyspace);
        }

        /// <summary>Nothing to close: the sessions hold no connections.</summary>
        public void Shutdown(int timeoutMs)
        {
        }
    }

    public interface ISession
    {
        UdtMappingDefinitions UserDefinedTypes { get; }
        PreparedStatement Prepare(string cqlQuery);
        RowSet Execute(IStatement statement);
    }

    internal class Session : ISession
    {
        private readonly string keyspace;

        internal Session(string keyspace)
        {
            this.keyspace = keyspace;
            UserDefinedTypes = new UdtMappingDefinitions();
        }

        public UdtMappingDefinitions UserDefinedTypes { get; private set; }

        public PreparedStatement Prepare(string cqlQuery)
        {
            // The query is not checked in this stub, so bad CQL fails only at Execute, whereas the
            // driver prepares it on the server and throws at Prepare.
            return new PreparedStatement(cqlQuery);
        }

        public RowSet Execute(IStatement statement)
        {
            var s = (Statement)statement;
            return Node.Execute(keyspace, UserDefinedTypes.Types, s.Cql, s.Values, s.PageSize, s.PagingState);
        }
    }

    /// <summary>Which class stands for each user defined type when its values are read.</summary>
    public class UdtMappingDefinitions
    {
        internal readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        public void Define(params UdtMap[] maps)
        {
            foreach (var map in maps)
                Types[map.UdtName] = map.NetType;
        }
    }

    public class UdtMap
    {
        internal Type NetType;
        internal string UdtName;

        public static UdtMap For<T>()
        {
            return new UdtMap { NetType = typeof(T), UdtName = typeof(T).Name.ToLowerInvariant() };
        }
    }

    public interface IStatement
    {
        IStatement SetPageSize(int pageSize);
        IStatement SetPagingState(byte[] pagingState);
    }

    public abstract class Statement : IStatement
    {
        internal string Cql;
        internal object[] Values = new object[0];
        internal int PageSize = 5000;
        internal byte[] PagingState;

        public IStatement SetPageSize(int pageSize)
        {
            PageSize = pageSize;
            return this;
        }

        public IStatement SetPagingState(byte[] pagingState)
        {
            PagingState = pagingState;
            return this;
        }
    }

    public class SimpleStatement : Statement
    {
        public SimpleStatement(string query)
        {
            Cql = query;
        }
    }

    public class BoundStatement : Statement
    {
    }

    public class PreparedStatement
    {
        private readonly string cql;

        internal PreparedStatement(string cql)
        {
            this.cql = cql;
        }

        public BoundStatement Bind(params object[] values)
        {
            return new BoundStatement { Cql = cql, Values = values };
        }
    }

    public class CqlColumn
    {
        public string Name { get; internal set; }
        public Type Type { get; internal set; }
    }

    public class Row
    {
        private readonly CqlColumn[] columns;
        private readonly object[] values;

        internal Row(CqlColumn[] columns, object[] values)
        {
            this.columns = columns;
            this.values = values;
        }

        public CqlColumn GetColumn(string name)
        {
            return columns.FirstOrDefault(c => c.Name == name);
        }

        public object GetValue(Type type, int index)
        {
            return values[index];
        }

        public T GetValue<T>(int index)
        {
            return values[index] == null ? default(T) : (T)values[index];
        }
    }

    /// <summary>One page of rows; enumerating it goes on into the pages after it.</summary>
    public class RowSet : IEnumerable<Row>
    {
        private readonly List<Row> rows;
        private readonly Func<byte[], RowSet> fetchPage;

        internal RowSet(List<Row> rows, byte[] pagingState, Func<byte[], RowSet> fetchPage)
        {
            this.rows = rows;
            this.fetchPage = fetchPage;
            PagingState = pagingState;
        }

        public byte[] PagingState { get; private set; }

        public bool IsFullyFetched
        {
            get { return PagingState == null; }
        }

        public IEnumerator<Row> GetEnumerator()
        {
            for (var page = this; page != null; page = page.PagingState == null ? null : page.fetchPage(page.PagingState))
                foreach (var row in page.rows)
                    yield return row;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Cassandra.Mapping
{
    public interface IMapper
    {
    }

    public class Mapper : IMapper
    {
        /// <summary>
        /// The session is ignored in this stub, while the driver's mapper runs its queries through
        /// it.
        /// </summary>
        public Mapper(ISession session)
        {
        }
    }
}

namespace Cassandra.Mapping.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
