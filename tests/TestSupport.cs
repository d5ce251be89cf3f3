/*
 * Shared test support. Client builds the main window the way the program does and exposes its
 * browser and its CefCustomObject. LocalServer is one HttpListener on a fixed port that sends each
 * request to the handler a test registered for its path. Processes finds and kills processes
 * through /proc and closes message boxes. Routes, windows and the work folder are shared by all
 * tests, so parallel runs are disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace miderel.Tests
{
    /// <summary>The main window created as Program creates it, and the page's view of it.</summary>
    public sealed class Client : IDisposable
    {
        public readonly MainForm Form;
        public readonly ChromiumWebBrowser Browser;
        public readonly CefCustomObject Page;

        public Client()
        {
            // Setting the current directory first makes relative paths used by the form resolve
            // inside the work folder.
            Environment.CurrentDirectory = MainForm.workDirectory;
            Form = new MainForm("", 0);
            Form.Show();
            // The main form must hold exactly one browser.
            Browser = Form.Controls.OfType<ChromiumWebBrowser>().Single();
            Page = (CefCustomObject)Browser.JsObjects["cefCustomObject"];
        }

        /// <summary>The text of the one string literal that a script hands to a page function.</summary>
        public static string Argument(string script)
        {
            // Takes the text after the first '(' and strips trailing ')' characters, then parses
            // it as JSON. Newtonsoft accepts single quotes, so "window.f('{\"a\":1}')" gives
            // {"a":1}.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(script.Substring(script.IndexOf('(') + 1).TrimEnd(')'));
        }

        public static string Dir(string relative)
        {
            return Path.Combine(MainForm.workDirectory, relative);
        }

        public string[] Scripts()
        {
            // Copies the list under its own lock, so the caller can enumerate the copy while more
            // scripts are added.
            lock (Browser.Scripts)
            {
                return Browser.Scripts.ToArray();
            }
        }

        /// <summary>Pumps the window's messages until the condition holds.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            // The condition is checked before the deadline, so one that is already true returns at
            // once without pumping.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                // DoEvents runs pending window messages, so work posted to the form can finish
                // while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // The form may already be disposed, for example after ExitClass or the updater closed
            // it.
            if (!Form.IsDisposed)
            {
                Form.Close();
            }
        }
    }

    /// <summary>An HTTP server on this machine, at the address the tests' App.config names.</summary>
    public sealed class LocalServer
    {
        public const string Root = "http://localhost:18765/";
        /// <summary>
        /// Only one instance exists, since only one listener can hold the prefix on this port.
        /// </summary>
        public static readonly LocalServer Instance = new LocalServer();
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Action<HttpListenerContext>> routes = new Dictionary<string, Action<HttpListenerContext>>();

        private LocalServer()
        {
            listener.Prefixes.Add(Root);
            listener.Start();
            // The accept loop runs on a background thread so it cannot keep the process alive, and
            // each request is handled on the thread pool.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Route(string path, Action<HttpListenerContext> handler)
        {
            lock (routes)
            {
                // Registering a path again replaces its handler.
                routes[path] = handler;
            }
        }

        /// <summary>Serves the bytes at the path, answering HEAD with their length.</summary>
        public void File(string path, byte[] data)
        {
            Route(path, context =>
            {
                context.Response.ContentLength64 = data.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            Action<HttpListenerContext> handler;
            lock (routes)
            {
                // Routes match on the absolute path only; any query string is ignored.
                routes.TryGetValue(context.Request.Url.AbsolutePath, out handler);
            }
            try
            {
                if (handler == null)
                {
                    // Paths without a route get 404.
                    context.Response.StatusCode = 404;
                }
                else
                {
                    handler(context);
                }
                // Closing ends the response; any exception from the handler or from Close, such as
                // after Abort, is swallowed.
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}

namespace miderel.Tests
{
    public static class Processes
    {
        /// <summary>Waits for processes whose command line holds every given word, and ends them.</summary>
        public static bool Started(params string[] words)
        {
            int[] found = new int[0];
            // Polls for up to 5 seconds; the lambda stores the last match so that those processes
            // are killed.
            Client.WaitFor(() => (found = Matching(words)).Length > 0, 5);
            foreach (int pid in found)
            {
                // A process that has already exited makes Kill throw, which is ignored.
                try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
            return found.Length > 0;
        }

        private static int[] Matching(string[] words)
        {
            // Each all-digit folder in /proc is a process id; its cmdline separates arguments with
            // NUL, which is replaced by spaces before the substring checks.
            return Directory.GetDirectories("/proc")
                .Select(d => Path.GetFileName(d))
                .Where(n => n.All(char.IsDigit))
                .Where(n =>
                {
                    try { string cmd = System.IO.File.ReadAllText($"/proc/{n}/cmdline").Replace('\0', ' '); return words.All(cmd.Contains); }
                    catch (Exception) { return false; }
                })
                .Select(int.Parse).ToArray();
        }

        /// <summary>Runs the action while closing each message box it shows; returns how many it closed.</summary>
        public static int ClosingMessageBoxes(Action action)
        {
            int closed = 0;
            // A WinForms timer ticks on the UI thread only while messages are pumped, so it can
            // close boxes only while the action pumps them, as a modal box does.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                // Message boxes are found by type name, and the set is copied first because
                // closing a form changes Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToArray())
                {
                    form.Close();
                    closed++;
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            return closed;
        }
    }
}
