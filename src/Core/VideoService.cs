/*
 * Stores, lists and deletes videos in Cassandra, keeping the videos table and the
 * username_video_index table in step. Each instance opens its own CassandraEngine session in the
 * constructor. Reads page through the engine and return JSON. Inserts and deletes touch both
 * tables, so a user's index entries match their videos.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Cassandra;
using Cassandra.Mapping;
using MovieMvc.Core;
using MovieMvc.Model;
using Newtonsoft.Json;

namespace MovieMvc.Core
{
    public class VideoService
    {
        protected readonly ISession session = null;
        protected readonly IMapper mapper = null;
        protected readonly CassandraEngine engine;
        public VideoService()
        {
            this.engine = new CassandraEngine();
            this.session = engine.GetSession();
            this.mapper = new Mapper(session);
        }


        public string GetVideos(int page)
        {
            VideoModel model = new VideoModel();
            var query = "SELECT * FROM videos;";
            var statement = new SimpleStatement(query);

            // Pages hold 10 rows, so page 2 gives start 11; totalCount below is start plus the
            // rows returned, for example 11 + 10 = 21.
            var start = (page <= 1) ? 1 : (page - 1) * 10 + 1;
            var rows = engine.FetchRowsWithPage(statement, start, 10);

            model.totalCount = start + rows.Count;
            model.videos = new List<Video>();
            foreach (Row row in rows)
            {
                // Columns are read by position in the order SELECT * returns: videoid 0,
                // description 1, location 2, tags 3, upload_date 4, username 5, videoname 6. If a
                // type does not match, the as cast leaves that property null.
                model.videos.Add(new Video()
                {
                    videoid = ((row.GetValue(row.GetColumn("videoid").Type, 0) == null) ? Guid.Empty : (row.GetValue(row.GetColumn("videoid").Type, 0) as Guid?))
                    ,
                    videoname = (row.GetValue(row.GetColumn("videoname").Type, 6) == null ? "" : row.GetValue(row.GetColumn("videoname").Type, 6).ToString())
                    ,
                    username = (row.GetValue(row.GetColumn("username").Type, 5) == null ? "" : row.GetValue(row.GetColumn("username").Type, 5).ToString())
                    ,
                    description = (row.GetValue(row.GetColumn("description").Type, 1) == null ? "" : row.GetValue(row.GetColumn("description").Type, 1).ToString())
                    ,
                    upload_date = row.GetValue(row.GetColumn("upload_date").Type, 4) as DateTimeOffset?
                    ,
                    location = row.GetValue(row.GetColumn("location").Type, 2) as SortedDictionary<string, string>
                    ,
                    tags = row.GetValue(row.GetColumn("tags").Type, 3) as string[]
                }
                );
            }
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Insert a single video
        /// </summary>
        /// <param name="video"></param>
        public void InsertVideo(Video video)
        {
            var query = "INSERT INTO videos(videoid, videoname, username, description, location, tags, upload_date) VALUES(?,?,?,?,?,?,?);";
            var ps = session.Prepare(query);
            // Location and tags bind to the CQL map and collection columns, and upload_date is the
            // value the caller set.
            var bound = ps.Bind(video.videoid, video.videoname, video.username, video.description, video.location, video.tags, video.upload_date);
            session.Execute(bound);

            // The index row is a separate write, so a failure here leaves the videos row without
            // its index entry.
            query = "INSERT INTO username_video_index(username, videoid, upload_date, videoname) VALUES(?,?,?,?);";
            ps = session.Prepare(query);
            bound = ps.Bind(video.username, video.videoid, video.upload_date, video.videoname);
            session.Execute(bound);
        }

        public void DeleteVideo(string videoid)
        {
            // The owner's username is read first because the index row is keyed by username and
            // videoid, and that username is gone once the videos row is deleted. Guid.Parse throws
            // on a malformed id before anything is deleted.
            var query = "SELECT username FROM videos WHERE videoid = ?";
            var ps = session.Prepare(query);
            var indexed = session.Execute(ps.Bind(Guid.Parse(videoid)));

            query = "DELETE FROM videos WHERE videoid = ?";
            ps = session.Prepare(query);
            var bound = ps.Bind(Guid.Parse(videoid));
            session.Execute(bound);

            query = "DELETE FROM username_video_index WHERE username = ? AND videoid = ?";
            ps = session.Prepare(query);
            // If no video matched, the result is empty and no index rows are deleted.
            foreach (Row row in indexed)
            {
                session.Execute(ps.Bind(row.GetValue<string>(0), Guid.Parse(videoid)));
            }
        }
    }
}
