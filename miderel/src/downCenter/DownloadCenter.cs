/*
 * Keeps one SetDownloader per set id in a single process-wide instance. AddSetDownloader refuses
 * an id whose current downloader is not idle; otherwise it builds a new one, stores it under the
 * id and starts it. RemoveSetDownloader takes the entry out and cancels it.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace miderel.downCenter
{
    /// <summary>
    /// 下载中心：按id管理每一组文件的下载器
    /// </summary>
    public class DownloadCenter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DownloadCenter));

        private static readonly DownloadCenter _instance = new DownloadCenter();

        // Only the dictionary is locked here: SetDownloader calls RemoveSetDownloader while it holds
        // its own lock, so no SetDownloader method is called under this one.
        private readonly Dictionary<string, SetDownloader> _setDownloaders = new Dictionary<string, SetDownloader>();

        public static DownloadCenter GetInstance()
        {
            return _instance;
        }

        public bool AddSetDownloader(SetDownloadParam param, MainForm form, string jsDownloader)
        {
            SetDownloader existing;
            lock (_setDownloaders)
            {
                _setDownloaders.TryGetValue(param.SetDownloadId, out existing);
            }
            // An idle downloader under the same id is replaced below without being cancelled.
            if (existing != null && !existing.IsIdle())
            {
                return false;
            }

            SetDownloader setDownloader;
            try
            {
                // Only an IsForceDownload of "true", in any letter case, forces a fresh download.
                // Null or any other value continues the earlier one.
                bool isContinueDownload = !"true".Equals(param.IsForceDownload, StringComparison.OrdinalIgnoreCase);
                setDownloader = new SetDownloader(form, param.DownloadParams, param.SetDownloadId, isContinueDownload, jsDownloader);
            }
            catch (Exception ex)
            {
                // If the constructor fails, the error is logged and false is returned, and the
                // dictionary is left untouched.
                log.Error("初始化SetDownloader失败", ex);
                return false;
            }

            lock (_setDownloaders)
            {
                _setDownloaders[param.SetDownloadId] = setDownloader;
            }
            // StartTask is called after the lock is released, so it never runs while the
            // dictionary is held.
            setDownloader.StartTask();
            return true;
        }

        public void RemoveSetDownloader(string id)
        {
            SetDownloader setDownloader;
            lock (_setDownloaders)
            {
                if (!_setDownloaders.TryGetValue(id, out setDownloader))
                {
                    return;
                }
                _setDownloaders.Remove(id);
            }
            setDownloader.CancelDownload();
        }
    }
}
