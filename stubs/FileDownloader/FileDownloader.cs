// Stand-in for the FileDownloader library, which is not served here: a small working replacement
// with only the members this project calls. It downloads a URL over HTTP on a background thread
// into the file that the cache names, and moves it to its place once it is complete.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace FileDownloader
{
    public enum CompletedState { Succeeded, Failed, Canceled }

    public class DownloadFileCompletedArgs : EventArgs
    {
        public CompletedState State { get; set; }
    }

    public class DownloadFileProgressChangedArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
    }

    /// <summary>Where a file stays while it is being downloaded.</summary>
    public interface IDownloadCache
    {
        /// <summary>The path of the file that holds the download of the URL until it is complete.</summary>
        string GetCachePath(Uri uri);

        /// <summary>Forgets the download of the URL and deletes what is left of it.</summary>
        void Remove(Uri uri);
    }

    public interface IFileDownloader
    {
        event EventHandler<DownloadFileCompletedArgs> DownloadFileCompleted;
        event EventHandler<DownloadFileProgressChangedArgs> DownloadProgressChanged;
        void DownloadFileAsync(Uri uri, string fileName);
        void CancelDownloadAsync();
    }

    public class FileDownloader : IFileDownloader
    {
        private readonly IDownloadCache cache;
        private volatile bool canceled;

        public FileDownloader(IDownloadCache cache)
        {
            this.cache = cache;
        }

        public event EventHandler<DownloadFileCompletedArgs> DownloadFileCompleted;
        public event EventHandler<DownloadFileProgressChangedArgs> DownloadProgressChanged;

        public void DownloadFileAsync(Uri uri, string fileName)
        {
            canceled = false;
            Thread thread = new Thread(() => Download(uri, fileName));
            thread.IsBackground = true;
            thread.Start();
        }

        public void CancelDownloadAsync()
        {
            canceled = true;
        }

        private void Download(Uri uri, string fileName)
        {
            DownloadFileCompletedArgs result = new DownloadFileCompletedArgs { State = CompletedState.Succeeded };
            string cachePath = cache.GetCachePath(uri);
            try
            {
                WebRequest request = WebRequest.Create(uri);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                {
                    long total = response.ContentLength;
                    long received = 0;
                    using (FileStream output = File.Create(cachePath))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        int read;
                        while (!canceled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            received += read;
                            DownloadProgressChanged?.Invoke(this, new DownloadFileProgressChangedArgs { BytesReceived = received, TotalBytesToReceive = total });
                        }
                    }
                    if (canceled)
                    {
                        result.State = CompletedState.Canceled;
                    }
                    else if (total >= 0 && received != total)
                    {
                        throw new IOException("The download broke off after " + received + " of " + total + " bytes.");
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                        File.Copy(cachePath, fileName, true);
                    }
                }
            }
            catch (Exception)
            {
                result.State = canceled ? CompletedState.Canceled : CompletedState.Failed;
            }
            cache.Remove(uri);
            DownloadFileCompleted?.Invoke(this, result);
        }
    }
}
