/*
 * Opens secondary browser windows and checks CefSinglePageObject, the object those windows expose
 * to their pages. One test opens a SinglePage through the main page's ShowSinglePage. The other
 * builds a player window with cydaro's Program.CreatePage through the cydaroexe extern alias,
 * which names that assembly apart from the one under test. Both tests read resource details saved
 * beforehand with SaveResourceDetail.
 */
extern alias cydaroexe;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace miderel.Tests
{
    public class SinglePageTests
    {
        [Fact]
        public void SinglePageOpensWithItsSizeAndAnswersThePage()
        {
            using (Client client = new Client())
            {
                client.Page.SaveResourceDetail("sp1", "video", new { vid = "x1" });
                // The last two arguments are 500 and 600, and the window comes out as Size(600,
                // 500).
                client.Page.ShowSinglePage("标题", "http://localhost/page.html", "{\"lesson\":7}", 500, 600);
                SinglePage page = Application.OpenForms.OfType<SinglePage>().Last();
                ChromiumWebBrowser browser = page.Controls.OfType<ChromiumWebBrowser>().Single();
                // The page reaches this object under the name cefSinglePageObject.
                CefSinglePageObject pageObject = (CefSinglePageObject)browser.JsObjects["cefSinglePageObject"];
                try
                {
                    Assert.Equal("标题", page.Text);
                    Assert.Equal(new System.Drawing.Size(600, 500), page.Size);
                    Assert.Equal("{\"lesson\":7}", pageObject.GetPageInfo());
                    // The body width reported to the page equals the form's client width.
                    Assert.Equal(page.ClientSize.Width, pageObject.GetBodyWidth());

                    // Here the arguments 700 and 400 give Size(700, 400).
                    pageObject.ChangeToSize(700, 400);
                    Assert.Equal(new System.Drawing.Size(700, 400), page.Size);
                    // A page-relative path is resolved under the work folder's html directory,
                    // with backslashes turned into forward slashes.
                    Assert.Equal((MainForm.workDirectory + "/html/img/a.png").Replace('\\', '/'), pageObject.ToLocalPath("/img/a.png"));
                    Assert.Equal("{\"vid\":\"x1\"}", pageObject.GetBsrInfo("video", "sp1"));
                    // A resource with no saved detail reads as null.
                    Assert.Null(pageObject.GetBsrInfo("video", "none"));
                }
                finally
                {
                    // Closing in finally keeps a failed assertion from leaving the window open.
                    page.Close();
                }
            }
        }

        [Fact]
        public void PlayerOpensOnTheResourceItIsGiven()
        {
            using (Client client = new Client())
            {
                // The client is disposed before CreatePage runs; only the .bsr file it saved is
                // needed.
                client.Page.SaveResourceDetail("pl1", "audio", new { title = "歌" });
            }
            string bsr = MainForm.workDirectory + "\\html\\resc\\audio\\pl1.bsr";
            // The arguments are the .bsr path, a port and a phone number.
            using (Form page = cydaroexe::cydaro.Program.CreatePage(new[] { bsr, "8080", "13900000000" }))
            {
                ChromiumWebBrowser browser = page.Controls.OfType<ChromiumWebBrowser>().Single();
                var pageObject = (cydaroexe::miderel.CefSinglePageObject)browser.JsObjects["cefSinglePageObject"];
                JObject info = JObject.Parse(pageObject.GetPageInfo());

                Assert.Equal("pl1", page.Text);
                // The player loads index.html from a folder named after the .bsr file without its
                // extension, and the window title is the resource id.
                Assert.Equal(Path.Combine(Client.Dir("html/resc/audio/pl1"), "index.html"), browser.Address);
                Assert.Equal(new JObject { ["meta_type"] = "audio", ["meta_id"] = "pl1", ["port"] = "8080", ["phoneNum"] = "13900000000" }, info, JToken.EqualityComparer);
                Assert.Equal("{\"title\":\"歌\"}", pageObject.GetBsrInfo("audio", "pl1"));
            }
        }
    }
}
