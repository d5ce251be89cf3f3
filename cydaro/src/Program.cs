/*
 * Runs a WinForms app that shows one extracted .bsr resource in a browser page. Main sets up
 * visual styles and CefSharp and turns on legacy JavaScript binding. It then runs the form that
 * CreatePage builds from the arguments. args[1] must be given, and a missing args[2] becomes an
 * empty phone number.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using miderel;
using Newtonsoft.Json;

namespace cydaro
{
    static class Program
    {
        /// <summary>
        /// 资源播放器：cydaro.exe "&lt;.bsr的路径&gt;" &lt;port&gt; &lt;phone&gt;
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Cef.Initialize(new CefSettings());
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            Application.Run(CreatePage(args));
        }

        /// <summary>
        /// 打开资源解压目录中的index.html，pageInfo含meta_type、meta_id、port、phoneNum
        /// </summary>
        internal static SinglePage CreatePage(string[] args)
        {
            // args[0] must end in ".bsr", because those four characters are cut off to find the
            // extracted folder. For example, C:\r\video\abc.bsr gives the folder C:\r\video\abc, a
            // meta_id of abc, and a meta_type of video, which is the parent folder's name.
            string bsrPath = Path.GetFullPath(args[0]);
            string rescDirectory = bsrPath.Substring(0, bsrPath.Length - ".bsr".Length);
            string meta_id = Path.GetFileName(rescDirectory);
            string pageInfo = JsonConvert.SerializeObject(new
            {
                meta_type = Path.GetFileName(Path.GetDirectoryName(bsrPath)),
                meta_id,
                port = args[1],
                phoneNum = args.Length > 2 ? args[2] : "",
            });
            return new SinglePage(meta_id, Path.Combine(rescDirectory, "index.html"), pageInfo, 0, 0);
        }
    }
}
