/*
 * Exposes user records over HTTP, with every action passing its work to one UserService that all
 * controller instances share and that talks to Cassandra. GET returns a JSON page of users as a
 * string. POST builds a User from a JSON body and inserts it. PUT with id 1, or DELETE, removes a
 * user by username.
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
    public class UsersController : ApiController
    {
        /// <summary>
        /// Static, so the service and the Cassandra session it opens are built once and reused by
        /// all requests.
        /// </summary>
        private static UserService _userService = null;
        private static readonly object _userServiceLock = new object();
        protected UserService UserService
        {
            get
            {
                // The lock makes the null check and the creation one step, so concurrent first
                // requests cannot build two services.
                lock (_userServiceLock)
                {
                    if (_userService == null)
                        _userService = new UserService();
                }
                return _userService;
            }
        }

        // GET api/<controller>
        public string Get()
        {
            // Without an id the first page is returned; UserService treats any page number of 1 or
            // less as page one.
            return UserService.GetUsers(1);
        }

        // GET api/<controller>/5
        public string Get(int id)
        {
            return UserService.GetUsers(id);
        }

        // POST api/<controller>
        public string Post([FromBody]JToken jsonbody)
        {
            User user = new User();
            // A missing key makes the indexer return null and ToString throw, so every field read
            // here is required in the body.
            string username = jsonbody["username"].ToString();
            string firstname = jsonbody["firstname"].ToString();
            string lastname = jsonbody["lastname"].ToString();
            string[] email = jsonbody["email"].ToString().Split(',');
            string street = jsonbody["address"]["street"].ToString();
            string city = jsonbody["address"]["city"].ToString();
            string zip = jsonbody["address"]["zip"].ToString();
            // Email and phones arrive as comma-separated text; for example "555-1,555-2" becomes
            // two Phone entries with no tags.
            string[] phoneNumbers = jsonbody["phones"].ToString().Split(',');
            List<Phone> phones = new List<Phone>();
            foreach (var phoneNumber in phoneNumbers)
            {
                phones.Add(new Phone() { number = phoneNumber });
            }
            user.email = email;
            user.username = username;
            user.firstname = firstname;
            user.lastname = lastname;
            user.timestamp = DateTime.Now.ToString();
            // Int32.Parse throws a FormatException if zip is not a whole number, and nothing is
            // written.
            user.address = new Address() { city = city, street = street, zip = Int32.Parse(zip), phones = phones };
            UserService.InsertUser(user);

            return "OK";
        }

        // PUT api/<controller>/5
        public void Put(int id, [FromBody]string value) {

            // The id acts as an operation code: 1 deletes the user whose username is the body
            // string, and any other id does nothing.
            switch (id)
            {
                case 1:
                    UserService.DeleteUser(value);
                    break;
                default:
                    break;
            }
            
        }

        // DELETE api/<controller>/5
        [HttpDelete()]
        [Route("DELETE")]
        [AcceptVerbs("DELETE")]
        public void Delete(string username)
        {
            UserService.DeleteUser(username);
        }
    }
}
