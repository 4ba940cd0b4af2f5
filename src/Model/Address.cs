/*
 * Address value stored as a Cassandra user-defined type inside a user row; UserService maps it
 * with UdtMap, and phones holds the nested Phone values.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace MovieMvc.Model
{
    public class Address
    {
        public string street { get; set; }

        public string city { get; set; }

        public int zip { get; set; }

        public Tuple<float, float> location { get; set; }

        public IEnumerable<Phone> phones { get; set; }
    }
}
