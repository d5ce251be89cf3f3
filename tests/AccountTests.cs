/*
 * Checks three account features of the page object: password encryption that round-trips, a file
 * upload sent as a multipart form to a local HTTP route, and reading of the default login file.
 * Each test builds a Client, which opens the main window and exposes its CefCustomObject as Page.
 * In the upload test, the route handler runs on a server thread and shares the received body and
 * the status code with the test, which changes the status between calls.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace miderel.Tests
{
    public class AccountTests
    {
        [Fact]
        public void PasswordComesBackAndTwoTextsGiveTwoCiphers()
        {
            using (Client client = new Client())
            {
                string cipher = client.Page.EncryptPwd("密码 pass123");
                Assert.Equal("密码 pass123", client.Page.DecryptPwd(cipher));
                // A plaintext that differs by one character must give a different cipher.
                Assert.NotEqual(cipher, client.Page.EncryptPwd("密码 pass124"));
                // Decoding the Base64 cipher as UTF-8 must not give back the plain text, so
                // encryption is more than Base64.
                Assert.NotEqual("密码 pass123", Encoding.UTF8.GetString(Convert.FromBase64String(cipher)));
            }
        }

        [Fact]
        public void UploadPostsTokenKeyAndFileAndTellsTheAnswer()
        {
            string received = null;
            // The route closure captures this value, so setting it to 401 further down makes the
            // next upload see a failed answer.
            int status = 200;
            LocalServer.Instance.Route("/upload", context =>
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    received = reader.ReadToEnd();
                }
                context.Response.StatusCode = status;
            });
            Directory.CreateDirectory(Client.Dir("html"));
            File.WriteAllText(Client.Dir("html/up.txt"), "上传内容");
            using (Client client = new Client())
            {
                // The file path is relative to the work folder and starts with a backslash; the
                // form carries the token, the key and then the file body.
                Assert.True(client.Page.UploadFileToQiniu("tok123", "key/456", "\\html\\up.txt"));
                Assert.Contains("name=\"token\"\r\n\r\ntok123\r\n", received);
                Assert.Contains("name=\"key\"\r\n\r\nkey/456\r\n", received);
                Assert.Contains("\r\n\r\n上传内容\r\n", received);

                status = 401;
                Assert.False(client.Page.UploadFileToQiniu("tok123", "key/456", "\\html\\up.txt"));
                // A path that climbs out of the work folder with ".." is refused with
                // UnauthorizedAccessException.
                Assert.Throws<UnauthorizedAccessException>(() => client.Page.UploadFileToQiniu("t", "k", "\\..\\..\\up.txt"));
            }
        }

        [Fact]
        public void DefaultAccountIsReadTrimmedAndEmptyIsNull()
        {
            using (Client client = new Client())
            {
                // Leading and trailing spaces and the CRLF are trimmed, a whitespace-only file
                // reads as null, and so does a missing file.
                File.WriteAllText(Client.Dir("default-login.user"), "  13800000000 \r\n", Encoding.UTF8);
                Assert.Equal("13800000000", client.Page.GetDefaultAccountInfo());
                File.WriteAllText(Client.Dir("default-login.user"), " \n");
                Assert.Null(client.Page.GetDefaultAccountInfo());
                File.Delete(Client.Dir("default-login.user"));
                Assert.Null(client.Page.GetDefaultAccountInfo());
            }
        }
    }
}
