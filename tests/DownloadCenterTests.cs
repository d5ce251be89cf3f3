/*
 * Tests the set download started through StartDownload. A JSON set of files is fetched from
 * LocalServer into html/resc/<FileType>, a zip is unpacked into a folder named after its task, and
 * progress, success and fail are reported as calls on window.<set id>. Each test takes a fresh set
 * id from NewId, so scripts and files left by other tests cannot match. Routes answer HEAD with
 * the length only and GET with the body, which lets a test count GETs or break a download
 * part-way. Waiting uses Client.WaitFor, which keeps the window's messages pumping.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ionic.Zip;
using miderel.downCenter;
using Newtonsoft.Json;
using Xunit;

namespace miderel.Tests
{
    public class DownloadCenterTests
    {
        /// <summary>
        /// The one shared server; a route registered here stays registered for later tests.
        /// </summary>
        private static readonly LocalServer server = LocalServer.Instance;

        private static string NewId()
        {
            // The "N" format gives 32 hex digits with no dashes, so "set" plus those digits is a
            // valid JavaScript property name after "window.".
            return "set" + Guid.NewGuid().ToString("N");
        }

        private static void Start(Client client, string id, bool force, params object[] files)
        {
            // IsForceDownload is sent as the string "true" or "false", not as a JSON boolean.
            string json = JsonConvert.SerializeObject(new { SetDownloadId = id, IsForceDownload = force ? "true" : "false", DownloadParams = files });
            // The first argument names the page object whose progress, success and fail functions
            // receive the callbacks.
            client.Page.StartDownload("window." + id, json);
        }

        private static object File(string taskId, string url)
        {
            // FileName is the task id plus the URL's extension, for example task "bset…" with
            // "dc/b.zip" gives "bset….zip"; Url is Root plus the relative path.
            return new { TaskId = taskId, FileType = "video", FileName = taskId + Path.GetExtension(url), Url = LocalServer.Root + url };
        }

        private static bool Ended(Client client, string id, string callbackType)
        {
            // Any fail call counts, but a success call counts only when it contains "complete";
            // progress calls never match either prefix.
            return client.Scripts().Any(s => s.StartsWith("window." + id + "." + callbackType) && (callbackType == "fail" || s.Contains("complete")));
        }

        /// <summary>Serves the bytes and counts the GET requests.</summary>
        private static int[] CountedFile(string path, byte[] data)
        {
            // A one-element array lets the handler increment the count with Interlocked while the
            // caller reads it afterwards.
            int[] gets = new int[1];
            server.Route(path, context =>
            {
                // The length is set before the method check, so a HEAD request learns the size and
                // gets no body.
                context.Response.ContentLength64 = data.Length;
                if (context.Request.HttpMethod == "GET")
                {
                    Interlocked.Increment(ref gets[0]);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
            });
            return gets;
        }

        [Fact]
        public void SetOfAFileAndAZipEndsUnpackedWithProgressAndOneSuccess()
        {
            // 300000 ASCII characters give 300000 UTF-8 bytes.
            byte[] text = Encoding.UTF8.GetBytes(new string('a', 300000));
            MemoryStream zipBytes = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("inner.txt", "课件");
                zip.Save(zipBytes);
            }
            server.File("/dc/a.txt", text);
            server.File("/dc/b.zip", zipBytes.ToArray());
            string id = NewId(), a = "a" + id, b = "b" + id;
            using (Client client = new Client())
            {
                Start(client, id, true, File(a, "dc/a.txt"), File(b, "dc/b.zip"));
                Assert.True(Client.WaitFor(() => Ended(client, id, "success")));

                Assert.Equal(text, System.IO.File.ReadAllBytes(Client.Dir($"html/resc/video/{a}.txt")));
                Assert.Equal("课件", System.IO.File.ReadAllText(Client.Dir($"html/resc/video/{b}/inner.txt")));
                // After unpacking, the downloaded archive is deleted.
                Assert.False(System.IO.File.Exists(Client.Dir($"html/resc/video/{b}.zip")));
                Assert.Contains(client.Scripts(), s => s.StartsWith($"window.{id}.progress(") && s.Contains("\"Progress\":100"));
                // Exactly one completing success is reported for the set.
                Assert.Single(client.Scripts(), s => s.StartsWith($"window.{id}.success(") && s.Contains("complete"));

                // a set id with an apostrophe and a backslash comes back to the page as it was given
                string named = "lesson's \\" + id;
                client.Page.StartDownload("window.named", JsonConvert.SerializeObject(new { SetDownloadId = named, IsForceDownload = "true", DownloadParams = new object[0] }));
                string script = client.Scripts().Single(s => s.StartsWith("window.named.success(") && s.Contains("complete"));
                // Deserializing the callback's Result<string> gives back the exact id, so the
                // quote and backslash survive escaping on the way to the page.
                Assert.Equal(named, JsonConvert.DeserializeObject<Result<string>>(Client.Argument(script)).Message);
            }
        }

        [Fact]
        public void CancelStopsARunningSet()
        {
            // Twenty 64 KiB chunks sent 200 ms apart take about four seconds, long enough for the
            // cancel to land mid-download.
            server.Route("/dc/slow.bin", context =>
            {
                context.Response.ContentLength64 = 20 * 65536;
                // For HEAD the loop condition is false at once, so only the length is sent.
                for (int i = 0; i < 20 && context.Request.HttpMethod == "GET"; i++)
                {
                    context.Response.OutputStream.Write(new byte[65536], 0, 65536);
                    context.Response.OutputStream.Flush();
                    Thread.Sleep(200);
                }
            });
            string id = NewId();
            using (Client client = new Client())
            {
                Start(client, id, true, File("s" + id, "dc/slow.bin"));
                Assert.True(Client.WaitFor(() => client.Scripts().Any(s => s.StartsWith($"window.{id}.progress("))));
                client.Page.CancelSetDownload(id);
                // This pause gives any late success or fail callback time to appear before the
                // check.
                Thread.Sleep(1500);

                Assert.False(Ended(client, id, "success") || Ended(client, id, "fail"));
                // The cancelled download leaves no file behind.
                Assert.False(System.IO.File.Exists(Client.Dir($"html/resc/video/s{id}.bin")));
            }
        }

        [Fact]
        public void MissingFileIsLeftOutButABrokenDownloadFailsTheSet()
        {
            server.File("/dc/good.txt", new byte[1000]);
            server.Route("/dc/broken.bin", context =>
            {
                // The response announces 200000 bytes, sends 50000 and aborts, so the download
                // sees a broken body.
                context.Response.ContentLength64 = 200000;
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.OutputStream.Write(new byte[50000], 0, 50000);
                    context.Response.Abort();
                }
            });
            string left = NewId(), broken = NewId();
            using (Client client = new Client())
            {
                // missing.txt has no route and gets a 404; the set still succeeds, and the good
                // file is saved.
                Start(client, left, true, File("m" + left, "dc/missing.txt"), File("g" + left, "dc/good.txt"));
                Assert.True(Client.WaitFor(() => Ended(client, left, "success")));
                Assert.True(System.IO.File.Exists(Client.Dir($"html/resc/video/g{left}.txt")));

                Start(client, broken, true, File("k" + broken, "dc/broken.bin"));
                Assert.True(Client.WaitFor(() => Ended(client, broken, "fail")));
                Assert.False(Ended(client, broken, "success"));

                // a courseware file that can't be replaced (locked: immutable here) fails the set as it starts
                string locked = NewId(), path = Client.Dir($"html/resc/courseware/c{locked}.ppt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, "ppt");
                // chattr +i makes the file immutable on Linux, so it cannot be overwritten or
                // deleted until -i is applied.
                Action<string> chattr = flag => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chattr", $"{flag} \"{path}\"") { UseShellExecute = false }).WaitForExit();
                chattr("+i");
                try
                {
                    Start(client, locked, true, new { TaskId = "c" + locked, FileType = "courseware", FileName = $"c{locked}.ppt", Url = LocalServer.Root + "dc/good.txt" });
                    // Only 3 seconds are allowed because the fail is expected at the start of the
                    // set.
                    Assert.True(Client.WaitFor(() => Ended(client, locked, "fail"), 3));
                }
                finally
                {
                    // Runs in finally so the flag is cleared even when the assertion fails, and
                    // the file stays removable.
                    chattr("-i");
                }
            }
        }

        [Fact]
        public void SetStartedAgainWithoutForceSkipsTheFinishedTask()
        {
            // Counts the GETs on done.txt to show that the second run does not fetch it again.
            int[] doneGets = CountedFile("/dc/done.txt", new byte[2000]);
            // Every GET on late.txt aborts, so the first run ends in fail.
            server.Route("/dc/late.txt", context =>
            {
                context.Response.ContentLength64 = 3000;
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.Abort();
                }
            });
            string id = NewId();
            object[] files = { File("d" + id, "dc/done.txt"), File("l" + id, "dc/late.txt") };
            using (Client client = new Client())
            {
                Start(client, id, false, files);
                Assert.True(Client.WaitFor(() => Ended(client, id, "fail")));

                // Replaces the aborting route, so late.txt now downloads in full.
                server.File("/dc/late.txt", new byte[3000]);
                // Without force, the task that already finished is skipped, and done.txt keeps a
                // GET count of 1.
                Start(client, id, false, files);
                Assert.True(Client.WaitFor(() => Ended(client, id, "success")));

                Assert.Equal(1, doneGets[0]);
                Assert.True(System.IO.File.Exists(Client.Dir($"html/resc/video/l{id}.txt")));
            }
        }
    }
}
