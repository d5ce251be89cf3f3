/*
 * Covers page members that reach the system: the host chosen by a marker file, counting of licence
 * days, window moving, setting the system time, free disk space, opening courseware with its
 * application, and the updater. The system-time test reruns itself in a fresh child process, so
 * its native call is the first one made in that process. Courseware tests expect Win32Exception as
 * the sign that the process start was reached.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using Xunit;

namespace miderel.Tests
{
    public class SystemTests
    {
        [Fact]
        public void TestMarkerFileSwitchesTheHost()
        {
            // When this file exists in the work folder, the page reports the test environment and
            // the dev host.
            string marker = Client.Dir("C6C7DDB6285FF0521C7256EDABEDF5AD.txt");
            using (Client client = new Client())
            {
                Assert.False(client.Page.IsTestEnv());
                Assert.Equal("api.teaching-service.example", client.Page.GetHost());
            }
            // The marker is written before the second Client is built, so that client sees it.
            File.WriteAllText(marker, "");
            try
            {
                using (Client client = new Client())
                {
                    Assert.True(client.Page.IsTestEnv());
                    Assert.Equal("dev.api.teaching-service.example", client.Page.GetHost());
                }
            }
            finally
            {
                // The marker is deleted in finally, so later tests get the normal host again.
                File.Delete(marker);
            }
        }

        [Fact]
        public void AuthLeftDaysCountsWholeDaysEitherWay()
        {
            using (Client client = new Client())
            {
                // Today's date gives "0" and a date three days back gives "3"; a date with slashes
                // instead of yyyy-MM-dd throws FormatException.
                Assert.Equal("0", client.Page.GetAuthLeftDays(DateTime.Now.ToString("yyyy-MM-dd")));
                Assert.Equal("3", client.Page.GetAuthLeftDays(DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd")));
                Assert.Throws<FormatException>(() => client.Page.GetAuthLeftDays("2026/01/01"));
            }
        }

        [Fact]
        public void WindowMoveRunsThroughTheUser32StandIn()
        {
            using (Client client = new Client())
            {
                // The test passes if both calls return without throwing.
                client.Page.EnterMove();
                client.Page.ExitMove();
            }
        }

        [Fact]
        public void SystemTimeIsTheFirstWin32CallOfAFreshProcess()
        {
            // In the outer run the variable is unset, so the test starts xunit.console on just
            // this method in a child process; the child has the variable set and runs the branch
            // further down.
            if (Environment.GetEnvironmentVariable("MIDEREL_FRESH_PROCESS") == null)
            {
                // A stand-in library loaded by an earlier call in this process would hide a missing dllmap: run alone.
                ProcessStartInfo start = new ProcessStartInfo("mono", "xunit.console.exe miderel.Tests.dll -noshadow -method "
                    + typeof(SystemTests).FullName + "." + nameof(SystemTimeIsTheFirstWin32CallOfAFreshProcess))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                start.EnvironmentVariables["MIDEREL_FRESH_PROCESS"] = "1";
                using (Process child = Process.Start(start))
                {
                    string output = child.StandardOutput.ReadToEnd();
                    child.WaitForExit();
                    // The child's output is the assertion message, so a failure shows what went
                    // wrong.
                    Assert.True(child.ExitCode == 0, output);
                    // The child must report exactly one test with no errors or failures.
                    Assert.Contains("Total: 1, Errors: 0, Failed: 0", output);
                }
                return;
            }
            using (Client client = new Client())
            {
                client.Page.UpdateSystemTime(2001, 2, 3, 4, 5, 6);
            }
        }

        [Fact]
        public void DiskFreeSpaceIsReadFromTheDriveOfTheWorkFolder()
        {
            using (Client client = new Client())
            {
                // A request of 1 fits the free space on the work folder's drive, and a request of
                // 100000 does not.
                Assert.True(client.Page.CheckDiskFreeSpace(1));
                Assert.False(client.Page.CheckDiskFreeSpace(100000));
            }
        }

        [Fact]
        public void CoursewareGoesToTheDefaultApplication()
        {
            Directory.CreateDirectory(Client.Dir("html/resc/courseware"));
            File.WriteAllText(Client.Dir("html/resc/courseware/cw9.ppt"), "ppt");
            using (Client client = new Client())
            {
                // No application is associated (Shlwapi stand-in), so the file itself is started; Mono 6.8
                // refuses to shell-execute a document, which shows that this start was reached.
                Assert.Throws<Win32Exception>(() => client.Page.PlayPPT("\\html\\resc\\courseware\\cw9.ppt"));
                // PlayResource with the courseware type finds cw9 and ends in the same start.
                Assert.Throws<Win32Exception>(() => client.Page.PlayResource("cw9", "courseware", ""));
            }
        }

        [Fact]
        public void UpdaterUnpacksSilentlyElseTheWindowCloses()
        {
            MemoryStream zipBytes = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                // The entry path is relative, so it unpacks to updated/version.txt under the work
                // folder.
                zip.AddEntry("updated/version.txt", "2.0");
                zip.Save(zipBytes);
            }
            LocalServer.Instance.File("/update.zip", zipBytes.ToArray());
            // The old file is deleted first, so its reappearance proves that this update unpacked.
            File.Delete(Client.Dir("updated/version.txt"));
            using (Client client = new Client())
            {
                // With the last argument true the update unpacks and the window stays open; with
                // false the window closes.
                client.Page.DownloadAndUpdate(LocalServer.Root + "update.zip", true, true);
                Assert.True(Client.WaitFor(() => File.Exists(Client.Dir("updated/version.txt"))));
                Assert.False(client.Form.IsDisposed);

                client.Page.DownloadAndUpdate(LocalServer.Root + "update.zip", true, false);
                Assert.True(client.Form.IsDisposed);
            }
            // Kills any bos_updater.exe started by the second call.
            Processes.Started("bos_updater.exe");
        }
    }
}
