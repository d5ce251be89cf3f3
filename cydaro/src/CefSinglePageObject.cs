/*
 * Forwards a small set of window and browser operations to a stored ChromiumWebBrowser and
 * SinglePage form. The constructor must run first, because every method reads the static
 * references it sets.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using miderel;

namespace cydaro
{
    public class CefSinglePageObject

    {
        /// <summary>
        /// These are static, so constructing another instance replaces the browser and form that
        /// every existing instance uses.
        /// </summary>
        private static ChromiumWebBrowser _instanceBrowser;
        private static SinglePage _instanceForm;
        Dictionary<string, string> imgDataMap = new Dictionary<string, string>();

        public CefSinglePageObject(ChromiumWebBrowser originalBrowser, SinglePage form)
        {
            _instanceBrowser = originalBrowser;
            _instanceForm = form;
        }
        public void ShowDevTools()
        {
            _instanceBrowser.ShowDevTools();
        }
        public void ChangeToSize(int width,int height)
        {
            _instanceForm.ChangeToSize(width, height);
        }
        public void CenterWindow()
        {
            _instanceForm.CenterWindow();
        }
        /// <summary>
        /// Returns true only for Maximized; minimized and normal states both return false.
        /// </summary>
        public bool IsWindowMax()
        {
            return _instanceForm.WindowState == FormWindowState.Maximized;
        }
        public int GetBodyHeight()
        {
            return _instanceForm.GetBodyHeight();
        }
        public int GetBodyWidth()
        {
            return _instanceForm.GetBodyWidth();
        }
        public string GetPageInfo()
        {
            return _instanceForm.GetPageInfo();
        }

    }
}
