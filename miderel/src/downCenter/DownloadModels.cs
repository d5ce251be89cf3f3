/*
 * Plain data types for the download center. They cover per-file parameters with a completeness
 * check, the list of finished tasks, progress figures, a generic code-and-message result, and a
 * callback's three string fields.
 */
using System.Collections.Generic;

namespace miderel.downCenter
{
    /// <summary>
    /// 单个文件的下载参数
    /// </summary>
    public class DownloadParam
    {
        public string TaskId { get; set; }

        public string FileType { get; set; }

        public string FileName { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// PolyvVideoDownloader uses this to fill in the PolyvPlaylistUrl template.
        /// </summary>
        public string Vid { get; set; }

        /// <summary>
        /// 检查参数：保利威视视频不需要Url
        /// </summary>
        public bool CheckDownloadParam()
        {
            // TaskId, FileType and FileName must be non-empty, and Url must be too unless FileType
            // is exactly "PolyvVideo". So "PolyvVideo" with a null Url passes, while "Video" with
            // a null Url fails.
            return !string.IsNullOrEmpty(TaskId) && !string.IsNullOrEmpty(FileType) && !string.IsNullOrEmpty(FileName)
                && (FileType == "PolyvVideo" || !string.IsNullOrEmpty(Url));
        }
    }

    /// <summary>
    /// 断点续传记录：已完成的任务
    /// </summary>
    public class DownloadStorage
    {
        public List<string> DownloadedFiles { get; set; } = new List<string>();
    }

    public class ProgressVal
    {
        public long TotalSize { get; set; }

        public long ReceivedSize { get; set; }

        public long PreReceivedSize { get; set; }

        public double PreTimeSpan { get; set; }
    }

    public class ProgressCallbackVal
    {
        public string DownloadSpeed { get; set; }

        public string FileSize { get; set; }

        public int Progress { get; set; }
    }

    public class Result<T>
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public T ReturnValue { get; set; }
    }

    public class DownCentBrowserCallBackParams
    {
        public string JsSetDownloader { get; set; }

        public string CallbackType { get; set; }

        public string JsonStr { get; set; }
    }
}
