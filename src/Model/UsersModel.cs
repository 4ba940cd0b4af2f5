/*
 * One page of users plus totalCount, serialized to JSON by UserService.GetUsers.
 */
using System.Collections.Generic;
using System.Web;

namespace MovieMvc.Model
{
    public class UsersModel
    {
        public long totalCount { get; set; }

        public List<User> users { get; set; }
    }
}
