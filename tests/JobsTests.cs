/*
 * Drives the user and video jobs end to end with HTTP requests, and xUnit builds a fresh server
 * for each test through the constructor. Send fails the test on any non-success status. Get
 * unwraps the controllers' doubly encoded replies. AllPages walks the numbered pages until the
 * first empty one, so AllUsers and AllVideos see every stored row. Each test tags its names with
 * the instance's run prefix and checks only its own rows, because rows from other tests stay in
 * the shared tables. The last test calls CassandraEngine directly to see that a page start below
 * one is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Cassandra;
using MovieMvc.Core;
using MovieMvc.Model;
using Newtonsoft.Json;
using Xunit;

namespace MovieMvc.Tests
{
    /// <summary>
    /// The jobs through the app as it joins itself: WebApiConfig's routes on an in-memory server, the controllers,
    /// the services, the engine and the stand-in node. Its tables live for the whole run, so each test makes its own names.
    /// </summary>
    public class JobsTests : IDisposable
    {
        private readonly HttpServer server;
        private readonly HttpClient client;
        /// <summary>
        /// Eight hex characters of a new Guid, so names made by this instance don't clash with rows
        /// that other tests left in the process-wide tables.
        /// </summary>
        private readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);

        public JobsTests()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            server = new HttpServer(config);
            client = new HttpClient(server) { BaseAddress = new Uri("http://localhost/") };
        }

        public void Dispose()
        {
            client.Dispose();
            server.Dispose();
        }

        private string Send(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
            var response = client.SendAsync(request).Result;
            // A reply without content gives an empty string, so the failure message and the return
            // value still work.
            var text = response.Content == null ? "" : response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, method + " " + url + ": " + response.StatusCode + " " + text);
            return text;
        }

        /// <summary>The controllers return the model as JSON text, which Web API sends as a JSON string.</summary>
        private T Get<T>(string url)
        {
            // For example, a body of "\"{\\\"users\\\":[]}\"" first yields the text {"users":[]},
            // and the second pass turns that into the model.
            return JsonConvert.DeserializeObject<T>(JsonConvert.DeserializeObject<string>(Send(HttpMethod.Get, url)));
        }

        /// <summary>Every page from the first to the first empty one, each of ten at most.</summary>
        private List<T> AllPages<TModel, T>(string route, Func<TModel, List<T>> items)
        {
            var all = new List<T>();
            // The cap stops a route that never returns an empty page from looping forever; such a
            // route reaches the exception below instead.
            for (var page = 1; page < 1000; page++)
            {
                var found = items(Get<TModel>(route + "/" + page));
                Assert.InRange(found.Count, 0, 10);
                if (found.Count == 0)
                    return all;
                all.AddRange(found);
            }
            throw new Exception(route + " has no empty page after its last");
        }

        private List<User> AllUsers()
        {
            return AllPages<UsersModel, User>("api/users", m => m.users);
        }

        private List<Video> AllVideos()
        {
            return AllPages<VideoModel, Video>("api/videos", m => m.videos);
        }

        private string AddUser(string name)
        {
            Send(HttpMethod.Post, "api/users", new
            {
                username = name, firstname = "Ada", lastname = "Byron", email = "b@example.org,a@example.org",
                address = new { street = "12 St James's Square", city = "London", zip = "10001" }, phones = "555-0101,555-0102"
            });
            return name;
        }

        private string AddVideo(string name, Guid? id = null)
        {
            Send(HttpMethod.Post, "api/videos", new
            {
                description = "About " + name, username = "ada", videoname = name,
                location = new { YouTube = "https://youtu.be/" + name }, _tags = "tutorial,engines", videoid = id == null ? null : id.ToString()
            });
            return name;
        }

        private Guid VideoId(string name)
        {
            // Single throws when no video or more than one has the name, and Value throws on a
            // missing id, so each name must be unique in the run.
            return AllVideos().Single(v => v.videoname == name).videoid.Value;
        }

        [Fact]
        public void ListUsers_GivesEveryUserOnceInPagesOfTen()
        {
            // Eleven users guarantee at least one more than fits on the first page of ten.
            var names = Enumerable.Range(0, 11).Select(i => AddUser(run + "-list-" + i)).ToList();

            Assert.Equal(10, Get<UsersModel>("api/users").users.Count);
            var all = AllUsers().Select(u => u.username).ToList();
            Assert.Equal(all.Count, all.Distinct().Count());
            // Assert.Subset checks that its second set is inside the first: every added name
            // appears somewhere in the pages.
            Assert.Subset(new HashSet<string>(all), new HashSet<string>(names));
        }

        [Fact]
        public void AddUser_ReadsBackEachFieldUnderItsOwnName()
        {
            var name = AddUser(run + "-add");
            var user = AllUsers().Single(u => u.username == name);

            Assert.Equal("Ada", user.firstname);
            Assert.Equal("Byron", user.lastname);
            Assert.Equal(new[] { "a@example.org", "b@example.org" }, user.email);
            // Checks the raw JSON of the list, so a password field under any user fails the test.
            Assert.DoesNotContain("password", Send(HttpMethod.Get, "api/users"));
            Assert.True(DateTimeOffset.TryParse(user.timestamp, out _));
            Assert.Equal("12 St James's Square", user.address.street);
            Assert.Equal("London", user.address.city);
            // The zip was sent as the text "10001" and must come back as the number.
            Assert.Equal(10001, user.address.zip);
            Assert.Equal(new[] { "555-0101", "555-0102" }, user.address.phones.Select(p => p.number));
        }

        [Fact]
        public void DeleteUser_ByPutAndByDeleteRoute()
        {
            var byPut = AddUser(run + "-put");
            var byDelete = AddUser(run + "-delete");

            // Per this test and Put_WithAnotherId_ChangesNothing, a put under id 1 deletes the
            // named row, while ids 2 and 0 leave it.
            Send(HttpMethod.Put, "api/users/1", byPut);
            // This delete route sits at the site root and takes the username from the query
            // string.
            Send(HttpMethod.Delete, "DELETE?username=" + byDelete);

            var left = AllUsers().Select(u => u.username).ToList();
            Assert.DoesNotContain(byPut, left);
            Assert.DoesNotContain(byDelete, left);
        }

        [Fact]
        public void ListVideos_GivesEveryVideoOnceInPagesOfTen()
        {
            var names = Enumerable.Range(0, 11).Select(i => AddVideo(run + "-list-" + i)).ToList();

            Assert.Equal(10, Get<VideoModel>("api/videos").videos.Count);
            var all = AllVideos().Select(v => v.videoname).ToList();
            Assert.Equal(all.Count, all.Distinct().Count());
            Assert.Subset(new HashSet<string>(all), new HashSet<string>(names));
        }

        [Fact]
        public void AddVideo_WithAndWithoutId_ReadsBackEachFieldUnderItsOwnName()
        {
            var given = Guid.NewGuid();
            Assert.Equal(given, VideoId(AddVideo(run + "-given", given)));
            var name = AddVideo(run + "-made");

            var video = AllVideos().Single(v => v.videoname == name);
            Assert.NotEqual(Guid.Empty, video.videoid);
            Assert.Equal("About " + name, video.description);
            Assert.Equal("ada", video.username);
            Assert.Equal("https://youtu.be/" + name, video.location["YouTube"]);
            Assert.Equal(new[] { "engines", "tutorial" }, video.tags);
            // The upload date is set when the video is stored, so it must fall within the last
            // five minutes.
            Assert.InRange(video.upload_date.Value, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now);
        }

        [Fact]
        public void DeleteVideo_ByPut()
        {
            var id = VideoId(AddVideo(run + "-delete"));

            Send(HttpMethod.Put, "api/videos/1", id.ToString());

            Assert.DoesNotContain(id, AllVideos().Select(v => v.videoid.Value));
        }

        [Fact]
        public void Put_WithAnotherId_ChangesNothing()
        {
            var name = AddUser(run + "-kept");
            var id = VideoId(AddVideo(run + "-kept"));

            Send(HttpMethod.Put, "api/users/2", name);
            Send(HttpMethod.Put, "api/videos/0", id.ToString());

            Assert.Contains(name, AllUsers().Select(u => u.username));
            Assert.Contains(id, AllVideos().Select(v => v.videoid.Value));
        }

        [Fact]
        public void Paging_BelowOneGivesFirstPage_PastTheEndIsEmpty_StartBelowOneRefused()
        {
            AddUser(run + "-page");
            // For example, 23 users give 3 pages, so page 4 is empty; with 20 users, page 3 is
            // already empty and page 4 still is.
            var pages = AllUsers().Count / 10 + 1;

            // Page 0 must list the same users, in the same order, as page 1.
            Assert.Equal(Get<UsersModel>("api/users/1").users.Select(u => u.username), Get<UsersModel>("api/users/0").users.Select(u => u.username));
            Assert.Empty(Get<UsersModel>("api/users/" + (pages + 1)).users);
            // For example, 15 videos give 15 / 10 + 2 = 3, one page past the two that hold rows.
            Assert.Empty(Get<VideoModel>("api/videos/" + (AllVideos().Count / 10 + 2)).videos);
            // Assert.Throws passes only when the thrown type is exactly Exception, not a subclass
            // of it.
            Assert.Throws<Exception>(() => new CassandraEngine().FetchRowsWithPage(new SimpleStatement("SELECT * FROM users;"), 0, 10));
        }
    }
}
