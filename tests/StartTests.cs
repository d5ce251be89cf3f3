/*
 * Checks that the main page reaches its object and receives callbacks: a stored value reads back
 * as JSON, and PlayResourceStat calls cefsharp_callback_play_resource_stat with a single-quoted
 * JSON argument.
 */
using System.Linq;
using Xunit;

namespace miderel.Tests
{
    public class StartTests
    {
        [Fact]
        public void PageReachesItsObjectAndGetsCallbacks()
        {
            using (Client client = new Client())
            {
                client.Page.SetLocal("start", new { name = "课" });
                Assert.Equal("{\"name\":\"课\"}", client.Page.GetLocal("start"));

                client.Page.PlayResourceStat("m1", "video", "t1");
                // The argument holds MetaId, MetaType and Value in that order, wrapped in single
                // quotes.
                Assert.Contains("window.cefsharp_callback_play_resource_stat('{\"MetaId\":\"m1\",\"MetaType\":\"video\",\"Value\":\"t1\"}')", client.Scripts());

                // a value with a backslash and an apostrophe reaches the page as it was given
                client.Page.PlayResourceStat("m2", "video", "C:\\课\\it's");
                string script = client.Scripts().Single(s => s.Contains("m2"));
                // Argument pulls the literal out of the script, and the Value inside decodes to
                // the exact original string.
                Assert.Equal("C:\\课\\it's", Newtonsoft.Json.JsonConvert.DeserializeObject<BrowserCallBackParam>(Client.Argument(script)).Value);
            }
        }
    }
}
