/*
 * Downloads one thumbnail image into html\img\thumb_cache and, when the download succeeds, runs a
 * page-side callback in the browser identified by a callback id. Each instance owns a WebClient
 * whose completion handler is attached in the constructor, and DownloadThumb creates a new
 * instance for each request. A thumbnail counts as present only when the file exists with a size
 * above zero, so an empty leftover file is downloaded again. PathOfThumb throws for ids that
 * resolve outside the cache folder.
 */
using System;
using CefSharp;

namespace miderel
{
    public class ThumbDownloader
    {
        private String thumb_id;
        private String url;
        private String callback_uuid;
        private System.Net.WebClient webClient = new System.Net.WebClient();
        private CefSharp.WinForms.ChromiumWebBrowser _instanceBrowser;
        public ThumbDownloader(CefSharp.WinForms.ChromiumWebBrowser _instanceBrowser, string thumb_id, string url, string callback_uuid)
        {
            this.thumb_id = thumb_id;
            this._instanceBrowser = _instanceBrowser;
            this.url = url;
            this.callback_uuid = callback_uuid;
            this.webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.DownloadFileCallback);
        }

        /// <summary>
        /// Resolves the path and requires it to start with the cache folder plus a separator, e.g.
        /// id "..\\x" resolves to html\img\x.png and throws.
        /// </summary>
        public static String PathOfThumb(string thumb_id)
        {
            string dir = $"{MainForm.workDirectory}\\html\\img\\thumb_cache";
            string path = $"{dir}\\{thumb_id}.png";
            string root = System.IO.Path.GetFullPath(dir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            if (!System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path is outside of the expected folder: " + thumb_id);
            }
            return path;
        }

        public void Download()
        {
            if (!Exists(this.thumb_id))
            {
                System.IO.Directory.CreateDirectory($"{MainForm.workDirectory}\\html\\img\\thumb_cache");
                // The download runs asynchronously; when the thumbnail already exists no download
                // starts, so the completion callback never fires.
                this.webClient.DownloadFileAsync(new Uri(this.url), PathOfThumb(this.thumb_id));
            }
        }

        public static bool Exists(string thumb_id)
        {
            string path = PathOfThumb(thumb_id);
            return System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length != 0;
        }

        /// <summary>
        /// When the download fails the handler returns quietly, so the page callback is not run; on
        /// success the callback id is placed in a cef_callback_exec call.
        /// </summary>
        protected void DownloadFileCallback(object sender, EventArgs e)
        {
            if (((System.ComponentModel.AsyncCompletedEventArgs)e).Error != null)
            {
                return;
            }
            string script = String.Format("window.cef_callback_exec('{0}')", this.callback_uuid);
            this._instanceBrowser.EvaluateScriptAsync(script);
        }
    }
}
