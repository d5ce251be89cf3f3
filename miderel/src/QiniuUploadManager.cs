/*
 * Uploads one local file to the URL in the QiniuUploadUrl app setting as a multipart/form-data
 * POST with token, key and file fields. The result is a bool, and any exception along the way is
 * logged and returned as false.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using CefSharp.WinForms;
using log4net;

namespace miderel
{
    /// <summary>
    /// 七牛表单上传：multipart/form-data POST（token、key、file）到App.config中QiniuUploadUrl的地址
    /// </summary>
    public class QiniuUploadManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(QiniuUploadManager));

        public QiniuUploadManager(ChromiumWebBrowser browser, MainForm mainForm)
        {
        }

        public bool UploadFile(string token, string saveKey, string localFile)
        {
            // A new GUID per call gives a boundary made of four dashes and 32 hex digits.
            string boundary = "----" + Guid.NewGuid().ToString("N");
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["QiniuUploadUrl"]);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                using (Stream body = request.GetRequestStream())
                {
                    // Each part opens with --boundary, then its headers and a blank line. Text
                    // fields end with CRLF before the next boundary begins.
                    WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"token\"\r\n\r\n{1}\r\n", boundary, token));
                    WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"key\"\r\n\r\n{1}\r\n", boundary, saveKey));
                    WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, Path.GetFileName(localFile)));
                    using (FileStream file = File.OpenRead(localFile))
                    {
                        file.CopyTo(body);
                    }
                    // The CRLF ends the file bytes, and the trailing -- marks the closing
                    // boundary. The body stream is closed before GetResponse sends the request.
                    WriteText(body, string.Format("\r\n--{0}--\r\n", boundary));
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 counts as success, so any other 2xx code returns false. Error
                    // statuses make GetResponse throw into the catch below.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                log.Error("上传文件到七牛失败：" + localFile, e);
                return false;
            }
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
