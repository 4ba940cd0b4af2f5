/*
 * Reads, inserts and deletes rows of the Cassandra users table and returns reads as JSON. Each
 * instance makes its own CassandraEngine and session in the constructor and registers the Phone
 * and Address user-defined types on that session. Every statement runs through that session, and
 * reads page through the engine.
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
    public class UserService
    {
        protected readonly ISession session = null;
        protected readonly IMapper mapper = null;
        protected readonly CassandraEngine engine;
        public UserService()
        {
            this.engine = new CassandraEngine();
            this.session = engine.GetSession();
            this.mapper = new Mapper(session);
            
            // Registering the UDT maps lets the driver convert the address column and its phones
            // to and from Address and Phone; GetUsers and InsertUser rely on this.
            session.UserDefinedTypes.Define(UdtMap.For<Phone>());
            session.UserDefinedTypes.Define(UdtMap.For<Address>());
        }


        public string GetUsers(int page)
        {
            UsersModel model = new UsersModel();
            var query = "SELECT * FROM users;";
            var statement = new SimpleStatement(query); 

            // Pages hold 10 rows: page 3 gives start 21, and page 0 or 1 gives start 1.
            var start = (page <= 1) ? 1 : (page - 1) * 10 + 1;
            var rows = engine.FetchRowsWithPage(statement, start, 10);

            // This is start plus the rows returned, not a count of the table: page 3 with 10 rows
            // returned reports 31.
            model.totalCount = start + rows.Count;
            model.users = new List<User>();
            foreach(Row row in rows)
            {
                var user = new User();
                // Columns are read by position, so indexes 0 to 6 must match the order SELECT *
                // returns: username, address, created_date, email, firstname, lastname, password.
                // GetColumn only supplies each type. Null values become empty strings or an empty
                // email array.
                user.username = row.GetValue(row.GetColumn("username").Type, 0) == null ? "" : row.GetValue(row.GetColumn("username").Type, 0).ToString();
                user.address = row.GetValue<Address>(1);
                user.timestamp = row.GetValue(row.GetColumn("created_date").Type, 2) == null ? "" : row.GetValue(row.GetColumn("created_date").Type, 2).ToString();
                user.email = row.GetValue(row.GetColumn("email").Type, 3) == null ? new string[0] : row.GetValue(row.GetColumn("email").Type, 3) as string[];
                user.firstname = row.GetValue(row.GetColumn("firstname").Type, 4) == null ? "" : row.GetValue(row.GetColumn("firstname").Type, 4).ToString();
                user.lastname = row.GetValue(row.GetColumn("lastname").Type, 5) == null ? "" : row.GetValue(row.GetColumn("lastname").Type, 5).ToString();
                user.password = row.GetValue(row.GetColumn("password").Type, 6) == null ? "" : row.GetValue(row.GetColumn("password").Type, 6).ToString();
                model.users.Add(user);
            }

            // Password is marked JsonIgnore on User, so it is left out of this JSON.
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Insert a single user
        /// </summary>
        /// <param name="user"></param>
        public void InsertUser(User user)
        {
            var query = "INSERT INTO users(username, firstname, lastname, email, password, created_date, address) VALUES(?,?,?,?,?,?,?);";
            var ps = session.Prepare(query);
            var phones = new List<Phone>();
            // Phones and address are rebuilt field by field before binding; a null address or
            // phones list throws here.
            foreach (Phone phone in user.address.phones)
            {
                phones.Add(new Phone() { number = phone.number, tags = phone.tags });
            }
            var address = new Address()
            {
                city = user.address.city,
                location = user.address.location,
                phones = phones,
                street = user.address.street,
                zip = user.address.zip
            };
            // The password column gets a new random Guid string and created_date gets the current
            // time, so user.timestamp is not stored.
            var bound = ps.Bind(user.username, user.firstname, user.lastname, user.email, Guid.NewGuid().ToString(), DateTime.Now, address);
            session.Execute(bound);
        }

        public void DeleteUser(string username)
        {
            // Deletes by the username key; in CQL a username with no row is not an error.
            var query = "DELETE FROM users WHERE username = ?";
            var ps = session.Prepare(query);
            var bound = ps.Bind(username);
            session.Execute(bound);
        }
    }
}
