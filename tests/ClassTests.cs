/*
 * Drives the floating navigation ball shown during a class. ShowNavBall opens a NavIndi form,
 * clicking its first control opens a NavBall panel with one button per resource, and ExitClass
 * disposes of both forms. Clicks are raised through reflection on the protected OnClick. Started
 * players are found with Processes.Started, and page callbacks are read from client.Scripts().
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace miderel.Tests
{
    public class ClassTests
    {
        /// <summary>
        /// Builds one resource in the shape ShowNavBall receives: meta_id, meta_type, a tag derived
        /// from the id, and the title that becomes the button text.
        /// </summary>
        private static Dictionary<string, object> Resource(string id, string type, string title)
        {
            return new Dictionary<string, object> { { "meta_id", id }, { "meta_type", type }, { "tag", "t-" + id }, { "title", title } };
        }

        private static void Click(Control control)
        {
            // OnClick is protected, so it is found with NonPublic | Instance and invoked with
            // empty EventArgs; this raises the Click event just as a user click would.
            control.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { System.EventArgs.Empty });
        }

        [Fact]
        public void BallShowsTheResourcesPlaysOneAndClosesWithTheClass()
        {
            using (Client client = new Client())
            {
                client.Page.ShowNavBall(new List<object> { Resource("nv1", "video", "第一课"), Resource("nv2", "audio", "第二课") });
                NavIndi ball = Application.OpenForms.OfType<NavIndi>().Single();
                NavBall panel = Application.OpenForms.OfType<NavBall>().SingleOrDefault();
                Assert.True(ball.Visible);
                // The panel form exists only after the ball has been clicked.
                Assert.Null(panel);

                Click(ball.Controls[0]);
                panel = Application.OpenForms.OfType<NavBall>().Single();
                Button[] buttons = panel.Controls[0].Controls.OfType<Button>().ToArray();
                Assert.True(panel.Visible);
                Assert.Equal(new[] { "第一课", "第二课" }, buttons.Take(2).Select(b => b.Text));

                // Clicking the second resource starts cydaro.exe with nv2.bsr, reports a play stat
                // carrying MetaId nv2 to the page, and hides the panel.
                Click(buttons[1]);
                Assert.True(Processes.Started("cydaro.exe", "nv2.bsr"));
                Assert.Contains(client.Scripts(), s => s.StartsWith("window.cefsharp_callback_play_resource_stat(") && s.Contains("\"MetaId\":\"nv2\""));
                Assert.False(panel.Visible);

                // The two buttons after the resources produce the show_countdown and
                // cefsharp_exitclass scripts.
                Click(buttons[2]);
                Click(buttons[3]);
                Assert.Contains("window.show_countdown();", client.Scripts());
                Assert.Contains("window.cefsharp_exitclass()", client.Scripts());

                client.Page.ExitClass();
                Assert.True(ball.IsDisposed);
                Assert.True(panel.IsDisposed);

                // the class also ends while the panel was never opened
                client.Page.ShowNavBall(new List<object>());
                // An empty resource list still opens exactly one ball.
                ball = Application.OpenForms.OfType<NavIndi>().Single();
                client.Page.ExitClass();
                Assert.True(ball.IsDisposed);
            }
        }
    }
}
