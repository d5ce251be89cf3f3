/*
 * Exposes host operations to pages running in an embedded Chromium browser: window control,
 * resource and slide playback, local files, a key/value JSON cache, launching the updater,
 * registering download sets and setting the clock. Most methods forward to the MainForm kept in a
 * static field, so the most recently constructed instance decides which form and browser every
 * instance talks to. The constructor picks test or production hosts from a marker file, creates
 * the cache folder, and starts a background thread that polls the host every ten seconds to keep
 * the online flag current. Relative paths supplied by the page go through PathUnder, which throws
 * when a path resolves outside its base folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CefSharp;
using log4net;
using miderel.downCenter;

namespace miderel
{
    public class CefCustomObject
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CefCustomObject));

        /// <summary>
        /// Static initializers run in text order, and GetClientVer reads the assembly version
        /// itself, so it does not depend on client_version_string below.
        /// </summary>
        private static int client_version = GetClientVer();
        public static String client_version_string = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static int GetClientVer()
        {
            // Takes only the first three dotted parts; with three or fewer parts the result is 0.
            string[] spl = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
            if (spl.Length > 3)
            {
                string[] arr = new string[] { spl[0], spl[1], spl[2] };
                return int.Parse(string.Join("", arr));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Win32 call that sets the system clock; the SYSTEMTIME fields are read as UTC, and it
        /// returns false on failure with the error code kept for Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME st);

        /// <summary>
        /// Field order and the 16-bit short type match the native SYSTEMTIME layout that
        /// SetSystemTime reads field by field, so the fields must not be reordered or retyped.
        /// </summary>
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        /// <summary>
        /// The four parts are joined in order k1, k2, k3, k4 to form the key for EncryptPwd and
        /// DecryptPwd; changing any part or the order makes values encrypted earlier fail to
        /// decrypt.
        /// </summary>
        private String k1 = "KEYPART1";
        private String k2 = "KEYPART2";
        private String k3 = "KEYPART3";
        private String k4 = "KEYPART4";

        /// <summary>
        /// A field initializer runs before the constructor body, so MainForm.workDirectory must
        /// already be set when this object is created.
        /// </summary>
        private string m_cacheDir = $"{MainForm.workDirectory}\\cache";

        /// <summary>
        /// Order matters: isTest must be set before getHost, which reads it through IsTestEnv, and
        /// host must be set before the ping thread starts, because PingOnline builds its URL from
        /// host.
        /// </summary>
        public CefCustomObject(CefSharp.WinForms.ChromiumWebBrowser originalBrowser,MainForm mainForm)
        {
            _instanceBrowser = originalBrowser;
            _instanceMainForm = mainForm;
            isTest = this.checkIfTest();
            if (!System.IO.Directory.Exists(m_cacheDir))
            {
                System.IO.Directory.CreateDirectory(m_cacheDir);
            }
            host = getHost();

            //开线程监听host的连通性
            pingThread = new System.Threading.Thread(this.PingOnline);
            // A background thread does not keep the process alive, so the endless polling loop
            // ends when the application exits.
            pingThread.IsBackground = true;
            pingThread.Start();

            this.qiniuUploadManager = new QiniuUploadManager(originalBrowser, mainForm);
        }

        /// <summary>
        /// Writes at Info level as "time page:line content", e.g. page "index", line "12", content
        /// "x" logs "&lt;now&gt; index:12 x".
        /// </summary>
        public void Weblog(string page, string line, string content)
        {
            log.Info(string.Format("{0} {1}:{2} {3}", DateTime.Now, page, line, content));
        }

        /// <summary>
        /// Set once in the constructor; GetHost returns this stored value, while getHost works it
        /// out again from isTest.
        /// </summary>
        private string host;

        //标识远程服务器是否在线
        private bool isHostOnline = true;

        //标识远程服务器是否在此次运行中离线过
        private bool isHostOfflineInSession = false;

        private System.Threading.Thread pingThread;

        bool isTest;//是否运行在测试环境
        //是否正在下载
        private bool isBookDownloading = false;

        //与七牛上传相关的内容
        private QiniuUploadManager qiniuUploadManager;

        /// <summary>
        /// A plain flag that is set and read only through these two accessors; nothing else in this
        /// class reads it.
        /// </summary>
        public bool IsBookDownloading()
        {
            return this.isBookDownloading;
        }

        public void SetBookDownloading(bool downloading)
        {
            this.isBookDownloading = downloading;
        }


        /// <summary>
        /// Runs forever on the ping thread. Each round makes up to four requests (i from 0 to 3) to
        /// the tick endpoint, with no pause between them. A reply containing "-1000" marks the host
        /// online and ends the round early. The flag goes false only when all four requests fail,
        /// and then the thread sleeps ten seconds.
        /// </summary>
        private void PingOnline()
        {
            for (; ; )
            {
                bool isNetOk = false;
                for (int i = 0; i <= 3; ++i)
                {
                    try
                    {
                        using (System.Net.WebClient wc = new System.Net.WebClient())
                        {
                            using (System.IO.Stream stream = wc.OpenRead($"https://{host}/portal/tick"))
                            {
                                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                                string rs = sr.ReadToEnd();
                                sr.Close();
                                // A server that answers but whose reply lacks "-1000" counts the
                                // same as an unreachable one.
                                if (rs.Contains("-1000"))
                                {
                                    isHostOnline = true;
                                    isNetOk = true;
                                }
                            }
                        }
                    }
                    catch { }
                    // 重试3次
                    if (isNetOk)
                    {
                        break;
                    }
                }

                if (!isNetOk)
                {
                    isHostOnline = false;
                }

                // Between rounds the flag can be out of date by this 10,000 ms pause plus however
                // long the failing requests take.
                System.Threading.Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Sends one ICMP echo with a one-second timeout; any status other than Success, and any
        /// exception such as a name that cannot be resolved, gives false, so the caller cannot tell
        /// which failure happened.
        /// </summary>
        public static bool Ping(string ip)
        {
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

            System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
            options.DontFragment = true;
            string data = "Test\u00A0Data!";
            // The non-breaking space is not ASCII, so the ASCII encoder turns it into '?', giving
            // a 10-byte payload.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            int timeout = 1000 * 1;
            try
            {
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(ip, timeout, buffer, options);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 判断远程server是否在线
        /// </summary>
        /// <returns></returns>
        public bool IsHostOnline()
        {
            // After SetHostOfflineInSession has been called this returns false for the rest of the
            // run, even when the ping thread sees the host again, because nothing clears the
            // session flag.
            if (isHostOfflineInSession)
            {
                return false;
            }
            return this.isHostOnline;
        }
        /// <summary>
        /// 标记本次演示过程中远程server是否离线
        /// </summary>
        public void SetHostOfflineInSession()
        {
            this.isHostOfflineInSession = true;
        }


        //判断是否是测试 一个test文件
        private bool checkIfTest()
        {
            // Only the existence of this named .txt file in the work directory selects the test
            // environment; its contents are never read.
            string baseName = "C6C7DDB6285FF0521C7256EDABEDF5AD";
            if (System.IO.File.Exists($"{MainForm.workDirectory}\\{baseName}.txt"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool IsTestEnv()
        {
            return this.isTest;
        }
        /// <summary>
        /// Returns the same address whatever IsTestEnv says, unlike getHost and GetWxGateHost.
        /// </summary>
        public String RescContextUrl()
        {
            return "https://content.teaching-service.example/";
        }

        public String getHost()
        {
            if (this.IsTestEnv())
            {
                return "dev.api.teaching-service.example";
            }
            else
            {
                return "api.teaching-service.example";
            }
        }

        /// <summary>
        /// In test mode this returns the same development host as getHost; production uses a
        /// separate login gateway host.
        /// </summary>
        public string GetWxGateHost()
        {
            if (this.IsTestEnv())
            {
                return "dev.api.teaching-service.example";
            }
            else
            {
                return "wxlogin.api.teaching-service.example";
            }
        }
        /// <summary>
        /// Returns 32 uppercase hex characters from the MD5 of the UTF-8 bytes; GetFileMd5 returns
        /// lowercase hex, so comparing the two needs a case-insensitive compare.
        /// </summary>
        public string CalculateMD5Hash(string input)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Static, so all instances share the browser and form passed to the most recently
        /// constructed object; DownloadThumb and every MainForm call use these.
        /// </summary>
        private static CefSharp.WinForms.ChromiumWebBrowser _instanceBrowser = null;
        private static MainForm _instanceMainForm = null;
        /// <summary>
        /// Control.Invoke runs the delegate on the thread that owns the browser control and blocks
        /// until it finishes.
        /// </summary>
        public void ShowDevTools()
        {
            _instanceBrowser.Invoke(
                new System.Windows.Forms.MethodInvoker(
                    delegate ()
                    {
                        _instanceBrowser.GetBrowser().ShowDevTools();
                    }
                )
            );
        }

        /// <summary>
        /// "/c pause" opens a console that waits for a key press and then closes.
        /// </summary>
        public void Opencmd()
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c pause"));
        }

        /// <summary>
        /// Returns the trimmed UTF-8 text of default-login.user in the work directory, or null when
        /// the file is missing or holds only whitespace.
        /// </summary>
        public string GetDefaultAccountInfo()
        {
            string workDir = $"{MainForm.workDirectory}\\default-login.user";

            if (!System.IO.File.Exists(workDir))
            {
                return null;
            }

            string text;
            using (System.IO.StreamReader sr = new System.IO.StreamReader(workDir, Encoding.UTF8))
            {
                text = sr.ReadToEnd();
            }

            text = text.Trim();

            if (text.Length == 0)
            {
                return null;
            }
            return text;
        }


        /// <summary>
        /// A null value is returned as it is in both directions; any other value goes to AESHelper
        /// with the key built from the four parts.
        /// </summary>
        public string EncryptPwd(string s)
        {
            if (s == null)
            {
                return s;
            }
            return AESHelper.AESEncrypt(s, this.k1 + this.k2 + this.k3 + this.k4);
        }

        public string DecryptPwd(string s)
        {
            if (s == null)
            {
                return s;
            }
            return AESHelper.AESDecrypt(s, this.k1 + this.k2 + this.k3 + this.k4);
        }

        /// <summary>
        /// Joins baseDir and relative by plain string concatenation, so relative must begin with a
        /// separator, e.g. "\\a.txt". It then resolves both paths, adds a trailing separator, and
        /// throws UnauthorizedAccessException unless the result lies under the base. With base
        /// C:\w, "\\sub\\f" resolves to C:\w\sub\f\ and passes, returning the unresolved
        /// "C:\w\sub\f". "\\..\\x" resolves to C:\x\ and throws.
        /// </summary>
        private static string PathUnder(string baseDir, string relative)
        {
            string basePath = baseDir ?? "";
            string combined = basePath + relative;
            // The trailing separator stops a sibling such as C:\w2 from matching C:\w. A null or
            // empty base becomes "\\", which resolves to the current drive root.
            string root = System.IO.Path.GetFullPath(basePath.Length == 0 ? "\\" : basePath).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(combined).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path is outside of the expected folder: " + relative);
            }
            return combined;
        }

        /// <summary>
        /// There is no existence check; FileInfo.Length throws FileNotFoundException when the file
        /// is missing.
        /// </summary>
        public long GetFileSize(string path)
        {
            path = PathUnder(MainForm.workDirectory, path);
            System.IO.FileInfo fi = new System.IO.FileInfo(path);
            return fi.Length;
        }

        /// <summary>
        /// Hashes the file as a stream and returns 32 lowercase hex characters; BitConverter's
        /// dashes are removed.
        /// </summary>
        public string GetFileMd5(string path)
        {
            path = PathUnder(MainForm.workDirectory, path);
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = System.IO.File.OpenRead(path))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Only localFile is checked against the work directory; token and saveKey are passed to
        /// the upload manager unchanged.
        /// </summary>
        public bool UploadFileToQiniu(string token, string saveKey, string localFile)
        {
            localFile = PathUnder(MainForm.workDirectory, localFile);
            return this.qiniuUploadManager.UploadFile(token, saveKey, localFile);
        }

        /*
 * 将文本转换为Base64编码
 */
        public static String Base64Encode(String plainText)
        {
            // Encodes the text as UTF-8 bytes first, so non-ASCII text takes more bytes, e.g. "é"
            // becomes C3 A9 and then "w6k=".
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Returns true whatever MainForm.PlayResource does; PlayResourceStat below works the same
        /// way.
        /// </summary>
        public bool PlayResource(string meta_id, string meta_type, string tag, string phoneNum = "", bool fullScreen = true)
        {
            _instanceMainForm.PlayResource(meta_id, meta_type, tag, phoneNum, fullScreen);
            return true;
        }

        public bool PlayLocalMp4(string local_mp4_path)
        {
            local_mp4_path = PathUnder(MainForm.workDirectory, local_mp4_path);
            _instanceMainForm.PlayLocalMp4(local_mp4_path);
            return true;
        }

        public bool PlayResourceStat(string meta_id, string meta_type, string tag)
        {
            _instanceMainForm.PlayResourceStat(meta_id, meta_type, tag);
            return true;
        }

        /// <summary>
        /// Returns a relative path with a leading backslash and meta_id inserted as given;
        /// ExportCourseware and IsCoursewareFileExists build the same file under the work directory
        /// and check it with PathUnder.
        /// </summary>
        public string GetCoursewarePath(string meta_id)
        {
            return $"\\html\\resc\\courseware\\{meta_id}.ppt";
        }

        public void ExportCourseware(string meta_id, string pptName)
        {
            string path = PathUnder($"{MainForm.workDirectory}\\html\\resc\\courseware", $"\\{meta_id}.ppt");
            _instanceMainForm.exportPPT(path, pptName);
        }

        public void ExportLocalPPT(string pptName, string pptPath)
        {
            pptPath = PathUnder(MainForm.workDirectory, pptPath);
            _instanceMainForm.exportPPT(pptPath, pptName);
        }

        /// <summary>
        /// The path is checked before the meta_type folder is created, so a meta_type that leaves
        /// html\resc throws before any directory is made; an existing .bsr file is overwritten.
        /// </summary>
        public bool SaveResourceDetail(string meta_id, string meta_type, object detail)
        {
            string path = PathUnder($"{MainForm.workDirectory}\\html\\resc", $"\\{meta_type}\\{meta_id}.bsr");
            System.IO.Directory.CreateDirectory($"{MainForm.workDirectory}\\html\\resc\\{meta_type}");
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(detail);
            System.IO.File.WriteAllText(path, json);
            return true;
        }

        /// <summary>
        /// Each call creates a new downloader. It does nothing if the thumbnail already exists;
        /// otherwise the page callback runs after a successful download.
        /// </summary>
        public void DownloadThumb(string thumb_id, string url, string callback_uuid)
        {
            ThumbDownloader downloader = new ThumbDownloader(_instanceBrowser, thumb_id, url, callback_uuid);
            downloader.Download();
        }

        public bool ThumbExists(string thumb_id)
        {
            return ThumbDownloader.Exists(thumb_id);
        }

        public bool IsCoursewareFileExists(string meta_id)
        {
            return System.IO.File.Exists(PathUnder($"{MainForm.workDirectory}\\html\\resc\\courseware", $"\\{meta_id}.ppt"));
        }

        public bool IsResourceFileExists(string meta_id, string meta_type)
        {
            string bsrPath = PathUnder($"{MainForm.workDirectory}\\html\\resc", $"\\{meta_type}\\{meta_id}.bsr");
            return System.IO.File.Exists(bsrPath);
        }

        /// <summary>
        /// Stores obj as JSON in cache\&lt;key&gt;.json, overwriting any earlier value; PathUnder
        /// throws when the key resolves outside the cache folder.
        /// </summary>
        public void SetLocal(string key, object obj)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            System.IO.File.WriteAllText(PathUnder(m_cacheDir, $"\\{key}.json"), json);
        }

        /// <summary>
        /// Returns the stored JSON text as it is, or null when the key has no file.
        /// </summary>
        public string GetLocal(string key)
        {
            string path = PathUnder(m_cacheDir, $"\\{key}.json");
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            return System.IO.File.ReadAllText(path);
        }

        /// <summary>
        /// Returns a JSON array of key names in the order the file system lists them, e.g. a.json
        /// and b.json give ["a","b"].
        /// </summary>
        public string ListLocal()
        {
            string[] files = System.IO.Directory.GetFiles(m_cacheDir, "*.json");
            List<string> keys = new List<string>();
            foreach (string file in files)
            {
                keys.Add(System.IO.Path.GetFileNameWithoutExtension(file));
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(keys);
        }

        public void RemoveLocal(string key)
        {
            string path = PathUnder(m_cacheDir, $"\\{key}.json");
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }

        /// <summary>
        /// StartsWith(string) compares case-sensitively using the current culture; an empty prefix
        /// matches every key and removes all cached JSON entries.
        /// </summary>
        public void RemoveLocalByPrefix(string prefix)
        {
            foreach (string file in System.IO.Directory.GetFiles(m_cacheDir, "*.json"))
            {
                if (System.IO.Path.GetFileNameWithoutExtension(file).StartsWith(prefix))
                {
                    System.IO.File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Returns null or "" when no file is picked, the literal "file-exists" when the lesson
        /// folder already has a file of that name, and otherwise the copy's path relative to the
        /// work directory. For example, work directory C:\w, lessonId 7 and a picked D:\a.ppt give
        /// "\html\ppt\7\a.ppt" with backslashes, unlike the forward-slash paths from
        /// GetLessonPptList.
        /// </summary>
        public string SelectPPT(string lessonId)
        {
            string selected = _instanceMainForm.SelectFile();
            if (selected == null || selected.Equals(""))
            {
                return selected;
            }
            string lessonDir = PathUnder($"{MainForm.workDirectory}\\html\\ppt", $"\\{lessonId}");
            string target = $"{lessonDir}\\{System.IO.Path.GetFileName(selected)}";
            if (!System.IO.Directory.Exists(lessonDir))
            {
                System.IO.Directory.CreateDirectory(lessonDir);
            }
            if (System.IO.File.Exists(target))
            {
                return "file-exists";
            }
            System.IO.File.Copy(selected, target, true);
            return target.Remove(0, MainForm.workDirectory.Length);
        }

        /// <summary>
        /// Follows the same steps and return values as SelectPPT, using the html\mp4 folder and the
        /// MP4 file picker.
        /// </summary>
        public string SelectLocalMp4(string lessonId)
        {
            string selected = _instanceMainForm.SelectLocalMp4File();
            if (selected == null || selected.Equals(""))
            {
                return selected;
            }
            string lessonDir = PathUnder($"{MainForm.workDirectory}\\html\\mp4", $"\\{lessonId}");
            string target = $"{lessonDir}\\{System.IO.Path.GetFileName(selected)}";
            if (!System.IO.Directory.Exists(lessonDir))
            {
                System.IO.Directory.CreateDirectory(lessonDir);
            }
            if (System.IO.File.Exists(target))
            {
                return "file-exists";
            }
            System.IO.File.Copy(selected, target, true);
            return target.Remove(0, MainForm.workDirectory.Length);
        }

        /// <summary>
        /// Returns paths in URL form with forward slashes, e.g. /html/ppt/7/a.ppt, and an empty
        /// array when the lesson folder is missing or empty.
        /// </summary>
        public string[] GetLessonPptList(string lessonId)
        {
            string lessonDir = PathUnder($"{MainForm.workDirectory}\\html\\ppt", $"\\{lessonId}");
            if (!System.IO.Directory.Exists(lessonDir))
            {
                return new string[0];
            }
            string[] files = System.IO.Directory.GetFiles(lessonDir);
            if (files.Length == 0)
            {
                return new string[0];
            }
            string[] result = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                result[i] = $"/html/ppt/{lessonId}/{System.IO.Path.GetFileName(files[i])}";
            }
            return result;
        }

        /// <summary>
        /// Same as GetLessonPptList for the html\mp4 folder.
        /// </summary>
        public string[] GetLessonMp4List(string lessonId)
        {
            string lessonDir = PathUnder($"{MainForm.workDirectory}\\html\\mp4", $"\\{lessonId}");
            if (!System.IO.Directory.Exists(lessonDir))
            {
                return new string[0];
            }
            string[] files = System.IO.Directory.GetFiles(lessonDir);
            if (files.Length == 0)
            {
                return new string[0];
            }
            string[] result = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                result[i] = $"/html/mp4/{lessonId}/{System.IO.Path.GetFileName(files[i])}";
            }
            return result;
        }

        /// <summary>
        /// A path outside the work directory throws from PathUnder before the try, so it is not
        /// turned into false; File.Delete does not throw for a missing file, so that case returns
        /// true.
        /// </summary>
        public bool RemovePPT(string lessonId, string pptPath)
        {
            pptPath = PathUnder(MainForm.workDirectory, pptPath);
            try
            {
                System.IO.File.Delete(pptPath);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("删除文件失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Sets the attributes to Normal first because File.Delete fails on a read-only file.
        /// Setting attributes on a missing file throws, so here a missing file returns false,
        /// unlike RemovePPT.
        /// </summary>
        public bool RemoveMp4(string lessonId, string mp4Path)
        {
            mp4Path = PathUnder(MainForm.workDirectory, mp4Path);
            try
            {
                new System.IO.FileInfo(mp4Path).Attributes = System.IO.FileAttributes.Normal;
                System.IO.File.Delete(mp4Path);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("删除文件失败", ex);
                return false;
            }
        }

        /// <summary>
        /// x is in whole gigabytes and is checked against the drive letter of the startup path,
        /// e.g. 5.9 GB free is truncated to 5, so CheckDiskFreeSpace(6) is false.
        /// </summary>
        public bool CheckDiskFreeSpace(int x)
        {
            return GetHardDiskFreeSpace(System.Windows.Forms.Application.StartupPath.Substring(0, 1)) >= x;
        }

        //返回指定盘符的剩余空间,单位GB
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long freeSpace = 0;
            // A letter such as "C" becomes "C:\\" to match DriveInfo.Name; "/" is kept as it is.
            // If no drive matches, the result stays 0.
            str_HardDiskName = str_HardDiskName == "/" ? "/" : str_HardDiskName + ":\\";
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.Name == str_HardDiskName)
                {
                    // Integer division by 1 GiB drops the fractional part.
                    freeSpace = drive.TotalFreeSpace / (1024 * 1024 * 1024L);
                }
            }
            return freeSpace;
        }

        public void PlayPPT(string pptPath, bool fullScreen = false)
        {
            pptPath = PathUnder(MainForm.workDirectory, pptPath);
            _instanceMainForm.PlayPPT(pptPath, fullScreen);
        }

        public void StopPlayPPT()
        {
            _instanceMainForm.StopPlayPPT();
        }

        public void ShowNavBall(object resources)
        {
            _instanceMainForm.ShowNavBall(resources);
        }

        public void HideNavBall()
        {
            _instanceMainForm.HideNavBall();
        }

        /// <summary>
        /// Stops the slide show first and then hides the nav ball.
        /// </summary>
        public void ExitClass()
        {
            this.StopPlayPPT();
            this.HideNavBall();
        }

        public void Exit()
        {
            _instanceMainForm.Exit();
        }

        public void MinWindow()
        {
            _instanceMainForm.MinWindow();
        }

        public void MaxWindow()
        {
            _instanceMainForm.MaxWindow();
        }

        public void ChangeSize(int w, int h)
        {
            _instanceMainForm.ChangeSize(w, h);
        }

        public void NormalWindow()
        {
            _instanceMainForm.NormalWindow();
        }

        public void ToggleNormalAndMaxWindow()
        {
            _instanceMainForm.ToggleNormalAndMaxWindow();
        }

        public void EnterMove()
        {
            _instanceMainForm.EnterMove();
        }

        public void ExitMove()
        {
            _instanceMainForm.ExitMove();
        }

        public void Active()
        {
            _instanceMainForm.Active();
        }

        public string GetHost()
        {
            return this.host;
        }

        public bool IsWindowMax()
        {
            return _instanceMainForm.WindowState == System.Windows.Forms.FormWindowState.Maximized;
        }

        public int GetVersion()
        {
            return client_version;
        }

        public string GetVersionStr()
        {
            return client_version_string;
        }

        /// <summary>
        /// Deletes every file in the cache folder, not only the .json entries written by SetLocal;
        /// subfolders are left alone.
        /// </summary>
        public void Reset()
        {
            foreach (string file in System.IO.Directory.GetFiles(m_cacheDir, "*"))
            {
                System.IO.File.Delete(System.IO.Path.GetFullPath(file));
            }
        }

        /// <summary>
        /// Starts the updater in the work directory with these arguments: the URL in quotes, with
        /// any embedded quote replaced by %22 so it cannot close the quoted argument early; then /z
        /// for a zip or /e otherwise; then /s when silent. For example, a silent zip gives "\"url\"
        /// /z /s". Unless silent, the main form exits straight after the updater starts.
        /// </summary>
        public void DownloadAndUpdate(string url, bool isZip = false, bool isSilent = false)
        {
            string updater = $"{MainForm.workDirectory}\\bos_updater.exe";
            //XP系统下使用http
            if (Environment.OSVersion.Version.ToString().StartsWith("5"))
            {
                url = url.Replace("https:", "http:");
            }
            List<string> args = new List<string>();
            args.Add("\"" + (url ?? "").Replace("\"", "%22") + "\"");
            if (isZip)
            {
                args.Add("/z");
            }
            else
            {
                args.Add("/e");
            }
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = updater;
            if (isSilent)
            {
                args.Add("/s");
            }
            process.StartInfo.Arguments = string.Join(" ", args.ToArray());
            process.Start();
            if (!isSilent)
            {
                _instanceMainForm.Exit();
            }
        }

        /// <summary>
        /// Returns the absolute number of whole days between now and midnight of authEndDate,
        /// because Duration drops the sign, so 3 days before and 3 days after both give "3". When
        /// it is noon on the day before the end date, 12 hours give "0". ParseExact is outside the
        /// try, so a badly formatted date throws FormatException.
        /// </summary>
        public string GetAuthLeftDays(string authEndDate)
        {
            DateTime now = DateTime.Now;
            DateTime endDate = DateTime.ParseExact(authEndDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string days = null;
            try
            {
                TimeSpan nowSpan = new TimeSpan(now.Ticks);
                TimeSpan endSpan = new TimeSpan(endDate.Ticks);
                days = nowSpan.Subtract(endSpan).Duration().Days.ToString();
            }
            catch { }
            return days;
        }

        public string GetCurrentDateYYYY_MM_DD()
        {
            return DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Registers the set with the shared DownloadCenter under the JavaScript handle
        /// setDownloader, then reports to the page through MainForm: "success" with code "0", or
        /// "fail" with code "-11" when registration is refused.
        /// </summary>
        public void StartDownload(string setDownloader, string downloadParam)
        {
            log.Info("初始化一组文件的下载器 ::>" + downloadParam);
            SetDownloadParam param = Newtonsoft.Json.JsonConvert.DeserializeObject<SetDownloadParam>(downloadParam);
            log.Info("初始化一组文件的下载器 ::>" + Newtonsoft.Json.JsonConvert.SerializeObject(param));
            bool added = DownloadCenter.GetInstance().AddSetDownloader(param, _instanceMainForm, setDownloader);
            DownCentBrowserCallBackParams callbackParams = new DownCentBrowserCallBackParams();
            if (added)
            {
                callbackParams.CallbackType = "success";
                Result<string> result = new Result<string>();
                result.Code = "0";
                result.Message = "成功";
                result.ReturnValue = "success";
                callbackParams.JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                callbackParams.JsSetDownloader = setDownloader;
            }
            else
            {
                callbackParams.CallbackType = "fail";
                Result<object> result = new Result<object>();
                result.Code = "-11";
                result.Message = "初始化失败";
                callbackParams.JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                callbackParams.JsSetDownloader = setDownloader;
            }
            _instanceMainForm.BrowserCallbackDownloadCenter(callbackParams);
        }

        /// <summary>
        /// Differs from StartDownload only in building the handle from SetDownloadId, e.g. id abc
        /// gives window.downloadCenter.get('abc').
        /// </summary>
        public void PushStartDownloader(string downloadParam)
        {
            log.Info("初始化一组文件的下载器 ::>" + downloadParam);
            SetDownloadParam param = Newtonsoft.Json.JsonConvert.DeserializeObject<SetDownloadParam>(downloadParam);
            log.Info("初始化一组文件的下载器 ::>" + Newtonsoft.Json.JsonConvert.SerializeObject(param));
            string setDownloader = "window.downloadCenter.get('" + param.SetDownloadId + "')";
            bool added = DownloadCenter.GetInstance().AddSetDownloader(param, _instanceMainForm, setDownloader);
            DownCentBrowserCallBackParams callbackParams = new DownCentBrowserCallBackParams();
            if (added)
            {
                callbackParams.CallbackType = "success";
                Result<string> result = new Result<string>();
                result.Code = "0";
                result.Message = "成功";
                result.ReturnValue = "success";
                callbackParams.JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                callbackParams.JsSetDownloader = setDownloader;
            }
            else
            {
                callbackParams.CallbackType = "fail";
                Result<object> result = new Result<object>();
                result.Code = "-11";
                result.Message = "初始化失败";
                callbackParams.JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                callbackParams.JsSetDownloader = setDownloader;
            }
            _instanceMainForm.BrowserCallbackDownloadCenter(callbackParams);
        }

        public void CancelSetDownload(string downloaderId)
        {
            DownloadCenter.GetInstance().RemoveSetDownloader(downloaderId);
        }

        public void SetFileName(string fileName)
        {
            _instanceMainForm.downloadFileByBrowser(fileName);
        }

        public void OpenUrlByDefaultBrowser(string url)
        {
            _instanceMainForm.StartBrowserUrl(url);
        }

        /// <summary>
        /// Day of week and milliseconds stay 0, each int is cast to short, and the native call
        /// reads the fields as UTC, not local time.
        /// </summary>
        public void UpdateSystemTime(int y, int m, int d, int H, int M, int S)
        {
            SYSTEMTIME st = new SYSTEMTIME();
            st.wYear = (short)y;
            st.wMonth = (short)m;
            st.wDay = (short)d;
            st.wHour = (short)H;
            st.wMinute = (short)M;
            st.wSecond = (short)S;
            SetSystemTime(ref st);
        }

        public void LogInfo(string s)
        {
            log.Info(s);
        }

        /// <summary>
        /// Major version below 6 means XP or earlier; DownloadAndUpdate tests the first character
        /// of the version string instead.
        /// </summary>
        public bool IsXPOS()
        {
            if (Environment.OSVersion.Version.Major < 6)
            {
                return true;
            }
            return false;
        }

        public double GetScaleFactor()
        {
            return _instanceMainForm.getScaleFactor();
        }

        public void ShowSinglePage(string title, string url, string pageInfo, int height = 0, int width = 0)
        {
            _instanceMainForm.ShowSinglePage(title, url, pageInfo, height, width);
        }

        public void ClearDownloadCache()
        {
            _instanceMainForm.ClearDownloadCache();
        }
    }
}
