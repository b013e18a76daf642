/*
 * Seeds a visitor and two group rows into the TestServer, then posts user and pass form fields to
 * /customersgroup to check that group lists are returned only to known visitors.
 */
using Xunit;

namespace BazaryabServer.Tests
{
    public class SignInTests
    {
        [Fact]
        public void CustomersGroup_AnswersTheSeededGroups_ForAKnownVisitor_AndEmptyForAnUnknownOne()
        {
            using (var server = new TestServer())
            {
                server.Visitor("011234000007");
                server.Insert("TBL_PersonsGroup1", new { GroupId = 3, GroupName = "Shops" });
                server.Insert("TBL_PersonsGroup1", new { GroupId = 5, GroupName = "بقالی" });
                // The accepted user is android followed by the seeded visitor code, and each group
                // name comes back as escaped sequences with doubled backslashes, in insertion
                // order.
                Assert.Equal("[{\"GroupId\":3,\"GroupName\":\"\\\\u0053\\\\u0068\\\\u006f\\\\u0070\\\\u0073\"},{\"GroupId\":5,\"GroupName\":\"\\\\u0628\\\\u0642\\\\u0627\\\\u0644\\\\u06cc\"}]",
                    server.Post("/customersgroup", "user", "android011234000007", "pass", "android"));
                // A code with no seeded visitor gets an empty JSON array rather than an error.
                Assert.Equal("[]", server.Post("/customersgroup", "user", "android011234999999", "pass", "android"));
            }
        }
    }
}
