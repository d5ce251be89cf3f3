/*
 * An xUnit test that serves a three-segment HLS playlist from the shared local server and has the
 * client page download it as a resource. It waits for completion and checks the progress report
 * and a segment's size. It then plays the resource and checks that an external process starts.
 * After one segment is deleted, playing again must show one message box and start nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace miderel.Tests
{
    public class VideoTests
    {
        [Fact]
        public void VideoDownloadsPlaysAndAsksForANewDownloadWhenASegmentIsGone()
        {
            LocalServer server = LocalServer.Instance;
            // The GUID keeps each run's paths unique on the shared server instance.
            string vid = "v" + Guid.NewGuid().ToString("N"), metaId = "r" + vid;
            server.File($"/video/{vid}.m3u8", Encoding.UTF8.GetBytes(
                "#EXTM3U\n#EXT-X-TARGETDURATION:10\n#EXTINF:10,\nseg/0.ts\n#EXTINF:10,\nseg/1.ts\n#EXTINF:10,\nseg/2.ts\n#EXT-X-ENDLIST\n"));
            for (int i = 0; i < 3; i++)
            {
                // Segment i holds 40000 + i copies of byte i, so segment 2 is 40002 bytes, the
                // size checked after download.
                server.File($"/video/seg/{i}.ts", Enumerable.Repeat((byte)i, 40000 + i).ToArray());
            }
            using (Client client = new Client())
            {
                client.Page.SaveResourceDetail(metaId, "PolyvVideo", new { vid });
                string json = JsonConvert.SerializeObject(new { SetDownloadId = metaId, IsForceDownload = "true", DownloadParams = new[] { new { TaskId = metaId, FileType = "PolyvVideo", FileName = metaId } } });
                client.Page.StartDownload("window.v", json);

                Assert.True(Client.WaitFor(() => client.Scripts().Any(s => s.StartsWith("window.v.success(") && s.Contains("complete"))));
                Assert.Contains(client.Scripts(), s => s.StartsWith("window.v.progress(") && s.Contains("\"Progress\":100"));
                string folder = Client.Dir($"html/resc/PolyvVideo/{metaId}");
                Assert.Equal(40002, new FileInfo(Path.Combine(folder, "2.ts")).Length);

                client.Page.PlayResource(metaId, "PolyvVideo", "", "13800000000");
                Assert.True(Processes.Started("cydaro.exe", metaId + ".bsr", "13800000000"));
                // Every non-tag line of the saved playlist must be a path that exists.
                Assert.All(File.ReadAllLines(Path.Combine(folder, "video.m3u8")).Where(l => !l.StartsWith("#")),
                    l => Assert.True(File.Exists(l)));

                File.Delete(Path.Combine(folder, "1.ts"));
                // With 1.ts gone, this play must raise exactly one message box, which the helper
                // closes.
                Assert.Equal(1, Processes.ClosingMessageBoxes(() => client.Page.PlayResource(metaId, "PolyvVideo", "", "13800000001")));
                Assert.False(Processes.Started("cydaro.exe", "13800000001"));
            }
        }
    }
}
