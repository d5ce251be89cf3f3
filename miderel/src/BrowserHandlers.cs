/*
 * Empty handler classes fill a browser's context-menu and drag handler slots, and a holder of
 * three strings carries values back to the page.
 */
using CefSharp;

namespace miderel
{
    /// <summary>
    /// 页面不显示右键菜单
    /// </summary>
    public class NoMenuHandler : IContextMenuHandler
    {
    }

    /// <summary>
    /// 页面不接受拖放
    /// </summary>
    public class NoDragHandler : IDragHandler
    {
    }

    /// <summary>
    /// 回调页面的参数
    /// </summary>
    public class BrowserCallBackParam
    {
        /// <summary>
        /// Each of the three strings stays null until it is set.
        /// </summary>
        public string MetaId { get; set; }

        public string MetaType { get; set; }

        public string Value { get; set; }
    }
}
