using System.Net.Http;
using System.Threading.Tasks;
using Bazaryab_Server;
using Xunit;

namespace BazaryabServer.Tests
{
    public class MorningTests
    {
        [Fact]
        public async Task Morning_GreetsByNameOrStranger_ThroughTheListener()
        {
            using (var server = new TestServer())
            using (var http = new HttpClient())
            {
                Assert.Equal("Good morning Sara!", await http.GetStringAsync(server.Url + "Morning?name=Sara"));
                Assert.Equal("Good morning stranger!", await http.GetStringAsync(server.Url + "Morning"));
                Assert.Equal(404, (int)(await http.GetAsync(server.Url + "nothing")).StatusCode);
            }
        }
    }
}
