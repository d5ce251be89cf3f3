/*
 * Hosts the app's web UI in an embedded Chromium browser and runs the desktop actions its
 * JavaScript asks for. The constructor initialises CEF, loads the home page and exposes a
 * CefCustomObject bound to this form; that object is the likely caller of the internal methods.
 * Those methods start players for downloaded resources, open file dialogs on STA threads, resize,
 * move and change the state of the window, and show the nav ball windows, marshalling UI work
 * through Invoke. Results go back to the page as script calls; every script call checks
 * webBrowser, which FormClosing sets to null.
 */
using System;
using log4net;
using System.Runtime.InteropServices;
using System.Diagnostics;
using CefSharp.WinForms;
using CefSharp;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using IniParser;
using IniParser.Model;
using System.Text;
using Newtonsoft.Json;
using miderel.downCenter;

namespace miderel
{
    /// <summary>
    /// 主窗口
    /// </summary>

    public partial class MainForm : MyShadowForm.ShadowForm, IMessageFilter
    {
        /// <summary>
        /// log4net
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(typeof(MainForm));
        /// <summary>
        /// Created in InitCEF and set to null in MainForm_FormClosing; each script-sending method
        /// checks it first, so calls that arrive after closing do nothing.
        /// </summary>
        private ChromiumWebBrowser webBrowser = null;

        /// <summary>
        /// Static so other classes can build resource paths under html\resc from the executable's
        /// folder without a form reference.
        /// </summary>
        public static string workDirectory = Application.StartupPath;

        // 定义常量
        // 移动窗口 —— 消息常数
        public const int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// WM_SYSCOMMAND sub-command; EnterMove adds HTCAPTION to it, 0xF010 + 0x2 = 0xF012, to
        /// start a mouse-driven move of the window.
        /// </summary>
        public const int SC_MOVE = 0xF010;
        public const int HTCAPTION = 0x0002;
        private const int WM_Lbutton = 0x0201;

        /// <summary>
        /// 自定义消息通讯机制。
        /// </summary>
        public const int USER = 0x0400;

        //============================
        //将指定的窗体置前
        //usage   example: SetForegroundWindow(this.Handle);
        //============================
        [DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetCapture")]
        public static extern IntPtr SetCapture(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture", SetLastError = true)]
        public static extern bool ReleaseCapture();

        [DllImport("USER32.DLL", EntryPoint = "SendMessage")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        [DllImport("USER32.DLL", EntryPoint = "PostMessage", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        [DllImport("Shlwapi.dll", EntryPoint = "AssocQueryString", CharSet = CharSet.Unicode)]
        public static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string pszExtra, [Out] StringBuilder pszOut, ref uint pcchOut);

        /// <summary>
        /// Created together with ni in ShowNavBall and closed in HideNavBall.
        /// </summary>
        private NavBall nav;

        private NavIndi ni;

        /// <summary>
        /// The process opened by PlayPPT, kept so StopPlayPPT can kill it; it can be null when the
        /// shell starts no new process.
        /// </summary>
        private Process m_PPTPlayProc;

        /// <summary>
        /// Lets other code read the local HTTP server port given to the constructor; PlayResource
        /// passes it to cydaro.exe.
        /// </summary>
        public int GetLocalHttpServerPort()
        {
            return localHttpServerPort;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public MainForm(string homeUrl, int localHttpServerPort)
        {
            // Stored before InitCEF runs, so the CefCustomObject created there can already read
            // the port through GetLocalHttpServerPort.
            this.localHttpServerPort = localHttpServerPort;
            InitializeComponent();
            InitCEF(homeUrl);
            // read plugins settings
            var parser = new FileIniDataParser();
            // Reads Settings.ini from the executable's folder; the value under [default]
            // UseOfficePPTAlways replaces the field's "false" default, since field initialisers
            // run before this body.
            IniData data = parser.ReadFile(string.Format("{0}\\Settings.ini", Application.StartupPath));
            UseOfficePPTAlways = data["default"]["UseOfficePPTAlways"];
        }

        /// <summary>
        /// PlayPPT compares this to the exact text "true"; any other value allows a non-POWERPNT
        /// default handler to be used.
        /// </summary>
        private string UseOfficePPTAlways = "false";

        private void InitCEF(string homeUrl)
        {
            // Cef.Initialize has to run before any ChromiumWebBrowser is created. The device scale
            // factor comes from getScaleFactor, so CEF renders at 1.0 or at 1.5 and above, never
            // in between.
            Cef.Initialize(new CefSettings()
            {
                CefCommandLineArgs = {
                    { "--ignore-urlfetcher-cert-requests","1"},
                    { "no-proxy-server","1"},
                    { "--device-scale-factor", getScaleFactor().ToString()}

                },
                CachePath = string.Format("{0}\\CEFCache", Application.StartupPath),
            });
            // Set before RegisterJsObject below, which relies on the legacy binding mode to expose
            // cefCustomObject to page scripts.
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            Cef.EnableHighDPISupport();
            log.Info("main form load...");
            string mainUrl;
            // An empty homeUrl falls back to the bundled page at app\index.html beside the
            // executable.
            if (homeUrl != "")
            {
                mainUrl = homeUrl;
            }
            else
            {
                mainUrl = string.Format("{0}\\app\\index.html", Application.StartupPath);
            }
            webBrowser = new ChromiumWebBrowser(mainUrl)
            {
                MenuHandler = new NoMenuHandler(),
                DragHandler = new NoDragHandler(),
                DownloadHandler = new XzsmDownLoadFile(""),
                Dock = DockStyle.Fill,
            };
            // With web security off and file-URL access on, a page loaded from a file URL can read
            // other local files and reach other origins.
            webBrowser.BrowserSettings.WebSecurity = CefState.Disabled;
            webBrowser.BrowserSettings.FileAccessFromFileUrls = CefState.Enabled;
            webBrowser.BrowserSettings.UniversalAccessFromFileUrls = CefState.Enabled;
            webBrowser.BrowserSettings.TextAreaResize = CefState.Enabled;
            log.Info("register js object..");
            // Page JavaScript reaches this form's methods through the object registered as
            // cefCustomObject.
            webBrowser.RegisterJsObject("cefCustomObject", new CefCustomObject(webBrowser, this));
            Controls.Add(webBrowser);
        }

        /// <summary>
        /// 窗口加载时
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Screen screen = Screen.FromControl(this);
            // Caps the form at the screen's working area, so maximizing leaves the taskbar
            // uncovered; MaxWindow and ToggleNormalAndMaxWindow repeat this in case the window has
            // moved to another screen.
            MaximumSize = new Size(screen.WorkingArea.Width, screen.WorkingArea.Height);
            // Registers PreFilterMessage, which logs WM_SYSCOMMAND messages.
            Application.AddMessageFilter(this);
            // 创建资源文件目录
            string resDir = string.Format("{0}\\html\\resc", workDirectory);
            if (!Directory.Exists(resDir))
            {
                log.Info("create res directory..");
                Directory.CreateDirectory(resDir);
            }

            // Rescales the designer size by the DPI factor. At factor 1.0 the width already
            // matches and ChangeSizeImpl returns at once; at 1.5 a 1024-wide form becomes 1536.
            ChangeSizeImpl(Size.Width, Size.Height);
            string downloadCacheDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BosCache");
            // Empties the BosCache folder under the user's roaming application data on each start;
            // only top-level files are deleted, and subfolders are left in place.
            if (Directory.Exists(downloadCacheDir))
            {
                string[] paths = Directory.GetFiles(downloadCacheDir, "*");
                for (int i = 0; i < paths.Length; i++)
                {
                    File.Delete(Path.GetFullPath(paths[i]));
                }
            }
        }
        /// <summary>
        /// 播放资源
        /// </summary>
        /// <param name="meta_id"></param>
        /// <param name="meta_type"></param>
        /// <param name="tag"></param>
        /// <param name="phoneNum"></param>
        /// <param name="fullScreen"></param>
        internal void PlayResource(string meta_id, string meta_type, string tag,string phoneNum = "", bool fullScreen = true)
        {
            // Paths follow workDirectory\html\resc\{meta_type}\{meta_id}; for example, courseware
            // with id 42 gives ...\html\resc\courseware\42.ppt. tag is not used here.
            string path;
            if (meta_type == "courseware")
            {
                path = string.Format("{0}\\html\\resc\\{1}\\{2}.ppt", workDirectory, meta_type, meta_id);
                PlayPPT(path,fullScreen);
            }
            else
            {
                // For this meta type, the downloader's reset must succeed before playback starts;
                // a result of "-1" shows an error and stops.
                if (meta_type == "PolyvVideo")
                {
                    string result = PolyvVideoDownloader.ResetDownloadM3U8(workDirectory, meta_id);
                    if (result.Equals("-1"))
                    {
                        System.Windows.Forms.MessageBox.Show("视频播放异常，请尝试重新下载资源！");
                        return;
                    }
                }

                path = string.Format("{0}\\html\\resc\\{1}\\{2}.bsr", workDirectory, meta_type, meta_id);
                // Arguments are the quoted .bsr path, the HTTP port and phoneNum, separated by
                // spaces; for example "\"C:\\app\\html\\resc\\video\\7.bsr\" 8080 " when phoneNum
                // is empty.
                ProcessStartInfo source = new ProcessStartInfo("cydaro.exe", "\"" + path + "\" "+GetLocalHttpServerPort()+ " " +phoneNum);
                Process.Start(source);
            }
        }

        internal void PlayLocalMp4(string meta_path)
        {
            // Only a non-empty, rooted path to an existing file goes on; it is then opened by the
            // shell with the program associated with its extension.
            if (string.IsNullOrEmpty(meta_path) || !Path.IsPathRooted(meta_path) || !File.Exists(meta_path))
            {
                log.Info("PlayLocalMp4: file not found: " + meta_path);
                return;
            }
            Process.Start(Path.GetFullPath(meta_path));
        }

        /// <summary>
        /// Sends the play statistics to the page through cefsharp_callback_play_resource_stat, with
        /// the tag in Value.
        /// </summary>
        internal void PlayResourceStat(string meta_id, string meta_type, string tag)
        {
            BrowserCallBackParam param = new BrowserCallBackParam();
            param.MetaId = meta_id;
            param.MetaType = meta_type;
            param.Value = tag;
            BrowserCallbackPlayRescStat(param);
        }


        internal void ShowMainWindowTimer()
        {
            string script = "window.show_countdown();";
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        /// <summary>
        /// Divides the horizontal DPI by 96 and rounds anything below 1.5 down to 1.0. For example,
        /// 120 DPI gives 1.25, which becomes 1.0; 144 gives 1.5 and 192 gives 2.0, both kept.
        /// </summary>
        public double getScaleFactor()
        {
            Graphics graphics = this.CreateGraphics();
            float dpiX = graphics.DpiX; float dpiY = graphics.DpiY;
            graphics.Dispose();
            log.InfoFormat("dpiX:{0}, dpiY:{1}", dpiX, dpiY);
            double scaleFactor = (double)dpiX / 96;
            if (scaleFactor < 1.5)
                scaleFactor = 1.0;
            return scaleFactor;
        }

        internal void NotifyUI(string v)
        {
            // JsonConvert.ToString with a single quote makes a quoted, escaped JavaScript string
            // literal, so v reaches alert as text and is never run as code; "it's" becomes
            // 'it\'s'.
            string script = string.Format("window.alert({0})", JsonConvert.ToString(v, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        public void BrowserCallback(BrowserCallBackParam param)
        {
            // The object is serialised to JSON and then wrapped again as a single-quoted string
            // literal, so window.cefsharp_callback gets a JSON string it has to parse. The four
            // methods below follow the same pattern and differ only in the JS function they call.
            string jsonStr = JsonConvert.SerializeObject(param);
            Console.WriteLine(jsonStr);
            string script = string.Format("window.cefsharp_callback({0})", JsonConvert.ToString(jsonStr, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        public void BrowserCallbackUlfResc(BrowserCallBackParam param)
        {
            string jsonStr = JsonConvert.SerializeObject(param);
            Console.WriteLine(jsonStr);
            string script = string.Format("window.cefsharp_callback_ulf_resc({0})", JsonConvert.ToString(jsonStr, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        public void BrowserCallbackCloudResc(BrowserCallBackParam param)
        {
            string jsonStr = JsonConvert.SerializeObject(param);
            Console.WriteLine(jsonStr);
            string script = string.Format("window.cefsharp_callback_cloud_resc({0})", JsonConvert.ToString(jsonStr, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        public void BrowserCallbackCoursewareResc(BrowserCallBackParam param)
        {
            string jsonStr = JsonConvert.SerializeObject(param);
            Console.WriteLine(jsonStr);
            string script = string.Format("window.cefsharp_callback_courseware_resc({0})", JsonConvert.ToString(jsonStr, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        public void BrowserCallbackPlayRescStat(BrowserCallBackParam param)
        {
            string jsonStr = JsonConvert.SerializeObject(param);
            Console.WriteLine(jsonStr);
            string script = string.Format("window.cefsharp_callback_play_resource_stat({0})", JsonConvert.ToString(jsonStr, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        /// <summary>
        /// 窗口关闭时
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Once this is null, every callback and script method skips the browser, including
            // those invoked from other threads while the form closes.
            webBrowser = null;
        }

        /// <summary>
        /// Shared result slots written by the dialog threads and read after Join; they are reset to
        /// "" before each dialog, so a cancelled dialog returns "".
        /// </summary>
        private string selectedFilePath;
        private string selectedResourcePath;
        private int localHttpServerPort;

        /// <summary>
        /// OpenFileDialog needs an STA thread, so the dialog runs on a new one. Join blocks the
        /// caller until the dialog closes, and the path is then read from selectedFilePath.
        /// </summary>
        internal string SelectFile()
        {
            selectedFilePath = "";
            Thread thread = new Thread(new ThreadStart(SelectFileImpl));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return selectedFilePath;
        }

        internal string SelectLocalMp4File()
        {
            selectedResourcePath = "";
            Thread thread = new Thread(new ThreadStart(SelectLocalMp4));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return selectedResourcePath;
        }

        /// <summary>
        /// The two strings travel as one object because ParameterizedThreadStart takes a single
        /// argument; exportPPTImpl casts it back. Join keeps the call blocking until the export
        /// finishes.
        /// </summary>
        internal void exportPPT(string src_path, string pptName)
        {
            Object[] paramObjs = new string[] { src_path, pptName };
            Thread thread = new Thread(new ParameterizedThreadStart(exportPPTImpl));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(paramObjs);
            thread.Join();
        }

        public void PlayPPT(string pptPath, bool fullScreen = true)
        {
            log.Info("PlayPPT: " + pptPath);
            // IsFileInUse also returns true for a file that does not exist, so a missing PPT is
            // logged as in use and nothing opens.
            if (IsFileInUse(pptPath))
            {
                log.Info("PlayPPT: File is using...");
                return;
            }
            // Looks up the executable registered for .ppt. When UseOfficePPTAlways is not "true"
            // and that executable is not POWERPNT.EXE, the file is opened through its shell
            // association instead.
            string pptApp = AssocQueryString(AssocStr.Executable, ".ppt");
            if (!UseOfficePPTAlways.Equals("true"))
            {
                log.Info("PPT default: " + pptApp);
                if (!pptApp.ToUpper().EndsWith("POWERPNT.EXE"))
                {
                    //not use microsoft office, ex: WPS
                    m_PPTPlayProc = Process.Start(pptPath);
                    return;
                }
            }
            Process pro = new Process();
            pro.StartInfo.FileName = "POWERPNT.EXE";
            if (fullScreen)
            {
                // Full screen puts the /s switch before the quoted path; the format produces "/s
                // \"path\"" with two spaces, which still parses as separate arguments.
                pro.StartInfo.Arguments = string.Format("{0} \"{1}\"", "/s ", pptPath);
            }
            else
            {
                pro.StartInfo.Arguments = string.Format("\"{0}\"", pptPath);
            }
            try
            {
                log.Info("PlayPPT: office start");
                pro.Start();
                m_PPTPlayProc = pro;
            }
            catch
            {
                // 用office无法打开时，用其他应用打开
                log.Info("PlayPPT: other start");
                // Used when POWERPNT.EXE cannot be started, for example when it is not on the
                // search path; the shell association opens the file instead.
                m_PPTPlayProc = Process.Start(pptPath);
            }
        }

        /// <summary>
        /// Kill errors, such as the process having already exited, are ignored; the finally block
        /// always clears the handle so a second call does nothing.
        /// </summary>
        public void StopPlayPPT()
        {
            try
            {
                if(m_PPTPlayProc != null)
                {
                    m_PPTPlayProc.Kill();
                }                
            }
            catch
            {

            }finally
            {
                m_PPTPlayProc = null;
            }
        }

        /// <summary>
        /// Opening the file with FileShare.None succeeds only when no other handle is open. Any
        /// failure, including a missing file or a denied access, leaves inUse true.
        /// </summary>
        public static bool IsFileInUse(string fileName)
        {
            bool inUse = true;

            FileStream fs = null;
            try
            {
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);

                inUse = false;
            }
            catch
            {

            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return inUse;//true表示正在使用,false没有使用  
        }

        /// <summary>
        /// Runs on the STA thread started by SelectFile. Opening the chosen file is a readability
        /// check: the path is stored only if OpenFile succeeds, and the stream is disposed at once.
        /// </summary>
        internal void SelectFileImpl()
        {
            Stream myStream = null;
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.InitialDirectory = "c:\\";
            openFileDialog1.Filter = "ppt files (*.ppt,*.pptx)|*.ppt;*.pptx";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if ((myStream = openFileDialog1.OpenFile()) != null)
                    {
                        using (myStream)
                        {
                            selectedFilePath = openFileDialog1.FileName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same pattern as SelectFileImpl for video files, writing to selectedResourcePath; the
        /// second filter entry allows any extension.
        /// </summary>
        internal void SelectLocalMp4()
        {
            Stream myStream = null;
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.InitialDirectory = "c:\\";
            openFileDialog1.Filter = "视频文件 (*.mp4,*.flv,*.avi,*.rmvb,*.mov)|*.mp4;*.flv;*.avi;*.rmvb;*.mov|All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if ((myStream = openFileDialog1.OpenFile()) != null)
                    {
                        using (myStream)
                        {
                            selectedResourcePath = openFileDialog1.FileName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }
        }

        internal void exportPPTImpl(Object paramObj)
        {
            string[] paramObjs = (string[])paramObj;
            string src_path = paramObjs[0];
            // Checked before the save dialog appears, so a missing source never prompts the user.
            if (!File.Exists(src_path))
            {
                MessageBox.Show("PPT资源文件不存在，导出失败！");
                return;
            }
            string pptName = paramObjs[1];
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "ppt files (*.ppt,*.pptx)|*.ppt;*.pptx|All files (*.*)|*.*";
            saveFileDialog.FileName = pptName;
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Creates or truncates the target first, then File.Copy overwrites it; any
                    // failure in either step shows one generic error.
                    FileStream fs = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.Write);
                    fs.Close();
                    File.Copy(src_path, saveFileDialog.FileName, true);
                }
                catch (Exception)
                {
                    MessageBox.Show("PPT资源导出异常！");
                }
            }
        }


        /// <summary>
        /// Invoke runs on the UI thread and blocks the caller until it finishes; it does nothing
        /// unless ShowNavBall has created ni and the window still exists.
        /// </summary>
        internal void HideNavBar()
        {
            Invoke((MethodInvoker)delegate {
                if (ni != null && ni.Created)
                {
                    ni.Mouse_click();
                }
            });
        }

        internal void HideNavBall()
        {
            // Only ni is checked, so nav is assumed to exist whenever ni does, as ShowNavBall
            // creates them together.
            Invoke((MethodInvoker)delegate {
                if (ni != null && ni.Created)
                {
                    ni.Hide();
                    ni.Close();
                    nav.Visibility(false);
                    nav.Close();
                }
            });
        }

        internal void ShowNavBall(object resources)
        {
            Invoke((MethodInvoker)delegate {
                // Each call creates a new pair and replaces the fields without closing the old
                // pair. ni is shown before Init gets nav.
                nav = new NavBall(resources, this);
                ni = new NavIndi();
                ni.Show();
                ni.Init(nav);
            });
        }

        internal void ChangeClassState()
        {
            Invoke((MethodInvoker)delegate {
                string script = "window.cefsharp_exitclass()";
                if (webBrowser != null)
                {
                    webBrowser.EvaluateScriptAsync(script);
                }
            });
        }

        /// <summary>
        /// Takes a size in 96-DPI units and scales it by getScaleFactor. It returns early when the
        /// current width already equals the scaled width; for example, w=1024 at factor 1.5 targets
        /// 1536. Otherwise it resizes, passes the factor to changeSkinSize and centres the form.
        /// </summary>
        private void ChangeSizeImpl(int w, int h)
        {
            double factor = getScaleFactor();
            if (Size.Width == (int)(w * factor))
            {
                return;
            }
            Size = new Size((int)(w * factor), (int)(h * factor));
            log.Info("change skin size");
            changeSkinSize(factor);
            log.Info("center to screen");
            CenterToScreen();
        }

        internal void ChangeSize(int w, int h)
        {
            Invoke((MethodInvoker)delegate
            {
                ChangeSizeImpl(w, h);
            });
        }

        /// <summary>
        /// The first block closes DevTools and force-closes the browser; if webBrowser is already
        /// null it throws, and the error is ignored. Close then raises FormClosing, which clears
        /// webBrowser.
        /// </summary>
        internal void Exit()
        {
            Invoke((MethodInvoker)delegate {
                try
                {
                    webBrowser.CloseDevTools();
                    webBrowser.GetBrowser().CloseBrowser(true);
                }
                catch
                {

                }
                try
                {
                    if (webBrowser != null)
                    {
                        Controls.Remove(webBrowser);
                    }
                    Close();
                }catch{
                
                }
            });
        }

        internal void MinWindow()
        {
            // The form and its Skin are given the same WindowState so they stay in step; MaxWindow
            // and NormalWindow do the same.
            Invoke((MethodInvoker)delegate 
            {
                this.WindowState = FormWindowState.Minimized;
                this.Skin.WindowState = FormWindowState.Minimized;
            });
        }

        internal void MaxWindow()
        {
            Invoke((MethodInvoker)delegate
            {
                Screen screen = Screen.FromControl(this);
                MaximumSize = new Size(screen.WorkingArea.Width, screen.WorkingArea.Height);
                this.WindowState = FormWindowState.Maximized;
                this.Skin.WindowState = FormWindowState.Maximized;
            });
        }

        public void NormalWindow()
        {
            Invoke((MethodInvoker)delegate 
            {
                this.WindowState = FormWindowState.Normal;
                this.Skin.WindowState = FormWindowState.Normal;
            });
        }

        public void Active()
        {
            Invoke((MethodInvoker)delegate 
            {
                this.Focus();
            });
        }

        /// <summary>
        /// 进入移动窗口状态
        /// </summary>
        public void EnterMove()
        {
            Invoke((MethodInvoker)delegate
            {
                // Releasing mouse capture first frees the mouse from whichever control holds it,
                // so the move command posted next can take over the drag.
                bool re = ReleaseCapture();
                int error = Marshal.GetLastWin32Error();
                log.InfoFormat("releaseCapture return {0}, getlasterror={1}", re, error);
                // PostMessage queues the move command rather than running it inline, so the Invoke
                // delegate returns first. Each result and GetLastWin32Error is logged.
                re = PostMessage(this.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
                error = Marshal.GetLastWin32Error();
                log.InfoFormat("PostMessage return {0}, getlasterror={1}", re, error);
            });
        }

        internal void ToggleNormalAndMaxWindow()
        {
            Invoke((MethodInvoker)delegate
            {
                // When restoring, Skin changes state before the form; when maximizing, the
                // working-area cap is refreshed first and the form changes before Skin.
                if (this.WindowState == FormWindowState.Maximized)
                {
                    this.Skin.WindowState = FormWindowState.Normal;
                    this.WindowState = FormWindowState.Normal;
                }
                else
                {
                    Screen screen = Screen.FromControl(this);
                    MaximumSize = new Size(screen.WorkingArea.Width, screen.WorkingArea.Height);

                    this.WindowState = FormWindowState.Maximized;
                    this.Skin.WindowState = FormWindowState.Maximized;

                }
            });
        }

        public void ExitMove()
        {
            Invoke((MethodInvoker)delegate
            {
                bool re = ReleaseCapture();
                int error = Marshal.GetLastWin32Error();
                log.InfoFormat("releaseCapture return {0}, getlasterror={1}", re, error);
            });
        }

        /// <summary>
        /// Logs the parameters of WM_SYSCOMMAND messages; every message, logged or not, is still
        /// passed to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                string str = string.Format("收到消息!参数为:{0},{1}", m.WParam, m.LParam);
                log.Info(str);
                base.WndProc(ref m);
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Returning false lets every message continue to normal dispatch; this filter only logs.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                log.Info(m);
            }

            return false;
        }

        public void BrowserCallbackDownloadCenter(DownCentBrowserCallBackParams callbackValue)
        {
            // JsSetDownloader and CallbackType are inserted into the script verbatim, and only
            // JsonStr is quoted; for example, "window.dl" and "progress" give
            // window.dl.progress('...').
            string script = string.Format("{0}.{1}({2})", callbackValue.JsSetDownloader, callbackValue.CallbackType, JsonConvert.ToString(callbackValue.JsonStr, '\''));
            if (webBrowser != null)
            {
                webBrowser.EvaluateScriptAsync(script);
            }
        }

        // 清理下载缓存文件
        internal void ClearDownloadCache()
        {
            Invoke((MethodInvoker)delegate
            {
                try
                {
                    // Deletes every .zip under html/resc, subfolders included. The single try
                    // wraps the whole loop, so the first failed delete ends the cleanup silently.
                    string resDir = string.Format("{0}/html/resc", MainForm.workDirectory);
                    string[] tempFiles = Directory.GetFiles(resDir, "*.zip", SearchOption.AllDirectories);
                    foreach (String file in tempFiles)
                        File.Delete(file);
                }
                catch
                {

                }
            });
        }

        public void downloadFileByBrowser(string fileName)
        {
            // Replaces the handler with one carrying the name; XzsmDownLoadFile clears it after
            // one download, so later downloads fall back to the suggested name.
            webBrowser.DownloadHandler = new XzsmDownLoadFile(fileName);
        }

        public void StartBrowserUrl(string url)
        {
            Invoke((MethodInvoker)delegate
            {
                try
                {
                    Uri uri;
                    // Only absolute http or https URLs are opened, through the default browser;
                    // anything else is logged and ignored.
                    if (Uri.TryCreate(url, UriKind.Absolute, out uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(uri.AbsoluteUri);
                    }
                    else
                    {
                        log.Info("StartBrowserUrl: unsupported url: " + url);
                    }
                }
                catch
                {
                }
            });
        }

        internal void ShowSinglePage(string title, string url, string pageInfo, int height, int width)
        {
            Invoke((MethodInvoker)delegate
            {
                // Note the argument order: height comes before width.
                SinglePage singlePage = new SinglePage(title, url, pageInfo, height, width);
                singlePage.Show();
            });
        }

        /// <summary>
        /// Two-call pattern: the first call passes no buffer, returns 1 (S_FALSE) and puts the
        /// needed length, terminator included, in length. The second fills a buffer of that size
        /// and must return 0 (S_OK). Any other result gives "".
        /// </summary>
        private static string AssocQueryString(AssocStr association, string extension)
        {
            uint length = 0;
            uint ret = AssocQueryString(AssocF.None, association, extension, null, null, ref length);
            if (ret != 1)
            {
                log.Info("Could not determine associated string");
                return "";
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder((int)length);

            ret = AssocQueryString(AssocF.None, association, extension, null, sb, ref length);
            if (ret != 0)
            {
                log.Info("Could not determine associated string");
                return "";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Mirrors the Windows ASSOCF flags; Init_ByExeName and Open_ByExeName share the value 0x2.
        /// </summary>
        [Flags]
        public enum AssocF
        {
            None = 0,
            Init_NoRemapCLSID = 0x1,
            Init_ByExeName = 0x2,
            Open_ByExeName = 0x2,
            Init_DefaultToStar = 0x4,
            Init_DefaultToFolder = 0x8,
            NoUserSettings = 0x10,
            NoTruncate = 0x20,
            Verify = 0x40,
            RemapRunDll = 0x80,
            NoFixUps = 0x100,
            IgnoreBaseClass = 0x200,
            Init_IgnoreUnknown = 0x400,
            Init_Fixed_ProgId = 0x800,
            Is_Protocol = 0x1000,
            Init_For_File = 0x2000
        }

        /// <summary>
        /// Mirrors the Windows ASSOCSTR values, numbered from Command = 1, so Executable is 2.
        /// </summary>
        public enum AssocStr
        {
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic,
            InfoTip,
            QuickTip,
            TileInfo,
            ContentType,
            DefaultIcon,
            ShellExtension,
            DropTarget,
            DelegateExecute,
            Supported_Uri_Protocols,
            ProgID,
            AppID,
            AppPublisher,
            AppIconReference,
            Max
        }
    }

    /// <summary>
    /// CEF download handler that saves to the user's desktop under either a one-shot override name
    /// or the name CEF suggests.
    /// </summary>
    public class XzsmDownLoadFile : IDownloadHandler
    {
        private string _fileName = "";

        public XzsmDownLoadFile(string fileName)
        {
            _fileName = fileName;
        }

        public void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            // The callback is used only if it has not already been disposed; the using block
            // disposes it after Continue.
            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    var fileName = string.IsNullOrEmpty(_fileName) ? downloadItem.SuggestedFileName : _fileName;
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + fileName;
                    // showDialog true still shows the save dialog, prefilled with the desktop
                    // path.
                    callback.Continue(path, showDialog: true);
                    // Clearing the override makes it apply to one download only.
                    _fileName = "";
                }
            }
        }

        public void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
        }

        public bool OnDownloadUpdated(DownloadItem downloadItem)
        {
            return false;
        }
    }
}
