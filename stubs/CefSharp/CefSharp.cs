// Stand-in for the CefSharp browser engine, which is not served here. It renders nothing: it holds
// only the members this project calls, keeps each object bound for the page under its name and
// records each script sent to the page, so that a caller acting as the page can reach them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum CefState { Default, Enabled, Disabled }

    public class CefSettings
    {
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        public string CachePath { get; set; }
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void EnableHighDPISupport()
        {
        }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public class BrowserSettings
    {
        public CefState WebSecurity { get; set; }
        public CefState FileAccessFromFileUrls { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
        public CefState TextAreaResize { get; set; }
    }

    public interface IBrowser
    {
        void CloseBrowser(bool forceClose);
        void ShowDevTools();
    }

    public class DownloadItem
    {
        public string Url { get; set; }
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
    }

    // The stand-in shows no context menu and takes no drag, so these have nothing to call.
    public interface IContextMenuHandler
    {
    }

    public interface IDragHandler
    {
    }

    internal class BeforeDownloadCallback : IBeforeDownloadCallback
    {
        private readonly string url;

        public BeforeDownloadCallback(string url)
        {
            this.url = url;
        }

        public bool IsDisposed { get; private set; }

        public void Continue(string downloadPath, bool showDialog)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(downloadPath)));
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, downloadPath);
            }
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : System.Windows.Forms.Control, IBrowser
    {
        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDragHandler DragHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public BrowserSettings BrowserSettings { get; } = new BrowserSettings();

        /// <summary>The objects bound for the page, by the name the page reaches them under.</summary>
        public Dictionary<string, object> JsObjects { get; } = new Dictionary<string, object>();

        /// <summary>Every script sent to the page, in order; lock it to read.</summary>
        public List<string> Scripts { get; } = new List<string>();

        public void RegisterJsObject(string name, object objectToBind)
        {
            JsObjects[name] = objectToBind;
        }

        public Task EvaluateScriptAsync(string script)
        {
            lock (Scripts)
            {
                Scripts.Add(script);
            }
            Console.WriteLine(script);
            return Task.FromResult(0);
        }

        public IBrowser GetBrowser()
        {
            return this;
        }

        public void ShowDevTools()
        {
        }

        public void CloseDevTools()
        {
        }

        public void CloseBrowser(bool forceClose)
        {
        }

        /// <summary>Acts as the page starting the download of a URL.</summary>
        public void StartDownload(string url)
        {
            DownloadItem item = new DownloadItem { Url = url, SuggestedFileName = Path.GetFileName(new Uri(url).LocalPath) };
            DownloadHandler.OnBeforeDownload(this, item, new BeforeDownloadCallback(url));
        }
    }
}
