/*
 * Video record for the videos table. Videoid and upload_date are nullable, so missing or
 * mismatched values stay null. Location maps a provider key, such as YouTube, to a value.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace MovieMvc.Model
{
    public class Video
    {
        public Guid? videoid { get; set; }

        public string description { get; set; }

        public SortedDictionary<string, string> location { get; set; }

        public IEnumerable<string> tags { get; set; }
        
        public DateTimeOffset? upload_date { get; set; }

        public string username { get; set; }

        public string videoname { get; set; }
    }
}
