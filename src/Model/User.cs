/*
 * User record mapped to the videodb.users table and returned as JSON by GetUsers. Password carries
 * JsonIgnore, so it never appears in serialized output. Timestamp holds created_date as text.
 */
using System.Collections.Generic;
using System.Web;
using Cassandra.Mapping.Attributes;
using Newtonsoft.Json;

namespace MovieMvc.Model
{
    [Table("videodb.users")]
    public class User
    {
        public string username { get; set; }
        
        public string firstname { get; set; }
        
        public string lastname { get; set; }

        public IEnumerable<string> email { get; set; }

        [JsonIgnore]
        public string password { get; set; }

        public string timestamp { get; set; }

        public Address address { get; set; }
    }
}
