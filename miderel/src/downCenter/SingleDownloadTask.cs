/*
 * Downloads one file of a set and reports its progress, completion and failure to the owning
 * SetDownloader. The constructor validates the parameters, rewrites FileName to a full target path
 * under the work directory's html folder, and measures the file size. PolyvVideo files get their
 * size from PolyvVideoDownloader; every other type sends an HTTP HEAD request, and a size of -1
 * makes construction throw. Start runs one of the two downloaders, and their callbacks end in
 * SetDownloader.DownloadComplete or DownloadError. A finished .zip is extracted next to itself and
 * then deleted unless an app setting keeps it.
 */
using FileDownloader;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Configuration;

namespace miderel.downCenter
{
    public class SingleDownloadTask
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(SingleDownloadTask));

        private DownloadParam _downloadParam;

        /// <summary>
        /// Created only for PolyvVideo tasks and null otherwise, which is why Start and
        /// CancelDownloadAsync check FileType before using it.
        /// </summary>
        private PolyvVideoDownloader _polyvDownloader = null;

        private static String POLYV_VIDEO = "PolyvVideo";
        private static String USER_SELF_PPT = "ppt";
        private static String COURSEWARE = "courseware";

        // 保利威视的下载码率
        private static int BIT_RATE = 3;

        private SetDownloader _setDownloader;

        /// <summary>
        /// Generic HTTP downloader used for every type except PolyvVideo; its events are wired at
        /// the end of the constructor.
        /// </summary>
        IFileDownloader _fileDownloader = new FileDownloader.FileDownloader(new Download.MyDownloadCache());

        /// <summary>
        /// Expected bytes for this file; SetDownloader sums these into the set total used for
        /// percent progress.
        /// </summary>
        public Int64 TotalSize { get; private set; }

        /// <summary>
        /// Throws when CheckDownloadParam fails, when a resolved path leaves its base folder, or
        /// when the HEAD request gives no size; SetDownloader catches this and leaves the task out.
        /// The passed DownloadParam is modified in place: FileName is replaced with the full target
        /// path, and Vid may be filled in.
        /// </summary>
        public SingleDownloadTask(string formWorkDirectory, SetDownloader setDownloader, DownloadParam downloadParam)
        {
            _downloadParam = downloadParam;
            log.Info("SingleDownloadTask::SingleDownloadTask => _downloadParam:" + JsonConvert.SerializeObject(downloadParam));

            _setDownloader = setDownloader;

            if (!_downloadParam.CheckDownloadParam())
            {
                throw new Exception("传参有误！");
            }

            // Creates a BosCache folder under the roaming application data folder when it does not
            // exist yet.
            string tempDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BosCache");
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            // 保利威视special-deal
            if (_downloadParam.FileType == POLYV_VIDEO)
            {

                string rescDirectory = string.Format("{0}\\html\\resc\\", formWorkDirectory);
                // The target becomes <work>\html\resc\PolyvVideo\<FileName>. EnsureUnderDirectory
                // throws if a FileName containing ..\ would resolve outside resc.
                _downloadParam.FileName = EnsureUnderDirectory(rescDirectory, string.Format("{0}\\html\\resc\\{1}\\{2}", formWorkDirectory, _downloadParam.FileType, _downloadParam.FileName));

                // Without a Vid, the video id is read from the "vid" field of the <TaskId>.bsr
                // metadata file in the same type folder.
                if (string.IsNullOrEmpty(_downloadParam.Vid))
                {
                    JObject json = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(EnsureUnderDirectory(rescDirectory, string.Format("{0}\\html\\resc\\{1}\\{2}.bsr",
                            formWorkDirectory, _downloadParam.FileType, _downloadParam.TaskId))));

                    _downloadParam.Vid = (String)json["vid"];
                }

                _polyvDownloader = new PolyvVideoDownloader(this, _downloadParam);

                TotalSize = _polyvDownloader.GetVideoSize();
                log.Info("SingleDownloadTask::SingleDownloadTask ::> 单个下载任务初始化时获取到保利威视的文件大小TotalSize:" + TotalSize);

                NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(OnNetworkChanged);


                // PolyvVideo tasks return here, so they never send the HEAD request or hook the
                // file downloader's events.
                return;

            }
            // 互动备课个人的特殊处理
            else if (_downloadParam.FileType == USER_SELF_PPT)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_downloadParam.TaskId))
                    {
                        // For ppt tasks, the folder is the part of TaskId before the first '-'.
                        // Example: TaskId "abc-12" stores to <work>\html\ppt\abc\<FileName>.
                        string meta = _downloadParam.TaskId.Split('-')[0];
                        _downloadParam.FileName = EnsureUnderDirectory(string.Format("{0}\\html\\ppt\\", formWorkDirectory),
                            string.Format("{0}\\html\\ppt\\{1}\\{2}", formWorkDirectory, meta, _downloadParam.FileName));
                    }
                    else
                    {
                        throw new Exception("入参非法！");
                    }
                }
                catch
                {
                    // Any failure in this branch, including a rejected path, is rethrown as the
                    // same invalid-parameter exception.
                    throw new Exception("入参非法！");
                }
            }
            else
            {
                _downloadParam.FileName = EnsureUnderDirectory(string.Format("{0}\\html\\resc\\", formWorkDirectory),
                    string.Format("{0}\\html\\resc\\{1}\\{2}", formWorkDirectory, _downloadParam.FileType, _downloadParam.FileName));
            }

            // Other types take their size from the Content-Length of a HEAD request; -1 means the
            // request failed or sent no Content-Length.
            TotalSize = GetTotalSizeFromHeader(new Uri(_downloadParam.Url));

            if (TotalSize == -1)
            {
                throw new Exception("无效的url地址！");
            }

            _fileDownloader.DownloadFileCompleted += new EventHandler<DownloadFileCompletedArgs>(OnDownloadFileCompleted);
            _fileDownloader.DownloadProgressChanged += new EventHandler<DownloadFileProgressChangedArgs>(OnDownloadProgressChanged);

        }

        /// <summary>
        /// Launches this task's download. An exception while starting is reported as DownloadError
        /// with code -10, which ends the whole set.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_downloadParam.FileType == POLYV_VIDEO)
                {
                    log.Debug("SingleDownloadTask::Start()  开始下载保利威视 ::> " + _downloadParam.Vid);
                    _polyvDownloader.DownloadVideo();
                    return;
                }

                if (_downloadParam.FileType == COURSEWARE && File.Exists(_downloadParam.FileName))
                {
                    File.Delete(_downloadParam.FileName);
                }

                _fileDownloader.DownloadFileAsync(new Uri(_downloadParam.Url), _downloadParam.FileName);
            }
            catch (Exception e)
            {
                log.Error("下载异常", e);
                _setDownloader.DownloadError(this, "-10", "下载异常");
            }

        }

        /// <summary>
        /// Handles the generic downloader's completion. On success with the target present, a .zip
        /// is extracted and completion is reported. A success whose target file is missing, or a
        /// Failed state, is reported as an error. Any other state sends nothing.
        /// </summary>
        public void OnDownloadFileCompleted(object sender, DownloadFileCompletedArgs eventArgs)
        {
            try
            {
                if (eventArgs.State == CompletedState.Succeeded)
                {
                    if (!File.Exists(_downloadParam.FileName))
                    {
                        _setDownloader.DownloadError(this, "-10", "系统异常");
                        return;
                    }

                    if (_downloadParam.FileName.EndsWith(".zip"))
                    {
                        using (var zip = ZipFile.Read(_downloadParam.FileName))
                        {
                            // The extraction folder is the zip path without its four-character
                            // extension, e.g. ...\courseware\a.zip extracts into ...\courseware\a.
                            string extractDirectory = _downloadParam.FileName.Substring(0, _downloadParam.FileName.Length - 4);
                            foreach (ZipEntry entry in zip)
                            {
                                // Every entry is checked before ExtractAll. One entry that
                                // resolves outside the folder throws, nothing is extracted, and
                                // the outer catch reports a -10 error.
                                EnsureUnderDirectory(extractDirectory, Path.Combine(extractDirectory, entry.FileName));
                            }
                            zip.ExtractAll(extractDirectory, ExtractExistingFileAction.OverwriteSilently);
                        }

                        try
                        {
                            //声明一个Configuration对象,否则无法更改appSettings的配置值
                            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                            // A missing setting or a config read failure is caught below and only
                            // logged, which leaves the zip in place; completion is still reported.
                            if (!config.AppSettings.Settings["IsSaveRescCache"].Value.Equals("1"))
                            {
                                File.Delete(_downloadParam.FileName);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("尝试删除下载的资源zip文件失败:", e);
                        }
                    }

                    _setDownloader.DownloadComplete(this);
                }

                if (eventArgs.State == CompletedState.Failed)
                {
                    _setDownloader.DownloadError(this, "-10", "下载过程中出现超时");
                }
            }
            catch (Exception e)
            {
                log.Error("系统异常", e);
                _setDownloader.DownloadError(this, "-10", "系统异常");
            }

        }

        /// <summary>
        /// Forwards this file's byte counts; SetDownloader adds them to the sizes of files already
        /// finished.
        /// </summary>
        public void OnDownloadProgressChanged(object sender, DownloadFileProgressChangedArgs args)
        {
            _setDownloader.DownloadProgressChanged(this, args.BytesReceived, args.TotalBytesToReceive);
        }

        /// <summary>
        /// Called by PolyvVideoDownloader. These methods map onto the same SetDownloader calls as
        /// the file downloader's events; a null error message becomes empty.
        /// </summary>
        public void VideoDownloadProgressChanged(String videoId, long receivedBytes, long totalBytes)
        {
            _setDownloader.DownloadProgressChanged(this, receivedBytes, totalBytes);
        }

        public void VideoDownloadError(String videoId, String errMsg)
        {
            _setDownloader.DownloadError(this, "-10", errMsg ?? "");
        }

        public void VideoDownloadCompleted()
        {
            _setDownloader.DownloadComplete(this);
        }

        public void OnNetworkChanged(object sender, NetworkAvailabilityEventArgs e)
        {
        }

        /// <summary>
        /// Resolves both paths to full form and throws unless path lies inside baseDirectory, using
        /// a case-insensitive prefix test against a base that ends in a separator. It returns path
        /// as given, not the resolved form. Example: base C:\w\html\resc\ and path
        /// C:\w\html\resc\..\x fails, because that path resolves to C:\w\html\x.
        /// </summary>
        private static string EnsureUnderDirectory(string baseDirectory, string path)
        {
            string fullBase = Path.GetFullPath(baseDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("入参非法！");
            }
            return path;
        }

        #region Http Helpers

        /// <summary>
        /// Any exception, such as an error status from the server or an unreachable host, is logged
        /// and returned as -1.
        /// </summary>
        private long GetTotalSizeFromHeader(Uri realSource)
        {
            try
            {
                WebRequest webRequest = HttpWebRequest.Create(realSource);
                webRequest.Method = "HEAD";
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    WebHeaderCollection webHeaderCollection = webResponse.Headers;
                    long contentLength = -1;
                    if (webHeaderCollection != null && !string.IsNullOrEmpty(webHeaderCollection["Content-Length"]))
                    {
                        // A header that fails to parse leaves contentLength at 0, because TryParse
                        // sets its out value on failure, so such a file still passes the -1 check.
                        long.TryParse(webHeaderCollection["Content-Length"], out contentLength);
                    }

                    return contentLength;
                }
            }
            catch (Exception e)
            {
                log.Error(String.Format("Unable to read http headers for {0}: {1}; typeof(Exception)={2}", realSource, e.Message, e.GetType()), e);
                return -1;
            }
        }
        #endregion

        public DownloadParam GetDownloadParam()
        {
            return _downloadParam;
        }

        /// <summary>
        /// PolyvVideo tasks pause through their own downloader; all other types cancel the generic
        /// async download.
        /// </summary>
        internal void CancelDownloadAsync()
        {
            if (_downloadParam.FileType == POLYV_VIDEO)
            {
                log.Info("暂停保利威视 Start");
                _polyvDownloader.PauseDownload();
                log.Info("暂停保利威视 End");
                return;
            }

            _fileDownloader.CancelDownloadAsync();
        }
    }
}
