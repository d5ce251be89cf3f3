/*
 * Gives pages in a single-page window calls back into their host: developer tools, window sizing
 * and centring, body size, page info, resource details, and turning page image paths into local
 * paths. Browser and form are held in static fields, so the most recently constructed instance
 * decides the window that every instance acts on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CefSharp;

namespace miderel
{
    //单页面对象,以此传递JS调用此文件可以调用到的C#方法
    public class CefSinglePageObject
    {
        private static CefSharp.WinForms.ChromiumWebBrowser _instanceBrowser;
        private static SinglePage _instanceForm;
        public CefSinglePageObject(CefSharp.WinForms.ChromiumWebBrowser originalBrowser, SinglePage form)
        {
            _instanceBrowser = originalBrowser;
            _instanceForm = form;
        }

        public void ShowDevTools()
        {
            _instanceBrowser.ShowDevTools();
        }

        public void ChangeToSize(int width, int height)
        {
            _instanceForm.ChangeToSize(width, height);
        }

        public void CenterWindow()
        {
            _instanceForm.CenterWindow();
        }

        public Boolean IsWindowMax()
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

        /// <summary>
        /// Puts the work directory and "/html" in front and turns every backslash into a forward
        /// slash, e.g. "\\img\\a.png" with C:\w gives "C:/w/html/img/a.png"; the input should begin
        /// with a separator.
        /// </summary>
        public string ToLocalPath(string vrPlayerImgPath)
        {
            return (_instanceForm.workDirectory + "/html" + vrPlayerImgPath).Replace('\\', '/');
        }

        public string GetBsrInfo(string meta_type, string meta_id)
        {
            return _instanceForm.GetBsrInfo(meta_type, meta_id);
        }

        private Dictionary<string, string> imgDataMap = new Dictionary<string, string>();
    }
}
