/*
 * Names the temporary file for a download after the MD5 hash of its absolute URL. The file lives
 * in a BosCache folder under the user's roaming application data, and Remove deletes that file if
 * it exists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FileDownloader;

namespace miderel.Download
{
    /// <summary>
    /// 下载中的文件暂存在 %APPDATA%\BosCache，下载完成后删除
    /// </summary>
    public class MyDownloadCache : IDownloadCache
    {
        private static readonly string cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BosCache");

        public string GetCachePath(Uri uri)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(uri.AbsoluteUri));
                // The 16 hash bytes become 32 lowercase hex characters with no dashes, so each URL
                // always maps to the same file name.
                return Path.Combine(cacheDirectory, BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
            }
        }

        public void Remove(Uri uri)
        {
            string path = GetCachePath(uri);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
