/*
 * Configures log4net, then runs MainForm with an optional home URL and port. A missing URL is
 * empty and a missing port is 0, and int.Parse throws on a port that is not an integer.
 */
using System;
using System.Windows.Forms;

namespace miderel
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点：miderel.exe [homeUrl] [port]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string homeUrl = args.Length > 0 ? args[0] : "";
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            Application.Run(new MainForm(homeUrl, port));
        }
    }
}
