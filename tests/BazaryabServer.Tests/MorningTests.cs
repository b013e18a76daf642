/*
 * Runs a TestServer over real HTTP to check that Morning greets by the name query value, falls
 * back to stranger without it, and that unknown paths answer 404.
 */
using System.Net.Http;
using Xunit;

namespace BazaryabServer.Tests
{
    public class MorningTests
    {
        [Fact]
        public void Morning_GreetsByNameOrStranger_ThroughTheListener()
        {
            using (var server = new TestServer())
            {
                Assert.Equal("Good morning Sara!", server.Get("Morning?name=Sara"));
                Assert.Equal("Good morning stranger!", server.Get("Morning"));
                using (var http = new HttpClient())
                    Assert.Equal(404, (int)http.GetAsync(server.Url + "nothing").Result.StatusCode);
            }
        }
    }
}
