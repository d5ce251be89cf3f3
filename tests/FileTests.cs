/*
 * Checks page-object members that read and write files under MainForm.workDirectory: a local
 * key-value store, file size and MD5, resource detail (.bsr) files, per-lesson ppt and mp4 lists,
 * thumbnail download, and browser downloads saved to the desktop. Most tests end by passing a path
 * that climbs out with ".." and expect UnauthorizedAccessException. Paths sent to the page use
 * backslashes with a leading one, while lesson lists come back with forward slashes rooted at
 * /html.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace miderel.Tests
{
    public class FileTests
    {
        /// <summary>
        /// Creates the parent folders first, since File.WriteAllText does not create them.
        /// </summary>
        private static void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Client.Dir(relative)));
            File.WriteAllText(Client.Dir(relative), text);
        }

        [Fact]
        public void LocalStoreListsRemovesAndResets()
        {
            using (Client client = new Client())
            {
                client.Page.SetLocal("ls_a1", 1);
                client.Page.SetLocal("ls_a2", new[] { "x" });
                client.Page.SetLocal("lsb", "y");
                // The store may hold keys left by other tests, so the test checks only that the
                // listing includes these three.
                Assert.Superset(new[] { "ls_a1", "ls_a2", "lsb" }.ToHashSet(), JsonConvert.DeserializeObject<string[]>(client.Page.ListLocal()).ToHashSet());

                client.Page.RemoveLocal("ls_a1");
                // A removed key reads back as null.
                Assert.Null(client.Page.GetLocal("ls_a1"));
                client.Page.RemoveLocalByPrefix("ls_");
                Assert.Null(client.Page.GetLocal("ls_a2"));
                // Values come back as JSON text, so the string "y" reads as "\"y\"", and the
                // prefix removal left lsb alone.
                Assert.Equal("\"y\"", client.Page.GetLocal("lsb"));

                // Reset empties the whole store, which then lists as "[]".
                client.Page.Reset();
                Assert.Equal("[]", client.Page.ListLocal());
                Assert.Throws<UnauthorizedAccessException>(() => client.Page.SetLocal("..\\..\\escape", 1));
            }
        }

        [Fact]
        public void FileSizeAndMd5UnderTheWorkFolderOnly()
        {
            Write("html/fj/f.txt", "abc");
            using (Client client = new Client())
            {
                Assert.Equal(3, client.Page.GetFileSize("\\html\\fj\\f.txt"));
                // The lowercase hex MD5 of "abc", a well-known test vector.
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", client.Page.GetFileMd5("\\html\\fj\\f.txt"));
                Assert.Throws<UnauthorizedAccessException>(() => client.Page.GetFileMd5("\\..\\f.txt"));
            }
        }

        [Fact]
        public void ResourceDetailIsSavedAndFilesAreFound()
        {
            // A unique type folder ensures that no r1 detail exists from an earlier run.
            string type = "t" + Guid.NewGuid().ToString("N");
            Write("html/resc/courseware/cw1.ppt", "ppt");
            using (Client client = new Client())
            {
                Assert.False(client.Page.IsResourceFileExists("r1", type));
                Assert.True(client.Page.SaveResourceDetail("r1", type, new { title = "资源" }));
                Assert.True(client.Page.IsResourceFileExists("r1", type));
                // The detail object is written as JSON to html/resc/<type>/r1.bsr, the file whose
                // existence was just checked.
                Assert.Equal("{\"title\":\"资源\"}", File.ReadAllText(Client.Dir($"html/resc/{type}/r1.bsr")));

                // The courseware is found by its id alone, even though the file on disk has a .ppt
                // extension.
                Assert.True(client.Page.IsCoursewareFileExists("cw1"));
                Assert.False(client.Page.IsCoursewareFileExists("cw2"));
                Assert.Throws<UnauthorizedAccessException>(() => client.Page.SaveResourceDetail("r1", "..\\..", 1));
            }
        }

        [Fact]
        public void LessonFilesAreListedAndRemoved()
        {
            Write("html/ppt/L1/a.ppt", "p");
            Write("html/mp4/L1/b.mp4", "m");
            using (Client client = new Client())
            {
                Assert.Equal(new[] { "/html/ppt/L1/a.ppt" }, client.Page.GetLessonPptList("L1"));
                Assert.Equal(new[] { "/html/mp4/L1/b.mp4" }, client.Page.GetLessonMp4List("L1"));
                Assert.Empty(client.Page.GetLessonPptList("L2"));

                // Removal takes the lesson id and the path exactly as the list returned it.
                Assert.True(client.Page.RemovePPT("L1", "/html/ppt/L1/a.ppt"));
                Assert.True(client.Page.RemoveMp4("L1", "/html/mp4/L1/b.mp4"));
                Assert.Empty(client.Page.GetLessonPptList("L1"));
                Assert.Empty(client.Page.GetLessonMp4List("L1"));
                Assert.Throws<UnauthorizedAccessException>(() => client.Page.GetLessonMp4List("..\\.."));
            }
        }

        [Fact]
        public void ThumbIsDownloadedAndThePageCalledBack()
        {
            string id = "th" + Guid.NewGuid().ToString("N");
            LocalServer.Instance.File("/thumb.png", new byte[] { 137, 80, 78, 71 });
            using (Client client = new Client())
            {
                Assert.False(client.Page.ThumbExists(id));
                client.Page.DownloadThumb(id, LocalServer.Root + "thumb.png", "uuid-" + id);
                // The page is called back with the given uuid in single quotes once the thumbnail
                // is saved.
                Assert.True(Client.WaitFor(() => Array.IndexOf(client.Scripts(), $"window.cef_callback_exec('uuid-{id}')") >= 0));
                Assert.True(client.Page.ThumbExists(id));
                Assert.Throws<UnauthorizedAccessException>(() => client.Page.ThumbExists("..\\..\\x"));
            }
        }

        [Fact]
        public void BrowserDownloadIsSavedOnTheDesktopUnderTheGivenName()
        {
            LocalServer.Instance.File("/dl/report.txt", new byte[] { 1, 2, 3 });
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            using (Client client = new Client())
            {
                // The name set here is used for the next browser download; the second download
                // falls back to the URL's file name, report.txt.
                client.Page.SetFileName("成绩.txt");
                client.Browser.StartDownload(LocalServer.Root + "dl/report.txt");
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(desktop, "成绩.txt")));

                client.Browser.StartDownload(LocalServer.Root + "dl/report.txt");
                Assert.True(File.Exists(Path.Combine(desktop, "report.txt")));
            }
        }
    }
}
