// Stand-in for bos_updater.exe, the client's updater, which this code doesn't hold:
// bos_updater.exe "<url>" /z|/e [/s] downloads the URL into its own folder; /z unpacks the zip
// there, /e starts the downloaded installer; /s shows nothing, else a small window while it works.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string url = args[0].Replace("%22", "\"");
        bool isZip = args.Contains("/z");
        if (args.Contains("/s"))
        {
            Update(url, isZip);
            return;
        }
        Form form = new Form { Text = "bos_updater", Width = 320, Height = 120, StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(new Label { Text = "正在更新…", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        form.Shown += (sender, e) => Task.Run(() => Update(url, isZip)).ContinueWith(t => form.BeginInvoke((Action)form.Close));
        Application.Run(form);
    }

    static void Update(string url, bool isZip)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
        string file = Path.Combine(directory, Path.GetFileName(new Uri(url).LocalPath));
        using (WebClient client = new WebClient())
        {
            client.DownloadFile(url, file);
        }
        if (!isZip)
        {
            Process.Start(file);
            return;
        }
        using (ZipArchive zip = ZipFile.OpenRead(file))
        {
            foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                string target = Path.Combine(directory, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }
    }
}
