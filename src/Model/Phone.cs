/*
 * Phone number with optional tags, stored as a nested user-defined type within Address.
 */
using System.Collections.Generic;
using System.Web;

namespace MovieMvc.Model
{
    public class Phone
    {
        public string number { get; set; }

        public IEnumerable<string> tags { get; set; }
    }
}
