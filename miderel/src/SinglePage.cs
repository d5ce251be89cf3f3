/*
 * Hosts a Chromium browser in a WinForms window that loads a URL and exposes a
 * CefSinglePageObject, built with the browser and this form, to page script. ChangeToSize and
 * CenterWindow use Invoke to run on the UI thread, so other threads can call them. The other
 * methods report the browser's size, the constructor's page info, and .bsr file contents under the
 * work directory.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace miderel
{
    /// <summary>
    /// 单页面窗口：打开url，并为页面绑定cefSinglePageObject
    /// </summary>
    public class SinglePage : Form
    {
        private ChromiumWebBrowser webBrowser;

        private string pageInfo;

        public string workDirectory = Application.StartupPath;

        /// <param name="height">窗口高度，0为主窗口的默认高度</param>
        /// <param name="width">窗口宽度，0为主窗口的默认宽度</param>
        public SinglePage(string title, string url, string pageInfo, int height, int width)
        {
            this.pageInfo = pageInfo;
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            // A zero dimension falls back to 1024 or 720, so width 0 and height 500 give a
            // 1024x500 window.
            Size = new Size(width == 0 ? 1024 : width, height == 0 ? 720 : height);
            webBrowser = new ChromiumWebBrowser(url)
            {
                Dock = DockStyle.Fill,
            };
            // Page script reaches this object by the name cefSinglePageObject.
            webBrowser.RegisterJsObject("cefSinglePageObject", new CefSinglePageObject(webBrowser, this));
            Controls.Add(webBrowser);
        }

        public void ChangeToSize(int width, int height)
        {
            Invoke((MethodInvoker)delegate
            {
                Size = new Size(width, height);
            });
        }

        public void CenterWindow()
        {
            Invoke((MethodInvoker)delegate
            {
                CenterToScreen();
            });
        }

        public int GetBodyHeight()
        {
            // Docked to fill, the browser's size is the client area, which is smaller than the
            // outer Size that ChangeToSize sets.
            return webBrowser.Height;
        }

        public int GetBodyWidth()
        {
            return webBrowser.Width;
        }

        public string GetPageInfo()
        {
            return pageInfo;
        }

        /// <summary>
        /// 资源的.bsr内容，不存在时为null
        /// </summary>
        public string GetBsrInfo(string meta_type, string meta_id)
        {
            // Arguments are inserted unchanged, so workDirectory C:\app, type img and id 7 give
            // C:\app\html\resc\img\7.bsr.
            string path = string.Format("{0}\\html\\resc\\{1}\\{2}.bsr", workDirectory, meta_type, meta_id);
            if (!File.Exists(path))
            {
                return null;
            }
            return File.ReadAllText(path);
        }
    }
}
