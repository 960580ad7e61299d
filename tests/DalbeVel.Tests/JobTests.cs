/*
 * Tests that open the real form and check its visible behaviour end to end: the version label read
 * from installer-local.json, starting, stopping and restarting the magazine server through a node
 * runtime copied into the program folder, and the update banner and installer download driven by a
 * loopback Site. Each test lays the files it needs into the shared output folder and removes them
 * in finally, so a failing assertion still leaves the folder ready for the next test.
 * ShowWithUpdate sets updates up by serving a remote description and pointing the local file at it
 * before the form is shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static DalbeVel.Tests.FormDriver;

namespace DalbeVel.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Expected statusLabel texts, compared after FormDriver.Text strips the left-to-right
        /// marks.
        /// </summary>
        private const string Online = "المجلة تعمل";
        private const string StoppedByUser = "المجلة متوقفة (بطلبك)";

        [Fact]
        public void WindowShowsTheInstalledVersion()
        {
            SoltaRioForm form = Show();
            // Without installer-local.json the label shows a dash where the version would be.
            try { Assert.Equal("الإصدار —", Text(form, "versionLabel")); }
            finally { form.Close(); }

            Lay("installer-local.json", "{ \"currentVersion\": \"1.0.0\", \"currentBuild\": 1 }");
            form = Show();
            try { Assert.Equal("الإصدار 1.0.0", Text(form, "versionLabel")); }
            finally { form.Close(); Remove("installer-local.json"); }
        }

        [Fact]
        public void StartsFindsStopsAndRestartsTheMagazine()
        {
            // Takes the first PATH folder that holds a file named exactly node; First throws if
            // there is none, so node must be installed.
            string node = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, "node")).First(File.Exists);
            // The form is expected to run node from runtime-tools/node under its own folder, with
            // zenvivo.js beside it, so both are copied there.
            string nodeExe = Path.Combine(AppDir, "runtime-tools", "node", "node.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(nodeExe));
            File.Copy(node, nodeExe, true);
            File.Copy(Path.Combine(RepoDir(), "stubs", "zenvivo.js"), Path.Combine(AppDir, "zenvivo.js"), true);
            SoltaRioForm form = Show();
            try
            {
                WaitUntil(() => Text(form, "statusLabel") == Online, 30);
                // The expected URL has no port, which means port 80, and that is the port checked
                // below.
                Assert.Equal("http://127.0.0.1/", Get<string>(form, "serverUrl"));
                Assert.Equal("عنوان المجلة: http://127.0.0.1", Text(form, "urlLabel"));
                Assert.True(Get<Button>(form, "btnMagazine").Enabled && Get<Button>(form, "btnAdmin").Enabled);

                Get<Button>(form, "btnStop").PerformClick();
                WaitUntil(() => Text(form, "statusLabel") == StoppedByUser, 30);
                // After the stop status the port must close within 5 s and then stay closed
                // through 6 more seconds of pumping, which shows that the form does not restart
                // the server by itself while the user has stopped it.
                WaitUntil(() => !PortOpen(80), 5);
                Pump(6);
                Assert.False(PortOpen(80));
                Assert.Equal(StoppedByUser, Text(form, "statusLabel"));

                Get<Button>(form, "btnRestart").PerformClick();
                WaitUntil(() => Text(form, "statusLabel") == Online, 30);
                Assert.True(PortOpen(80));
            }
            finally
            {
                form.Close();
                // Kills only the node processes started from the copied nodeExe; MainModule can
                // throw for a process that has exited or cannot be read, hence the empty catch.
                foreach (Process p in Process.GetProcessesByName("node"))
                {
                    try { if (p.MainModule.FileName == nodeExe) p.Kill(); }
                    catch { } // it ended meanwhile
                }
                Remove("runtime-tools", "zenvivo.js");
            }
        }

        [Fact]
        public void BannerOffersANewerInstaller()
        {
            using (Site site = new Site())
            {
                SoltaRioForm form = ShowWithUpdate(site);
                try
                {
                    // The banner is expected once the form's background check sees remote 1.1.0
                    // above local 1.0.0.
                    WaitUntil(() => Get<Panel>(form, "updateBox").Visible, 20);
                    Assert.Equal("يتوفر اصدار جديد من برنامج المجلة 1.1.0", Text(form, "updateTitle"));
                }
                finally { form.Close(); Remove("installer-local.json"); }
            }
        }

        [Fact]
        public void NoUpdateForTheSameShownVersionAnOlderOneOrNoInstallerUrl()
        {
            using (Site site = new Site())
            {
                // The local v1.2 normalizes to 1.2.0, so each case below compares a remote version
                // against 1.2.0.
                Lay("installer-local.json", "{\"currentVersion\": \"v1.2\", \"installerApi\": \"" + site.Root + "i.json\"}");
                SoltaRioForm form = Show();
                try
                {
                    // Each case replaces the remote description and calls CheckInstallerUpdate
                    // directly; a non-null result means an update is offered.
                    Func<string, object> check = remote =>
                    {
                        site.Put("/i.json", remote);
                        return Call(form, "CheckInstallerUpdate");
                    };
                    string url = ", \"installerUrl\": \"" + site.Root + "setup.exe\"}";
                    // 1.10.0 beats 1.2.0 numerically; 1.2.0 with build 9 is not offered because
                    // the shown versions are equal; 1.1.9 is older; and with no installerUrl
                    // nothing is offered, even for a newer version.
                    Assert.NotNull(check("{\"currentVersion\": \"1.10.0\"" + url));
                    Assert.Null(check("{\"currentVersion\": \"1.2.0\", \"currentBuild\": 9" + url));
                    Assert.Null(check("{\"currentVersion\": \"1.1.9\"" + url));
                    Assert.Null(check("{\"currentVersion\": \"1.10.0\"}"));
                }
                finally { form.Close(); Remove("installer-local.json"); }
            }
        }

        [Fact]
        public void DownloadRefusesAnIncompleteInstallerAndReportsAFailedOne()
        {
            // The path where the test expects the download to be saved, named after remote build
            // 2, and deleted in finally.
            string dest = Path.Combine(Path.GetTempPath(), "DalbeVel-Installer-b2.exe");
            using (Site site = new Site())
            {
                // 1,048,575 bytes, one byte short of 1 MiB, which the test expects the form to
                // reject as incomplete after downloading it.
                site.Put("/setup.exe", new byte[1048575]);
                SoltaRioForm form = ShowWithUpdate(site);
                try
                {
                    Button download = Get<Button>(form, "btnDownloadUpdate");
                    WaitUntil(() => Get<Panel>(form, "updateBox").Visible, 20);

                    download.PerformClick();
                    // The button is disabled while a download runs, so its re-enabling marks the
                    // end of each attempt.
                    WaitUntil(() => download.Enabled, 20);
                    Assert.Equal("تعذر فتح المثبّت: ملف المثبّت غير مكتمل", Text(form, "updateStatus"));
                    Assert.Equal("إعادة المحاولة", download.Text);

                    // A null body makes the site answer 404, which the test expects to show as a
                    // download failure.
                    site.Put("/setup.exe", (byte[])null);
                    download.PerformClick();
                    WaitUntil(() => download.Enabled, 20);
                    Assert.StartsWith("فشل التنزيل: ", Text(form, "updateStatus"));
                }
                finally { form.Close(); Remove("installer-local.json"); File.Delete(dest); }
            }
        }

        // The site offers 1.1.0 (build 2) at setup.exe; installer-local.json (1.0.0) points the form at it.
        private static SoltaRioForm ShowWithUpdate(Site site)
        {
            // Remote 1.1.0 with build 2 against local 1.0.0 with build 1, so the form sees a newer
            // installer.
            site.Put("/installer.json",
                "{\"currentVersion\": \"1.1.0\", \"currentBuild\": 2, \"installerUrl\": \"" + site.Root + "setup.exe\"}");
            Lay("installer-local.json",
                "{\"currentVersion\": \"1.0.0\", \"currentBuild\": 1, \"installerApi\": \"" + site.Root + "installer.json\"}");
            return Show();
        }

        private static string RepoDir()
        {
            // Walks up the parent folders from the output folder to the first one that holds
            // stubs/zenvivo.js.
            string dir = AppDir;
            while (!File.Exists(Path.Combine(dir, "stubs", "zenvivo.js"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
