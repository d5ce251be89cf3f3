/*
 * Runs a set of file downloads one at a time for a browser page and reports back through the main
 * form. The constructor builds a queue of SingleDownloadTask objects; when continuing, it skips
 * task ids already listed in a per-set JSON record under html\resc. StartTask starts the first
 * task. Each task then calls DownloadProgressChanged, DownloadComplete or DownloadError on this
 * object. DownloadComplete records the finished id, then either starts the next queued task or
 * unregisters the set from DownloadCenter and sends a "success"/"complete" callback. Queue and
 * current-task changes are guarded by a static lock object that every SetDownloader instance
 * shares.
 */
using FileDownloader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace miderel.downCenter
{
    public class SetDownloader
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(SetDownloader));
        private MainForm _mainForm;
        /// <summary>
        /// Static, so this one lock serializes queue and current-task access across all
        /// SetDownloader instances, not just within this one.
        /// </summary>
        private static object _taskLock = new object();

        /// <summary>
        /// Task now downloading. It is null before StartTask, after the queue runs out, after a
        /// cancel and after an error; IsIdle and GetCurrentDownloadParam read it.
        /// </summary>
        private SingleDownloadTask _currentTask;

        /// <summary>
        /// Tasks waiting to start, in the order of the constructor's downloadParams list; the next
        /// one is started only from StartTask or DownloadComplete.
        /// </summary>
        Queue<SingleDownloadTask> _taskQueue = new Queue<SingleDownloadTask>();
        /// <summary>
        /// Handed back unchanged as JsSetDownloader in every browser callback, so the page can
        /// route each result to the right handler.
        /// </summary>
        private string _jsDownloader;
        /// <summary>
        /// Id of this set. It also names the resume record file under _storagePath and is the key
        /// passed to DownloadCenter.RemoveSetDownloader.
        /// </summary>
        private string _downloaderId = "";

        // 下载任务: 包括队列中，已经失败的和下载中的
        private Dictionary<string, SingleDownloadTask> _allDownloadTasks = new Dictionary<string, SingleDownloadTask>();

        /// <summary>
        /// Becomes &lt;workDirectory&gt;\html\resc\ with a trailing backslash, so file names and
        /// subfolders are appended directly to it.
        /// </summary>
        private string _storagePath = "";

        /// <summary>
        /// Set-wide progress state. TotalSize sums the sizes of queued tasks, ReceivedSize sums the
        /// sizes of finished tasks, and PreReceivedSize/PreTimeSpan hold the previous report's byte
        /// count and timestamp for speed.
        /// </summary>
        ProgressVal _progressVal = new ProgressVal();

        /// <summary>
        /// A task whose construction throws (bad parameters, a rejected path, no size from the
        /// server) is logged and left out, so the rest of the set still downloads. A repeated
        /// TaskId keeps only its first task. Example: params A, B, C with A already in the resume
        /// record give the queue B, C and TotalSize = size(B) + size(C).
        /// </summary>
        public SetDownloader(MainForm mainForm, List<DownloadParam> downloadParams, string downloadId, bool isContinueDownload, string jsDownloader)
        {
            _mainForm = mainForm;
            _downloaderId = downloadId;
            _jsDownloader = jsDownloader;

            _storagePath = string.Format("{0}\\html\\resc\\", MainForm.workDirectory);
            DownloadStorage storage = null;

            if (isContinueDownload)
            {
                string pathStorage = string.Format("{0}{1}", _storagePath, downloadId);

                if (File.Exists(pathStorage))
                {
                    storage = JsonConvert.DeserializeObject<DownloadStorage>(File.ReadAllText(pathStorage));
                }
            }

            _progressVal.TotalSize = 0;

            foreach (DownloadParam downloadParam in downloadParams)
            {
                log.Info("SetDownloader::SetDownloader() 初始化下载队列");

                SingleDownloadTask task = null;
                // A record with an empty DownloadedFiles list falls through to the else branch,
                // which queues every param just like a fresh download.
                if (storage != null && storage.DownloadedFiles.Count > 0)
                {
                    // 用来防止断点续传时已完成的任务被重复下载
                    if (!storage.DownloadedFiles.Contains(downloadParam.TaskId))
                    {
                        try
                        {
                            // 实例化一个任务
                            task = new SingleDownloadTask(MainForm.workDirectory, this, downloadParam);
                        }
                        catch (Exception ex)
                        {
                            task = null;
                            log.Error("初始化SingleDownloadTask报错，不加入队列", ex);
                        }

                        // The ContainsKey check drops later params that reuse a TaskId, so each id
                        // is queued and counted in TotalSize at most once.
                        if (task != null && !_allDownloadTasks.ContainsKey(downloadParam.TaskId))
                        {
                            // 任务压入队列
                            _taskQueue.Enqueue(task);
                            _allDownloadTasks.Add(downloadParam.TaskId, task);
                            _progressVal.TotalSize += task.TotalSize;
                        }
                    }
                }
                else
                {
                    try
                    {
                        task = new SingleDownloadTask(MainForm.workDirectory, this, downloadParam);
                    }
                    catch (Exception ex)
                    {
                        task = null;
                        log.Error("初始化SingleDownloadTask报错，不加入队列", ex);
                    }

                    if (task != null && !_allDownloadTasks.ContainsKey(downloadParam.TaskId))
                    {
                        _taskQueue.Enqueue(task);
                        _allDownloadTasks.Add(downloadParam.TaskId, task);
                        _progressVal.TotalSize += task.TotalSize;
                    }
                }
            }

            log.Info("SetDownloader::SetDownloader() 初始化下载队列成功");
        }

        /// <summary>
        /// Under the lock, starts the first queued task. If nothing was queued (for example, every
        /// file was already in the resume record), it sends the completion callback at once
        /// instead.
        /// </summary>
        public void StartTask()
        {
            lock (_taskLock)
            {
                if (_taskQueue.Count() > 0)
                {
                    log.Info("SetDownloader::StartTask() 开始下载，队列大小大于0");

                    _currentTask = _taskQueue.Dequeue();
                    // Later tasks are started from DownloadComplete, not from here.
                    _currentTask.Start();
                }
                else
                {
                    _currentTask = null;

                    // 返回结果
                    DownCentBrowserCallBackParams paramsComplete = new DownCentBrowserCallBackParams();
                    // Code "0", the set id as Message and "complete" as ReturnValue make up the
                    // success payload; DownloadComplete sends the same shape.
                    paramsComplete.CallbackType = "success";

                    Result<String> resultComplete = new Result<string>();
                    resultComplete.Code = "0";
                    resultComplete.Message = _downloaderId;
                    resultComplete.ReturnValue = "complete";

                    paramsComplete.JsonStr = JsonConvert.SerializeObject(resultComplete);
                    paramsComplete.JsSetDownloader = _jsDownloader;

                    _mainForm.BrowserCallbackDownloadCenter(paramsComplete);
                }
            }
        }

        /// <summary>
        /// Empties the queue before cancelling, so nothing else can be dequeued. It then asks the
        /// running task to cancel and forgets it. No callback is sent from here.
        /// </summary>
        public void CancelDownload()
        {
            lock (_taskLock)
            {
                log.Info("开始清除任务队列");
                _taskQueue.Clear();
                log.Info("结束清除任务队列");

                if (_currentTask != null)
                {
                    log.Info("开始取消任务");
                    _currentTask.CancelDownloadAsync();
                    log.Info("结束取消任务");
                    _currentTask = null;
                }
            }
        }

        /// <summary>
        /// True when no task is current.
        /// </summary>
        public bool IsIdle()
        {
            lock (_taskLock)
            {
                return _currentTask == null;
            }
        }

        /// <summary>
        /// Any single task's failure ends the whole set. It cancels the current task, drops the
        /// queue, unregisters the set and sends a "fail" callback carrying the given code and
        /// message, with the set id as ReturnValue. The task argument is not consulted. Exceptions
        /// are logged and swallowed, so the calling event handler does not throw.
        /// </summary>
        public void DownloadError(SingleDownloadTask task, string code, string message)
        {
            try
            {
                lock (_taskLock)
                {
                    if (_currentTask != null)
                    {
                        _currentTask.CancelDownloadAsync();
                        _currentTask = null;
                    }
                    _taskQueue.Clear();

                    // 移除setDownloader
                    DownloadCenter.GetInstance().RemoveSetDownloader(_downloaderId);

                    DownCentBrowserCallBackParams paramsError = new DownCentBrowserCallBackParams();

                    Result<String> resultError = new Result<string>();
                    resultError.Code = code;
                    resultError.Message = message;
                    resultError.ReturnValue = _downloaderId;

                    paramsError.JsonStr = JsonConvert.SerializeObject(resultError);
                    paramsError.JsSetDownloader = _jsDownloader;
                    paramsError.CallbackType = "fail";

                    _mainForm.BrowserCallbackDownloadCenter(paramsError);
                }
            }
            catch (Exception ex)
            {
                log.Error("错误回调异常：code -> " + code + "message ->" + message, ex);
            }

        }

        /// <summary>
        /// The thumbnail fetch runs first, outside the lock. Then, under the lock, the finished
        /// TaskId is appended to the resume record (read fresh from disk, or new when absent), so a
        /// later continued download skips it.
        /// </summary>
        public void DownloadComplete(SingleDownloadTask task)
        {
            DownloadThumb(task.GetDownloadParam().TaskId, task.GetDownloadParam().FileType);

            lock (_taskLock)
            {
                // 记录已完成的任务，供断点续传时跳过
                string pathStorage = string.Format("{0}{1}", _storagePath, _downloaderId);
                DownloadStorage storage = File.Exists(pathStorage) ? JsonConvert.DeserializeObject<DownloadStorage>(File.ReadAllText(pathStorage)) : new DownloadStorage();
                storage.DownloadedFiles.Add(task.GetDownloadParam().TaskId);
                File.WriteAllText(pathStorage, JsonConvert.SerializeObject(storage));

                // ReceivedSize grows by the finished task's full size and the speed baseline
                // resets, because the next task's receivedBytes count from zero again. Example:
                // with sizes 40 MB and 60 MB, ReceivedSize becomes 40 MB, and 30 MB into the
                // second task gives (40+30)*100/100 = 70%.
                if (_taskQueue.Count() > 0)
                {
                    _progressVal.ReceivedSize += _currentTask.TotalSize;
                    _progressVal.PreReceivedSize = 0;
                    _progressVal.PreTimeSpan = 0;

                    _currentTask = _taskQueue.Dequeue();
                    _currentTask.Start();
                }
                else
                {
                    // Last task finished: clear the current task, unregister the set and send the
                    // success callback.
                    _currentTask = null;

                    // 移除setDownloader
                    DownloadCenter.GetInstance().RemoveSetDownloader(_downloaderId);

                    DownCentBrowserCallBackParams paramsComplete = new DownCentBrowserCallBackParams();
                    paramsComplete.CallbackType = "success";

                    Result<String> resultComplete = new Result<string>();
                    resultComplete.Code = "0";
                    resultComplete.Message = _downloaderId;
                    resultComplete.ReturnValue = "complete";

                    paramsComplete.JsonStr = JsonConvert.SerializeObject(resultComplete);
                    paramsComplete.JsSetDownloader = _jsDownloader;
                    
                    _mainForm.BrowserCallbackDownloadCenter(paramsComplete);
                }
            }

        }

        /// <summary>
        /// Builds a "progress" callback with speed in KB/s, total set size in MB and overall
        /// percent. Reports from any task other than the current one are ignored. Exceptions are
        /// only logged.
        /// </summary>
        public void DownloadProgressChanged(SingleDownloadTask task, long receivedBytes, long totalBytes)
        {
            if (_currentTask != null && _currentTask.GetDownloadParam().TaskId != task.GetDownloadParam().TaskId)
            {
                return;
            }
            
            try
            {
                DownCentBrowserCallBackParams paramsProgress = new DownCentBrowserCallBackParams();
                paramsProgress.CallbackType = "progress";

                Result<ProgressCallbackVal> resultProgress = new Result<ProgressCallbackVal>();
                resultProgress.Code = "0";
                resultProgress.Message = "成功";

                ProgressCallbackVal val = new ProgressCallbackVal();

                // The first report after a start or a task switch has no baseline, so it only
                // records the time and reports speed "0".
                if (_progressVal.PreTimeSpan == 0)
                {
                    _progressVal.PreTimeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;
                    val.DownloadSpeed = "0";
                }
                else
                {
                    double interval = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds - _progressVal.PreTimeSpan;
                    long receivedIndeed = receivedBytes - _progressVal.PreReceivedSize;
                    // Bytes since the last report over elapsed milliseconds, scaled to KB per
                    // second. Example: 512000 bytes in 500 ms gives 512000*1000/(1024*500) = 1000.
                    val.DownloadSpeed = (Math.Round((double)(receivedIndeed * 1000) / (1024 * interval), 2)).ToString();
                    _progressVal.PreTimeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;
                }

                // TotalSize is in bytes. Dividing by 1024*1024 gives MB rounded to two places,
                // e.g. 104857600 gives "100".
                val.FileSize = (Math.Round((double)_progressVal.TotalSize / (1024 * 1024), 2)).ToString();
                // Integer arithmetic truncates, so 70.9% is reported as 70.
                val.Progress = (int)((_progressVal.ReceivedSize + receivedBytes) * 100 / _progressVal.TotalSize);

                resultProgress.ReturnValue = val;

                paramsProgress.JsonStr = JsonConvert.SerializeObject(resultProgress);
                paramsProgress.JsSetDownloader = _jsDownloader;

                _mainForm.BrowserCallbackDownloadCenter(paramsProgress);
                // Saved after sending, so the next report measures only bytes received since this
                // one.
                _progressVal.PreReceivedSize = receivedBytes;
            }
            catch (Exception e)
            {
                log.Error("回调处理中出现异常", e);
            }

        }
        /// <summary>
        /// Returns the current task's DownloadParam as JSON, or null when no task is current.
        /// </summary>
        public string GetCurrentDownloadParam()
        {
            lock (_taskLock)
            {
                if (_currentTask != null)
                {
                    return JsonConvert.SerializeObject(_currentTask.GetDownloadParam());
                }
                return null;
            }
        }

        public string GetDownloaderId()
        {
            return _downloaderId;
        }

        /// <summary>
        /// Reads &lt;resc&gt;\&lt;metaType&gt;\&lt;metaId&gt;.bsr as JSON and downloads the URL in
        /// meta_info.thumb to &lt;resc&gt;\&lt;metaType&gt;\&lt;metaId&gt;\thumb. It returns
        /// quietly when the .bsr file is missing or either path resolves outside the resc folder.
        /// Any failure is logged and does not change the task's outcome.
        /// </summary>
        private void DownloadThumb(string metaId, string metaType)
        {
            try
            {
                string pathBsr = string.Format("{0}{1}\\{2}.bsr", _storagePath, metaType, metaId);

                if (!File.Exists(pathBsr))
                {
                    return;
                }

                string pathThumb = string.Format("{0}{1}\\{2}\\thumb", _storagePath, metaType, metaId);
                // Normalizes the base to a full path ending in exactly one separator, so the
                // prefix test rejects a sibling folder such as "resc2".
                string fullStorage = Path.GetFullPath(_storagePath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(pathBsr).StartsWith(fullStorage, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFullPath(pathThumb).StartsWith(fullStorage, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                JObject json = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(pathBsr));

                string downloadUrl = (string)json["meta_info"]["thumb"];

                using (WebClient myWebClient = new WebClient())
                {
                    myWebClient.DownloadFile(downloadUrl, pathThumb);
                }
            }
            catch (Exception e)
            {
                log.Error("下载缩略图失败！", e);
            }
        }


    }

    /// <summary>
    /// Request shape for a set download: the files to fetch, the set id and a force flag held as a
    /// string.
    /// </summary>
    public class SetDownloadParam
    {
        public List<DownloadParam> DownloadParams { get; set; }

        public string SetDownloadId { get; set; }

        public string IsForceDownload { get; set; }
    }
}
