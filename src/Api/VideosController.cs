/*
 * Exposes videos over HTTP through one VideoService that all controller instances share. GET
 * returns a JSON page of videos as a string. POST turns a JSON body into a Video and stores it.
 * PUT with id 1 deletes a video by the id given in the body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using MovieMvc.Core;
using MovieMvc.Model;

namespace MovieMvc.Api
{
    public class VideosController : ApiController
    {
        /// <summary>
        /// Static instance created on first use under the lock below, so every request reuses one
        /// service and its Cassandra session.
        /// </summary>
        private static VideoService _videoService = null;
        private static readonly object _videoServiceLock = new object();
        protected VideoService VideoService
        {
            get
            {
                lock (_videoServiceLock)
                {
                    if (_videoService == null)
                        _videoService = new VideoService();
                }
                return _videoService;
            }
        }

        // GET api/<controller>
        public string Get()
        {
            return VideoService.GetVideos(1);
        }
        
        public string Get(int id)
        {
            return VideoService.GetVideos(id);
        }
        // POST api/<controller>
        public string Post([FromBody]JToken jsonbody)
        {
            
            Video video = new Video();

            string description = jsonbody["description"].ToString();
            string username = jsonbody["username"].ToString();
            string videoname = jsonbody["videoname"].ToString();
            // The location object must carry a YouTube key, and only that entry is copied into the
            // video's location map.
            string location = jsonbody["location"]["YouTube"].ToString();
            // Tags come as one comma-separated string, so "a,b" becomes two tags.
            string[] tags = jsonbody["_tags"].ToString().Split(',');
            string videoid = string.Empty;

            // Videoid is optional: when it is absent or empty a new Guid is generated below, and
            // otherwise Guid.Parse throws on text that is not a Guid.
            if (jsonbody["videoid"] != null)
                videoid = jsonbody["videoid"].ToString();

            video.description = description;
            video.location = new SortedDictionary<string, string>();
            video.location.Add("YouTube", location);
            video.tags = tags;
            video.upload_date = DateTime.Now;
            video.username = username;
            video.videoid = (string.IsNullOrEmpty(videoid) ? Guid.NewGuid() : Guid.Parse(videoid));
            video.videoname = videoname;

            VideoService.InsertVideo(video);
            return "OK";
        }

        // PUT api/<controller>/5
        public void Put(int id, [FromBody]string value) {
            // Id 1 deletes the video whose id string is the body; other ids are ignored.
            switch (id)
            {
                case 1:
                    VideoService.DeleteVideo(value);
                    break;
                default:
                    break;
            }
        }

        // DELETE api/<controller>/5
        public void Delete(int id)
        {
        }
    }
}
