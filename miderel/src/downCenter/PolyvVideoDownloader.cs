/*
 * Downloads an HLS video into a folder named by FileName and reports to a SingleDownloadTask.
 * GetVideoSize must run first: it fetches the playlist, reads each segment's size with a HEAD
 * request, and rewrites the segment lines to local paths. DownloadVideo then fetches the segments
 * on a background thread, skipping any that are already complete, and writes the playlist last.
 * ResetDownloadM3U8 points a saved playlist at another work folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using log4net;

namespace miderel.downCenter
{
    /// <summary>
    /// 保利威视视频下载：按HLS播放列表(.m3u8)下载其分片，保存的播放列表指向本地分片。
    /// 播放列表地址的格式在App.config的PolyvPlaylistUrl中，{0}为视频vid。
    /// </summary>
    public class PolyvVideoDownloader
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PolyvVideoDownloader));

        private const string PLAYLIST_NAME = "video.m3u8";

        private SingleDownloadTask _task;
        private DownloadParam _param;

        // 播放列表的各行，分片行为分片的完整地址
        private List<string> _lines;
        /// <summary>
        /// _segments and _segmentSizes are filled together, so index i in each describes the same
        /// segment and the file i.ts.
        /// </summary>
        private List<Uri> _segments = new List<Uri>();
        private List<long> _segmentSizes = new List<long>();

        /// <summary>
        /// This is volatile because PauseDownload sets it on the caller's thread while DownloadImpl
        /// reads it on its own thread.
        /// </summary>
        private volatile bool _paused;

        public PolyvVideoDownloader(SingleDownloadTask task, DownloadParam param)
        {
            _task = task;
            _param = param;
        }

        /// <summary>
        /// 视频总大小（各分片之和），同时读取播放列表
        /// </summary>
        public long GetVideoSize()
        {
            Uri playlistUri = new Uri(string.Format(ConfigurationManager.AppSettings["PolyvPlaylistUrl"], _param.Vid));
            using (WebClient client = new WebClient())
            {
                _lines = client.DownloadString(playlistUri).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            _segments.Clear();
            _segmentSizes.Clear();
            for (int i = 0; i < _lines.Count; i++)
            {
                if (_lines[i].StartsWith("#"))
                {
                    continue;
                }
                // A relative segment line resolves against the playlist address, while an absolute
                // one stays as it is.
                Uri segment = new Uri(playlistUri, _lines[i].Trim());
                WebRequest request = WebRequest.Create(segment);
                request.Method = "HEAD";
                using (WebResponse response = request.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length. Without every size,
                    // neither the total nor the completeness check can work, so the whole call
                    // fails.
                    if (response.ContentLength < 0)
                    {
                        throw new Exception("无法获取视频分片大小：" + segment);
                    }
                    _segmentSizes.Add(response.ContentLength);
                }
                // _segments.Count still equals this segment's index here. So for a FileName of
                // D:\v\abc, the third segment line becomes D:\v\abc\2.ts.
                _lines[i] = SegmentFile(_param.FileName, _segments.Count);
                _segments.Add(segment);
            }
            return _segmentSizes.Sum();
        }

        public void DownloadVideo()
        {
            _paused = false;
            Thread thread = new Thread(DownloadImpl);
            thread.IsBackground = true;
            thread.Start();
        }

        public void PauseDownload()
        {
            _paused = true;
        }

        private void DownloadImpl()
        {
            try
            {
                Directory.CreateDirectory(_param.FileName);
                long total = _segmentSizes.Sum();
                long received = 0;
                byte[] buffer = new byte[64 * 1024];
                for (int i = 0; i < _segments.Count; i++)
                {
                    string file = SegmentFile(_param.FileName, i);
                    // 已完成的分片不再下载
                    if (File.Exists(file) && new FileInfo(file).Length == _segmentSizes[i])
                    {
                        // Skipped segments still count toward received, so the progress resumes
                        // from where it stopped.
                        received += _segmentSizes[i];
                        continue;
                    }
                    // Each segment is written to a .tmp file first, so only a segment that
                    // finished at the expected size gets the final name.
                    using (WebClient client = new WebClient())
                    using (Stream input = client.OpenRead(_segments[i]))
                    using (FileStream output = File.Create(file + ".tmp"))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (_paused)
                            {
                                // A pause leaves the partial .tmp file in place and sends no
                                // callback. The next run recreates that file from the start.
                                return;
                            }
                            output.Write(buffer, 0, read);
                            received += read;
                            _task.VideoDownloadProgressChanged(_param.Vid, received, total);
                        }
                    }
                    if (new FileInfo(file + ".tmp").Length != _segmentSizes[i])
                    {
                        throw new IOException("视频分片下载不完整：" + _segments[i]);
                    }
                    // File.Move fails if the target exists, so a leftover file of the wrong size
                    // is deleted first. Delete does nothing when the file is missing.
                    File.Delete(file);
                    File.Move(file + ".tmp", file);
                }
                // The playlist is written only after every segment is in place, so a saved
                // playlist means every segment was stored.
                File.WriteAllLines(Path.Combine(_param.FileName, PLAYLIST_NAME), _lines);
            }
            catch (Exception e)
            {
                log.Error("下载保利威视视频失败：" + _param.Vid, e);
                // Errors that happen after a pause are only logged, not reported as failures.
                if (!_paused)
                {
                    _task.VideoDownloadError(_param.Vid, e.Message);
                }
                return;
            }
            _task.VideoDownloadCompleted();
        }

        private static string SegmentFile(string directory, int index)
        {
            return string.Format("{0}\\{1}.ts", directory, index);
        }

        /// <summary>
        /// 将本地播放列表的分片行改为当前工作目录下的分片文件；播放列表或分片缺失时返回"-1"，否则返回"0"
        /// </summary>
        public static string ResetDownloadM3U8(string workDirectory, string meta_id)
        {
            // Each segment line keeps only its file name, prefixed with this folder. For example,
            // a line ending in PolyvVideo\abc\3.ts becomes
            // <workDirectory>\html\resc\PolyvVideo\abc\3.ts.
            string directory = string.Format("{0}\\html\\resc\\PolyvVideo\\{1}", workDirectory, meta_id);
            string playlist = Path.Combine(directory, PLAYLIST_NAME);
            if (!File.Exists(playlist))
            {
                return "-1";
            }
            string[] lines = File.ReadAllLines(playlist);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("#"))
                {
                    continue;
                }
                lines[i] = string.Format("{0}\\{1}", directory, lines[i].Substring(lines[i].LastIndexOfAny(new[] { '\\', '/' }) + 1));
                if (!File.Exists(lines[i]))
                {
                    // The method returns at the first missing segment, before anything is written,
                    // so the saved playlist stays unchanged.
                    return "-1";
                }
            }
            File.WriteAllLines(playlist, lines);
            return "0";
        }
    }
}
