/*
 * Decodes UTF-8 JSON bytes into an Address. Any exception is caught, so the method returns null
 * when decoding or parsing fails.
 */
using System;
using System.Text;
using Cassandra;
using MovieMvc.Model;
using Newtonsoft.Json;

namespace MovieMvc.Core
{
    public class Utils
    {
        public static Model.Address DeserializeAddress(byte[] bytes)
        {
            Model.Address address = null;
            try
            {
                string json = Encoding.UTF8.GetString(bytes);
                address = JsonConvert.DeserializeObject<Model.Address>(json);
            }
            catch (Exception ex)
            {
            }
            return address;
        }
    }
}
