/*
 * One page of videos plus totalCount, serialized to JSON by VideoService.GetVideos.
 */
using System.Collections.Generic;
using System.Web;

namespace MovieMvc.Model
{
    public class VideoModel
    {
        public long totalCount { get; set; }

        public List<Video> videos { get; set; }
    }
}
