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
                Assert.Contains("window.cefsharp_callback_play_resource_stat('{\"MetaId\":\"m1\",\"MetaType\":\"video\",\"Value\":\"t1\"}')", client.Scripts());
            }
        }
    }
}
