/*
 * Keeps a local web server running in the background and gives the user a small window to open it
 * in a browser, restart it or stop it; it also offers a newer installer when one is published. The
 * constructor builds the controls and wires a 2.5-second UI timer and the Shown event. These queue
 * thread-pool work: a probe tries a short list of TCP ports on loopback and the LAN address and
 * reads the Windows service status, and a start routine continues, restarts or starts the service,
 * or launches a bundled node process when no service is registered. Volatile busy flags stop two
 * jobs of the same kind from overlapping. Every control update is posted back to the UI thread
 * with BeginInvoke. A one-time update check compares a local JSON version with a remote one and
 * shows a banner whose button downloads and launches the installer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DalbeVel
{
    /// <summary>
    /// Every control is a readonly field built once in the constructor. Background workers may
    /// change only the volatile flags directly; all other form state is changed on the UI thread.
    /// </summary>
    public class SoltaRioForm : Form
    {
        /// <summary>
        /// Used with ServiceController. The command-line fallbacks further down write the same name
        /// into their argument strings, so a rename has to change both places.
        /// </summary>
        private const string ServiceName = "DalbeVel";
        /// <summary>
        /// Caps automatic (unforced) start attempts. ApplyOnline and the Restart button reset the
        /// counter to 0. Once six unforced attempts have been made, QueueStart declines further
        /// automatic starts and the probe asks the user to press Restart.
        /// </summary>
        private const int MaxStartAttempts = 6;
        /// <summary>
        /// Probed in this order, loopback first and then the LAN address, and the first port that
        /// answers wins. If both 80 and 777 answer, 80 is reported. StartNodeDetached passes the
        /// same numbers to the server in a different order.
        /// </summary>
        private static readonly int[] Ports = new int[] { 80, 777, 737, 666 };
        /// <summary>
        /// Remote JSON endpoint used by CheckInstallerUpdate unless installer-local.json supplies
        /// an installerApi value.
        /// </summary>
        private const string DefaultInstallerApi =
            "https://downloads.example/zenvivo/installer/installer.json";
        /// <summary>
        /// Base directory with no trailing separator. All bundled tool paths are built from it, and
        /// StopServer matches it as a substring of process paths.
        /// </summary>
        private readonly string appDir;

        private readonly Label versionLabel;
        private readonly Label urlLabel;
        private readonly Label statusLabel;
        private readonly Panel statusDot;
        private readonly Button btnMagazine;
        private readonly Button btnAdmin;
        private readonly Button btnRestart;
        private readonly Button btnStop;

        private readonly Panel updateBox;
        private readonly Label updateTitle;
        private readonly Label updateMeta;
        private readonly Label progressLabel;
        private readonly ProgressBar progressBar;
        private readonly Button btnDownloadUpdate;
        private readonly Label updateStatus;
        private readonly Label rightsLabel;
        private readonly Panel yemenFlag;
        private readonly Label madeInYemen;

        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread; the handler only queues background
        /// work.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiTimer;

        private string lanIp = "127.0.0.1";
        private string serverUrl = "";
        /// <summary>
        /// 0 means no port has answered, or the user stopped the server. Otherwise it holds the
        /// port that ApplyOnline last accepted.
        /// </summary>
        private volatile int lastOpenPort = 0;
        /// <summary>
        /// Each of these flags is set before its work is queued and cleared by that worker, so a
        /// second request of the same kind returns at once instead of running in parallel.
        /// </summary>
        private volatile bool probeBusy = false;
        private volatile bool startBusy = false;
        private volatile bool stopBusy = false;
        /// <summary>
        /// Written by both the probe and the start workers. When it is true, the timer and unforced
        /// QueueStart calls skip starting.
        /// </summary>
        private volatile bool serviceAliveCached = false;
        private volatile bool downloadBusy = false;
        /// <summary>
        /// Earliest moment for the next unforced start. QueueStart pushes it 2 s ahead after a
        /// forced start and 8 s ahead after an unforced one.
        /// </summary>
        private DateTime nextStartAt = DateTime.MinValue;
        private int startAttempts = 0;
        /// <summary>
        /// Set by Stop and cleared by Restart. While it is true, automatic starts are suppressed
        /// and the probe reports the stopped state, unless a port still answers, in which case the
        /// probe shows the server as online.
        /// </summary>
        private bool userStopped = false;
        /// <summary>
        /// Null until the update check finds a newer version. While it is null, the download button
        /// does nothing.
        /// </summary>
        private InstallerUpdateInfo pendingUpdate;
        private string downloadDest = "";

        /// <summary>
        /// Result of CheckInstallerUpdate. RemoteVersion appears in the banner title, RemoteBuild
        /// names the temporary installer file, and InstallerUrl is what gets downloaded.
        /// </summary>
        private sealed class InstallerUpdateInfo
        {
            public string LocalVersion;
            public string RemoteVersion;
            public int LocalBuild;
            public int RemoteBuild;
            public string InstallerUrl;
        }

        public SoltaRioForm()
        {
            // Trimming the separator keeps Path.Combine results and the substring match in
            // StopServer independent of how the base directory is written.
            appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            Text = "DalbeVel";
            ClientSize = new Size(500, 560);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(11, 18, 32);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            RightToLeft = RightToLeft.No;
            RightToLeftLayout = false;
            DoubleBuffered = true;
            ShowInTaskbar = true;
            // The form paints through a double buffer to reduce flicker; the buttons are
            // custom-painted as well.
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            // A missing or unreadable icon file is ignored, and the window keeps the default icon.
            try
            {
                string icoPath = Path.Combine(appDir, "ZENVIVO.ico");
                if (File.Exists(icoPath)) Icon = new Icon(icoPath);
            }
            catch { }

            // MakeLabel passes every label text through WithLatinDigits, so any digits in these
            // captions show as 0–9.
            versionLabel = MakeLabel("الإصدار …", 20, 16, 200, 24, 10F, FontStyle.Bold);
            urlLabel = MakeLabel("عنوان المجلة: …", 220, 16, 260, 24, 10F, FontStyle.Regular);

            Label hello = MakeLabel("مرحبا بك على مجلة ZENVIVO", 20, 56, 460, 36, 20F, FontStyle.Bold);
            Label sub = MakeLabel("مجلتنا هي افضل مما تظن", 20, 96, 460, 24, 12F, FontStyle.Regular);
            sub.ForeColor = Color.FromArgb(190, 200, 220);

            btnMagazine = MakeDarkButton("الانتقال إلى المجلة", 20, 140, Color.FromArgb(21, 101, 192));
            btnAdmin = MakeDarkButton("الانتقال إلى إدارة المجلة", 20, 198, Color.FromArgb(45, 55, 72));
            btnRestart = MakeDarkButton("إعادة تشغيل المجلة", 20, 256, Color.FromArgb(55, 71, 79));
            btnStop = MakeDarkButton("إيقاف تشغيل المجلة", 20, 314, Color.FromArgb(127, 29, 29));

            // OpenUrl ignores an empty URL. The button also stays disabled until SetStatus reports
            // online with a non-empty serverUrl.
            btnMagazine.Click += delegate { OpenUrl(serverUrl); };
            btnAdmin.Click += delegate
            {
                if (string.IsNullOrEmpty(serverUrl)) return;
                OpenUrl(serverUrl.TrimEnd('/') + "/admin");
            };
            // Ignored while a stop or a download is running. It clears the user stop, the attempt
            // counter and the backoff, then forces a start, which stops the service before
            // starting it again.
            btnRestart.Click += delegate
            {
                if (stopBusy || downloadBusy) return;
                userStopped = false;
                startAttempts = 0;
                nextStartAt = DateTime.MinValue;
                SetStatus(false, "جاري إعادة تشغيل المجلة…");
                QueueStart(true);
            };
            // userStopped is set before any work is queued, so the next timer tick and probe
            // already skip automatic starts. stopBusy is set on the UI thread so a second click is
            // ignored and QueueStart returns while the stop runs.
            btnStop.Click += delegate
            {
                if (stopBusy || downloadBusy) return;
                userStopped = true;
                SetStatus(false, "جاري إيقاف المجلة…");
                stopBusy = true;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // stopBusy is cleared before the UI reset is posted, so a Restart clicked
                    // right after the stop is accepted.
                    try { StopServer(); }
                    finally { stopBusy = false; }
                    // The form may have been closed while the stop ran, and BeginInvoke cannot be
                    // used on a disposed form.
                    if (IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        // Clears the cached state so the timer does not act on a stale port. A
                        // later probe shows "stopped" unless some port still answers.
                        lastOpenPort = 0;
                        serverUrl = "";
                        serviceAliveCached = false;
                        urlLabel.Text = "عنوان المجلة: متوقف";
                        SetStatus(false, "المجلة متوقفة (بطلبك)");
                    }));
                });
            };

            // --- Update banner (shown only when a new installer is available) ---
            updateBox = new Panel();
            updateBox.Location = new Point(20, 372);
            updateBox.Size = new Size(460, 130);
            updateBox.BackColor = Color.FromArgb(26, 35, 50);
            updateBox.Visible = false;
            // Draws a 1-pixel border. Width-1 and Height-1 are used because DrawRectangle includes
            // the right and bottom edge pixels.
            updateBox.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Color.FromArgb(61, 90, 128)))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, updateBox.Width - 1, updateBox.Height - 1);
                }
            };

            updateTitle = MakeLabel(
                "يتوفر اصدار جديد من برنامج المجلة", 12, 10, 436, 24, 11F, FontStyle.Bold);
            updateTitle.TextAlign = ContentAlignment.MiddleRight;

            updateMeta = MakeLabel("", 12, 36, 436, 22, 10F, FontStyle.Regular);
            updateMeta.ForeColor = Color.FromArgb(190, 200, 220);
            updateMeta.TextAlign = ContentAlignment.MiddleRight;

            // The percentage label and the bar are reset to 0 each time the banner is shown and
            // each time a download starts.
            progressLabel = MakeLabel("0%", 12, 64, 50, 22, 10F, FontStyle.Bold);
            progressLabel.TextAlign = ContentAlignment.MiddleLeft;

            progressBar = new ProgressBar();
            progressBar.Location = new Point(12, 88);
            progressBar.Size = new Size(280, 12);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            progressBar.Style = ProgressBarStyle.Continuous;

            // Painted by its own Paint handler, so every change to Text or Enabled below is
            // followed by Invalidate to bring the drawing up to date.
            btnDownloadUpdate = new Button();
            btnDownloadUpdate.Text = WithLatinDigits("تنزيل");
            btnDownloadUpdate.Location = new Point(300, 68);
            btnDownloadUpdate.Size = new Size(148, 40);
            btnDownloadUpdate.FlatStyle = FlatStyle.Flat;
            btnDownloadUpdate.FlatAppearance.BorderSize = 1;
            btnDownloadUpdate.FlatAppearance.BorderColor = Color.FromArgb(17, 17, 17);
            btnDownloadUpdate.BackColor = Color.FromArgb(245, 245, 245);
            btnDownloadUpdate.ForeColor = Color.FromArgb(17, 17, 17);
            btnDownloadUpdate.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point);
            btnDownloadUpdate.Cursor = Cursors.Hand;
            btnDownloadUpdate.UseVisualStyleBackColor = false;
            btnDownloadUpdate.Paint += delegate(object sender, PaintEventArgs e)
            {
                Button b = (Button)sender;
                // A grey background marks the disabled state, because the custom drawing replaces
                // the default disabled look.
                Color bg = b.Enabled ? Color.FromArgb(245, 245, 245) : Color.FromArgb(180, 180, 180);
                e.Graphics.Clear(bg);
                using (Pen border = new Pen(Color.FromArgb(17, 17, 17)))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, b.Width - 1, b.Height - 1);
                }
                TextRenderer.DrawText(
                    e.Graphics,
                    WithLatinDigits(b.Text),
                    b.Font,
                    b.ClientRectangle,
                    Color.FromArgb(17, 17, 17),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // StartInstallerDownload does its own checks, so clicking while a download is running
            // or with no pending update does nothing.
            btnDownloadUpdate.Click += delegate
            {
                StartInstallerDownload();
            };

            updateStatus = MakeLabel("", 12, 104, 436, 22, 9F, FontStyle.Regular);
            updateStatus.ForeColor = Color.FromArgb(180, 190, 210);
            updateStatus.TextAlign = ContentAlignment.MiddleRight;

            updateBox.Controls.Add(updateTitle);
            updateBox.Controls.Add(updateMeta);
            updateBox.Controls.Add(progressLabel);
            updateBox.Controls.Add(progressBar);
            updateBox.Controls.Add(btnDownloadUpdate);
            updateBox.Controls.Add(updateStatus);

            // Orange only until the first SetStatus call, which turns it green when online and red
            // otherwise.
            statusDot = new Panel();
            statusDot.Size = new Size(12, 12);
            statusDot.Location = new Point(20, 390);
            statusDot.BackColor = Color.Orange;
            // 48 pixels tall so a long status message can wrap onto a second line.
            statusLabel = MakeLabel("جاري التجهيز…", 40, 386, 440, 48, 10F, FontStyle.Regular);

            rightsLabel = MakeLabel(
                WithLatinDigits("جميع الحقوق محفوظة لـ مجلة ZENVIVO -- برمجة م/سامر الأحمد -- 700000000"),
                20, 470, 460, 24, 9F, FontStyle.Regular);
            rightsLabel.ForeColor = Color.FromArgb(140, 150, 170);
            rightsLabel.TextAlign = ContentAlignment.MiddleCenter;

            yemenFlag = new Panel();
            yemenFlag.Size = new Size(22, 14);
            yemenFlag.Location = new Point(168, 502);
            // Draws three horizontal bands, each Height/3 tall, and the last band takes the
            // remainder: at 14 px the bands are 4, 4 and 6 px.
            yemenFlag.Paint += delegate(object sender, PaintEventArgs e)
            {
                Rectangle r = yemenFlag.ClientRectangle;
                int h = Math.Max(1, r.Height / 3);
                using (SolidBrush red = new SolidBrush(Color.FromArgb(206, 17, 38)))
                using (SolidBrush white = new SolidBrush(Color.White))
                using (SolidBrush black = new SolidBrush(Color.Black))
                {
                    e.Graphics.FillRectangle(red, 0, 0, r.Width, h);
                    e.Graphics.FillRectangle(white, 0, h, r.Width, h);
                    e.Graphics.FillRectangle(black, 0, h * 2, r.Width, r.Height - h * 2);
                }
                e.Graphics.DrawRectangle(Pens.Gray, 0, 0, r.Width - 1, r.Height - 1);
            };
            madeInYemen = MakeLabel("Made in Yemen", 196, 498, 160, 22, 9F, FontStyle.Regular);
            madeInYemen.ForeColor = Color.FromArgb(160, 175, 195);
            madeInYemen.TextAlign = ContentAlignment.MiddleLeft;

            Controls.Add(versionLabel);
            Controls.Add(urlLabel);
            Controls.Add(hello);
            Controls.Add(sub);
            Controls.Add(btnMagazine);
            Controls.Add(btnAdmin);
            Controls.Add(btnRestart);
            Controls.Add(btnStop);
            Controls.Add(updateBox);
            Controls.Add(statusDot);
            Controls.Add(statusLabel);
            Controls.Add(rightsLabel);
            Controls.Add(yemenFlag);
            Controls.Add(madeInYemen);

            // Both stay disabled until a probe finds an answering port and SetStatus enables them.
            btnMagazine.Enabled = false;
            btnAdmin.Enabled = false;

            // Both calls run synchronously on the UI thread during construction: a file read and a
            // scan of the network interfaces.
            LoadVersion();

            lanIp = DetectLanIp();

            // Stops the timer so no new probes are queued after closing. Workers already running
            // check IsDisposed before posting.
            FormClosing += delegate
            {
                try { if (uiTimer != null) uiTimer.Stop(); } catch { }
            };

            // The first probe, start and update check are queued only once the window is shown, so
            // its handle exists for their BeginInvoke calls.
            Shown += delegate
            {
                SetStatus(false, "جاري فحص المجلة…");
                QueueProbe();
                if (!userStopped) QueueStart(false);
                QueueInstallerUpdateCheck();
            };

            uiTimer = new System.Windows.Forms.Timer();
            uiTimer.Interval = 2500;
            // Probes every 2.5 s. An automatic start is queued only when the user has not stopped
            // the server, no port has answered and the service is not reported alive; QueueStart
            // applies its own backoff on top.
            uiTimer.Tick += delegate
            {
                QueueProbe();
                if (!userStopped && lastOpenPort <= 0 && !serviceAliveCached) QueueStart(false);
            };
            uiTimer.Start();
        }

        /// <summary>
        /// Switches between two fixed layouts. With the banner, the client height grows from 560 to
        /// 700 and the footer moves down 130 px, the height of the banner placed at y 372. The
        /// hidden branch must repeat the positions set in the constructor.
        /// </summary>
        private void LayoutFooter(bool updateVisible)
        {
            if (updateVisible)
            {
                ClientSize = new Size(500, 700);
                updateBox.Visible = true;
                statusDot.Location = new Point(20, 520);
                statusLabel.Location = new Point(40, 516);
                rightsLabel.Location = new Point(20, 600);
                yemenFlag.Location = new Point(168, 632);
                madeInYemen.Location = new Point(196, 628);
            }
            else
            {
                ClientSize = new Size(500, 560);
                updateBox.Visible = false;
                statusDot.Location = new Point(20, 390);
                statusLabel.Location = new Point(40, 386);
                rightsLabel.Location = new Point(20, 470);
                yemenFlag.Location = new Point(168, 502);
                madeInYemen.Location = new Point(196, 498);
            }
        }

        /// <summary>
        /// Called once, from Shown. Any failure, including a network error, is swallowed and leaves
        /// the banner hidden. On success the banner controls are reset to their initial state
        /// before the footer is relaid.
        /// </summary>
        private void QueueInstallerUpdateCheck()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    InstallerUpdateInfo info = CheckInstallerUpdate();
                    if (info == null || IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        pendingUpdate = info;
                        updateTitle.Text = WithLatinDigits("يتوفر اصدار جديد من برنامج المجلة " + info.RemoteVersion);
                        updateMeta.Text = "";
                        updateMeta.Visible = false;
                        progressBar.Value = 0;
                        progressLabel.Text = WithLatinDigits("0%");
                        updateStatus.Text = "";
                        btnDownloadUpdate.Text = "تنزيل";
                        btnDownloadUpdate.Enabled = true;
                        btnDownloadUpdate.Invalidate();
                        LayoutFooter(true);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns null when the remote fetch fails, when installerUrl is missing, when the
        /// displayed versions match, or when the remote version is not newer. Example: local "v1.2"
        /// and remote "1.2.0" both normalise to "1.2.0", so the result is null; local 1.2.0 against
        /// remote 1.3.0 returns an update.
        /// </summary>
        private InstallerUpdateInfo CheckInstallerUpdate()
        {
            // These defaults apply when no local file exists or when reading it fails.
            string localVersion = "1.0.0";
            int localBuild = 0;
            string installerApi = DefaultInstallerApi;

            try
            {
                // Same lookup order as LoadVersion: the base directory first, then the zenvivo
                // subfolder.
                string local = Path.Combine(appDir, "installer-local.json");
                if (!File.Exists(local)) local = Path.Combine(appDir, "zenvivo", "installer-local.json");
                if (File.Exists(local))
                {
                    string json = File.ReadAllText(local, Encoding.UTF8);
                    string v = JsonString(json, "currentVersion");
                    if (!string.IsNullOrEmpty(v)) localVersion = v;
                    // JsonLong yields 0 when the key is missing, so a missing build number reads
                    // as 0.
                    localBuild = (int)JsonLong(json, "currentBuild");
                    string api = JsonString(json, "installerApi");
                    if (!string.IsNullOrEmpty(api)) installerApi = api;
                }
            }
            catch { }

            // Waits at most 12 s. HttpGet returns null on any failure, and the check then ends
            // quietly.
            string remoteJson = HttpGet(installerApi, 12000);
            if (string.IsNullOrEmpty(remoteJson)) return null;

            int remoteBuild = (int)JsonLong(remoteJson, "currentBuild");
            string installerUrl = JsonString(remoteJson, "installerUrl");
            if (string.IsNullOrEmpty(installerUrl)) return null;

            string remoteVersion = JsonString(remoteJson, "currentVersion");
            // "?" parses as 0.0.0, which can never compare as newer, so a remote document with no
            // version never shows the banner.
            if (string.IsNullOrEmpty(remoteVersion)) remoteVersion = "?";

            string localLabel = NormalizeVersionLabel(localVersion);
            string remoteLabel = NormalizeVersionLabel(remoteVersion);
            if (!string.IsNullOrEmpty(localLabel) &&
                string.Equals(localLabel, remoteLabel, StringComparison.OrdinalIgnoreCase))
            {
                // Same displayed version — never nag for build-number-only differences.
                return null;
            }

            // Builds only affect the temp file name; whether to offer an update is decided by the
            // three-part version comparison alone.
            if (CompareSemver(remoteVersion, localVersion) <= 0) return null;

            return new InstallerUpdateInfo
            {
                LocalVersion = localVersion,
                LocalBuild = localBuild,
                RemoteVersion = remoteVersion,
                RemoteBuild = remoteBuild,
                InstallerUrl = installerUrl
            };
        }

        private static int CompareSemver(string a, string b)
        {
            int[] av = ParseSemverParts(a);
            int[] bv = ParseSemverParts(b);
            for (int i = 0; i < 3; i++)
            {
                if (av[i] < bv[i]) return -1;
                if (av[i] > bv[i]) return 1;
            }
            return 0;
        }

        /// <summary>
        /// Gives a canonical three-part label, for example "v1.2" → "1.2.0" and "1.02" → "1.2.0".
        /// </summary>
        private static string NormalizeVersionLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int[] p = ParseSemverParts(raw);
            return p[0] + "." + p[1] + "." + p[2];
        }

        /// <summary>
        /// Always returns three integers and leaves a part at 0 when it is missing or not numeric.
        /// Arabic-Indic digits are converted first. Example: "v2.5-beta.1" has its "v" stripped,
        /// then splits into "2", "5-beta" and "1", and the leading digit run of each gives [2, 5,
        /// 1].
        /// </summary>
        private static int[] ParseSemverParts(string raw)
        {
            int[] parts = new int[3];
            if (string.IsNullOrEmpty(raw)) return parts;
            string clean = ForceAsciiDigits(raw).Trim();

            // Strip a leading non-digit prefix such as "v".
            int start = 0;
            while (start < clean.Length && !char.IsDigit(clean[start])) start++;
            // If the text has no digit at all, start reaches the end and the text is kept as it
            // is; its segments then give no digits and every part stays 0.
            if (start > 0 && start < clean.Length) clean = clean.Substring(start);

            string[] segs = clean.Split('.');
            for (int i = 0; i < 3 && i < segs.Length; i++)
            {
                string seg = segs[i];
                int j = 0;
                while (j < seg.Length && char.IsDigit(seg[j])) j++;
                // A segment that starts with a non-digit leaves its part at 0. A digit run too
                // long for int fails TryParse and also leaves 0.
                if (j <= 0) continue;
                int n;
                if (int.TryParse(seg.Substring(0, j), out n)) parts[i] = n;
            }
            return parts;
        }

        /// <summary>
        /// Returns the response body as UTF-8 text, or null on any exception. GetResponse throws
        /// WebException for error status codes, so those also return null.
        /// </summary>
        private static string HttpGet(string url, int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "DalbeVel-App/1.0";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Not a JSON parser. It finds the first quoted occurrence of the key anywhere in the text,
        /// the next colon, and returns the text between the next two quote characters. This is
        /// enough for flat objects with plain string values. If the value is not a string, the next
        /// quoted text after the colon is returned instead.
        /// </summary>
        private static string JsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            string marker = "\"" + key + "\"";
            int i = json.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) return null;
            int c = json.IndexOf(':', i + marker.Length);
            if (c < 0) return null;
            int q1 = json.IndexOf('"', c + 1);
            if (q1 < 0) return null;
            int q2 = json.IndexOf('"', q1 + 1);
            // q2 can only be at or before q1 when IndexOf returns -1, meaning there is no closing
            // quote.
            if (q2 <= q1) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Same key search as JsonString. After skipping whitespace it reads a run of digits and
        /// '-' characters. It returns 0 when the key is missing, when the value is quoted (an empty
        /// run fails TryParse) or when the number overflows. "3.5" reads as 3.
        /// </summary>
        private static long JsonLong(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return 0L;
            string marker = "\"" + key + "\"";
            int i = json.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) return 0L;
            int c = json.IndexOf(':', i + marker.Length);
            if (c < 0) return 0L;
            int p = c + 1;
            while (p < json.Length && char.IsWhiteSpace(json[p])) p++;
            int end = p;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            long n;
            if (long.TryParse(json.Substring(p, end - p), out n)) return n;
            return 0L;
        }

        /// <summary>
        /// Runs on the UI thread. downloadBusy is set here before the worker is queued, so repeat
        /// clicks, Restart and Stop are all ignored until it clears. The file goes to the temp
        /// folder and is named by remote build, for example build 42 → DalbeVel-Installer-b42.exe.
        /// An existing file with that name is deleted first.
        /// </summary>
        private void StartInstallerDownload()
        {
            if (pendingUpdate == null || downloadBusy) return;
            if (string.IsNullOrEmpty(pendingUpdate.InstallerUrl))
            {
                updateStatus.Text = "رابط المثبّت غير متوفر";
                return;
            }

            downloadBusy = true;
            btnDownloadUpdate.Enabled = false;
            btnDownloadUpdate.Text = "جاري التنزيل…";
            btnDownloadUpdate.Invalidate();
            progressBar.Value = 0;
            progressLabel.Text = WithLatinDigits("0%");
            updateStatus.Text = "جاري تنزيل التحديث…";

            downloadDest = Path.Combine(Path.GetTempPath(), "DalbeVel-Installer-b" + pendingUpdate.RemoteBuild + ".exe");
            try { if (File.Exists(downloadDest)) File.Delete(downloadDest); } catch { }

            // The worker gets local copies, so it does not read fields the UI thread could change.
            string url = pendingUpdate.InstallerUrl;
            string dest = downloadDest;

            // The pool thread blocks on the event until DownloadFileCompleted fires. This keeps
            // the WebClient alive for the whole transfer, and the finally block disposes it and
            // the event only afterwards.
            ThreadPool.QueueUserWorkItem(delegate
            {
                WebClient wc = null;
                ManualResetEvent done = new ManualResetEvent(false);
                try
                {
                    // This setting is process-wide, so it also applies to every later HttpGet
                    // request.
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    wc = new WebClient();
                    wc.Headers["User-Agent"] = "DalbeVel-App/1.0";

                    // Raised from WebClient's side. The values are captured here and posted to the
                    // UI thread, and BeginInvoke errors during shutdown are swallowed.
                    wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    {
                        if (IsDisposed) return;
                        int pct = e.ProgressPercentage;
                        string mb = string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB / {1:0.0} MB",
                            e.BytesReceived / 1048576.0,
                            e.TotalBytesToReceive / 1048576.0);
                        try
                        {
                            BeginInvoke(new Action(delegate
                            {
                                // Clamped because ProgressBar.Value throws outside its
                                // Minimum..Maximum range of 0–100.
                                progressBar.Value = Math.Max(0, Math.Min(100, pct));
                                progressLabel.Text = WithLatinDigits(pct + "%");
                                updateStatus.Text = WithLatinDigits(mb);
                            }));
                        }
                        catch { }
                    };

                    // done.Set sits in finally so the waiting worker is released even if
                    // BeginInvoke throws or the form is already disposed.
                    wc.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                    {
                        try
                        {
                            // With the form gone there is no UI thread to post to, so the flag is
                            // cleared directly.
                            if (IsDisposed) { downloadBusy = false; return; }
                            BeginInvoke(new Action(delegate
                            {
                                downloadBusy = false;
                                // A cancelled or failed transfer restores the button so the user
                                // can start the download again.
                                if (e.Cancelled || e.Error != null)
                                {
                                    string err = e.Error != null ? e.Error.Message : "تم الإلغاء";
                                    updateStatus.Text = "فشل التنزيل: " + err;
                                    btnDownloadUpdate.Enabled = true;
                                    btnDownloadUpdate.Text = "تنزيل";
                                    btnDownloadUpdate.Invalidate();
                                    return;
                                }

                                // Set explicitly because the last progress event may have reported
                                // less than 100.
                                progressBar.Value = 100;
                                progressLabel.Text = WithLatinDigits("100%");
                                updateStatus.Text = "اكتمل التنزيل — جاري فتح المثبّت…";
                                // LaunchDownloadedInstaller throws on a missing or too-small file
                                // or when the start fails. Its message is shown, and the button is
                                // re-enabled so a retry downloads the file again.
                                try
                                {
                                    LaunchDownloadedInstaller(dest);
                                    updateStatus.Text = "تم فتح مربع التثبيت — أكمل التثبيت ثم أعد فتح البرنامج.";
                                    btnDownloadUpdate.Text = "تم التنزيل";
                                    btnDownloadUpdate.Enabled = false;
                                    btnDownloadUpdate.Invalidate();
                                }
                                catch (Exception ex)
                                {
                                    updateStatus.Text = "تعذر فتح المثبّت: " + ex.Message;
                                    btnDownloadUpdate.Enabled = true;
                                    btnDownloadUpdate.Text = "إعادة المحاولة";
                                    btnDownloadUpdate.Invalidate();
                                }
                            }));
                        }
                        finally
                        {
                            try { done.Set(); } catch { }
                        }
                    };

                    // DownloadFileAsync returns at once, and WaitOne then holds this pool thread
                    // until the completion handler signals.
                    wc.DownloadFileAsync(new Uri(url), dest);
                    done.WaitOne();
                }
                catch (Exception ex)
                {
                    downloadBusy = false;
                    if (!IsDisposed)
                    {
                        try
                        {
                            BeginInvoke(new Action(delegate
                            {
                                updateStatus.Text = "فشل بدء التنزيل: " + ex.Message;
                                btnDownloadUpdate.Enabled = true;
                                btnDownloadUpdate.Text = "تنزيل";
                                btnDownloadUpdate.Invalidate();
                            }));
                        }
                        catch { }
                    }
                }
                finally
                {
                    try { if (wc != null) wc.Dispose(); } catch { }
                    try { done.Close(); } catch { }
                }
            });
        }

        /// <summary>
        /// Throws with a user-facing message; the caller shows ex.Message. A file under 1 MiB
        /// (1,048,576 bytes) is treated as incomplete.
        /// </summary>
        private static void LaunchDownloadedInstaller(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                throw new Exception("ملف المثبّت غير موجود");
            // Reject truncated downloads.
            if (new FileInfo(exePath).Length < 1048576L) throw new Exception("ملف المثبّت غير مكتمل");

            // Clear the Zone.Identifier stream so Windows does not block the downloaded installer.
            try
            {
                string zone = exePath + ":Zone.Identifier";
                if (File.Exists(zone)) File.Delete(zone);
            }
            catch { }

            // UseShellExecute lets the shell start the executable, so the installer's own
            // elevation prompt can appear. A null Process is turned into an exception.
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exePath;
            psi.WorkingDirectory = Path.GetDirectoryName(exePath) ?? Path.GetTempPath();
            psi.UseShellExecute = true;
            Process p = Process.Start(psi);
            if (p == null) throw new Exception("تعذر تشغيل المثبّت");
        }

        /// <summary>
        /// All labels share this style: white text on a transparent background, right-aligned, with
        /// digits normalised. UseMnemonic is off so an '&amp;' in the text shows literally.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, int w, int h, float size, FontStyle style)
        {
            return new Label
            {
                Text = WithLatinDigits(text),
                Location = new Point(x, y),
                Size = new Size(w, h),
                Font = new Font("Segoe UI", size, style, GraphicsUnit.Point),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Full-width 460×48 buttons. The Paint handler replaces the standard drawing: a disabled
        /// button is filled with the base colour darkened by 20%, and the text is passed through
        /// WithLatinDigits at paint time.
        /// </summary>
        private Button MakeDarkButton(string text, int x, int y, Color bg)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(460, 48);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(bg, 0.12f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(bg, 0.08f);
            b.BackColor = bg;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point);
            b.Cursor = Cursors.Hand;
            // TabStop is off, so these buttons are reached by mouse only.
            b.TabStop = false;
            b.UseVisualStyleBackColor = false;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.AccessibleName = text;
            b.AccessibleRole = AccessibleRole.PushButton;
            b.Paint += delegate(object sender, PaintEventArgs e)
            {
                Button btn = (Button)sender;
                e.Graphics.Clear(btn.Enabled ? btn.BackColor : ControlPaint.Dark(bg, 0.2f));
                TextRenderer.DrawText(
                    e.Graphics,
                    WithLatinDigits(btn.Text),
                    btn.Font,
                    btn.ClientRectangle,
                    Color.White,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return b;
        }

        /// <summary>
        /// The first candidate file with a non-empty currentVersion wins. If none has one, or
        /// reading fails, the label shows a dash.
        /// </summary>
        private void LoadVersion()
        {
            string ver = "—";
            try
            {
                string[] candidates = new string[]
                {
                    Path.Combine(appDir, "installer-local.json"),
                    Path.Combine(appDir, "zenvivo", "installer-local.json")
                };
                foreach (string p in candidates)
                {
                    if (!File.Exists(p)) continue;
                    string json = File.ReadAllText(p, Encoding.UTF8);
                    string v = JsonString(json, "currentVersion");
                    if (!string.IsNullOrEmpty(v))
                    {
                        ver = v;
                        break;
                    }
                }
            }
            catch { }
            // Keep Arabic prefix; version part uses Latin digits.
            versionLabel.Text = "الإصدار " + WithLatinDigits(ver);
        }

        /// <summary>
        /// Maps Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits to ASCII
        /// by offset; for example U+0663 becomes '0' + 3, which is '3'. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string ForceAsciiDigits(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            char[] a = input.ToCharArray();
            for (int i = 0; i < a.Length; i++)
            {
                char c = a[i];
                if (c >= '\u0660' && c <= '\u0669') a[i] = (char)('0' + (c - 0x0660));
                else if (c >= '\u06F0' && c <= '\u06F9') a[i] = (char)('0' + (c - 0x06F0));
            }
            return new string(a);
        }

        // Wrap each Latin digit run with LRM marks so numbers stay 0-9 (not Arabic ١٢٣)
        // even when the control is RTL.
        private static string WithLatinDigits(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            string ascii = ForceAsciiDigits(input);
            // The extra 16 characters of capacity leave room for the LRM marks added around each
            // digit run.
            StringBuilder sb = new StringBuilder(ascii.Length + 16);
            for (int i = 0; i < ascii.Length; i++)
            {
                char c = ascii[i];
                bool digit = c >= '0' && c <= '9';
                if (digit)
                {
                    // A run starts at a digit and continues through '.', ':', '/', '-' and ',', so
                    // "1.5 MB" wraps "1.5" as one run and "10:30" as another. Example: "v1.2 ok"
                    // becomes "v", LRM, "1.2", LRM, " ok".
                    sb.Append('\u200E');
                    while (i < ascii.Length)
                    {
                        char d = ascii[i];
                        bool part = d >= '0' && d <= '9' || d == '.' || d == ':' || d == '/' || d == '-' || d == ',';
                        if (part)
                        {
                            if (d >= '\u0660' && d <= '\u0669') d = (char)('0' + (d - 0x0660));
                            else if (d >= '\u06F0' && d <= '\u06F9') d = (char)('0' + (d - 0x06F0));
                            sb.Append(d);
                            i++;
                        }
                        else break;
                    }
                    sb.Append('\u200E');
                    // Steps back one because the inner loop already moved past the run and the
                    // outer for loop will add one again.
                    i--;
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private string DetectLanIp()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    if (ipProps.GatewayAddresses == null || ipProps.GatewayAddresses.Count == 0) continue;
                    foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = addr.Address.ToString();
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                        return ip;
                    }
                }
            }
            catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// Waits up to 100 ms for the connection and counts it only if it finished and is
        /// connected. EndConnect completes the async call, and its exception is swallowed. A full
        /// scan of four loopback and four LAN ports can take about 800 ms on the pool thread.
        /// </summary>
        private bool PortOpen(string host, int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    bool ok = ar.AsyncWaitHandle.WaitOne(100, false) && c.Connected;
                    try { c.EndConnect(ar); } catch { }
                    return ok;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first answering port, or 0. The LAN address is tried only when loopback
        /// gives nothing and a real LAN address was detected.
        /// </summary>
        private int FindOpenPortFast()
        {
            foreach (int p in Ports)
                if (PortOpen("127.0.0.1", p)) return p;
            if (!string.IsNullOrEmpty(lanIp) && lanIp != "127.0.0.1")
                foreach (int p in Ports)
                    if (PortOpen(lanIp, p)) return p;
            return 0;
        }

        private string FormatUrl(int port)
        {
            string host = (!string.IsNullOrEmpty(lanIp) && lanIp != "127.0.0.1") ? lanIp : "127.0.0.1";
            if (port == 80) return "http://" + host + "/";
            return "http://" + host + ":" + port + "/";
        }

        /// <summary>
        /// Can be called from any thread; off the UI thread it posts itself back. The open buttons
        /// are enabled only when the server is online and serverUrl is set, so ApplyOnline sets the
        /// URL before calling this. All four buttons are invalidated because their custom painting
        /// depends on Enabled.
        /// </summary>
        private void SetStatus(bool online, string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(delegate { SetStatus(online, message); }));
                }
                catch { }
            }
            else
            {
                statusLabel.Text = WithLatinDigits(message);
                statusDot.BackColor = online ? Color.FromArgb(34, 197, 94) : Color.FromArgb(239, 68, 68);
                btnMagazine.Enabled = online && !string.IsNullOrEmpty(serverUrl);
                btnAdmin.Enabled = online && !string.IsNullOrEmpty(serverUrl);
                btnMagazine.Invalidate();
                btnAdmin.Invalidate();
                btnRestart.Invalidate();
                btnStop.Invalidate();
            }
        }

        /// <summary>
        /// Runs on the UI thread. It resets the attempt counter so a later outage gets the full set
        /// of automatic start attempts.
        /// </summary>
        private void ApplyOnline(int port)
        {
            lastOpenPort = port;
            startAttempts = 0;
            serverUrl = FormatUrl(port);
            urlLabel.Text = WithLatinDigits("عنوان المجلة: " + serverUrl.TrimEnd('/'));
            SetStatus(true, "المجلة تعمل");
        }

        /// <summary>
        /// Skipped while a probe is already running. The worker scans the ports and reads the
        /// service status, then posts one decision: a port answers → online, even after a user
        /// stop; user stop → stopped; service alive but no port → waiting plus a forced start;
        /// otherwise "unavailable", with a message that depends on the attempt count.
        /// </summary>
        private void QueueProbe()
        {
            if (probeBusy || IsDisposed) return;
            probeBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    int port = FindOpenPortFast();
                    bool alive = IsServiceAlive();
                    // Written from the worker before posting, so a timer tick can see the new
                    // value before the UI update runs.
                    serviceAliveCached = alive;
                    if (IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (port > 0)
                        {
                            ApplyOnline(port);
                            return;
                        }

                        if (userStopped)
                        {
                            urlLabel.Text = "عنوان المجلة: متوقف";
                            SetStatus(false, "المجلة متوقفة (بطلبك)");
                            return;
                        }

                        if (alive)
                        {
                            urlLabel.Text = "عنوان المجلة: جاري التجهيز…";
                            SetStatus(false, "المجلة تعمل الرجاء الانتظار قليلا..");
                            // Forced starts skip the time and attempt checks in QueueStart, so
                            // only startBusy and stopBusy gate this restart.
                            if (!userStopped) QueueStart(true);
                        }
                        else
                        {
                            urlLabel.Text = "عنوان المجلة: غير متاح";
                            if (startAttempts >= MaxStartAttempts)
                                SetStatus(false, "تعذر تشغيل المجلة — اضغط «إعادة تشغيل المجلة»");
                            else
                                SetStatus(false, "المجلة غير جاهزة بعد — جاري المحاولة…");
                        }
                    }));
                }
                catch { }
                finally
                {
                    // Cleared in finally so one failed probe does not block all later ones.
                    probeBusy = false;
                }
            });
        }

        /// <summary>
        /// An unforced call returns when the user stopped the server, when a start or stop is
        /// running, before nextStartAt, after six attempts, or when a port or a live service is
        /// already known. A forced call checks only the busy flags. Example: an unforced start at
        /// t=0 sets nextStartAt to t+8 s, so timer ticks at 2.5, 5 and 7.5 s are skipped and the
        /// tick at 10 s proceeds.
        /// </summary>
        private void QueueStart(bool force)
        {
            if (userStopped && !force) return;
            if (startBusy || stopBusy) return;
            if (!force && DateTime.Now < nextStartAt) return;
            if (!force && startAttempts >= MaxStartAttempts) return;
            if (!force && lastOpenPort > 0) return;
            if (!force && serviceAliveCached) return;

            nextStartAt = DateTime.Now.AddSeconds(force ? 2 : 8);
            // Forced starts also count here, but ApplyOnline and Restart reset the counter.
            startAttempts++;

            startBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // An unforced call with a running service only updates the cache. A paused
                    // service is continued first; if it is still not running, the call continues
                    // as forced. A forced run stops the service, then starts it.
                    ServiceControllerStatus st = GetServiceStatus();
                    bool alive = st == ServiceControllerStatus.Running
                        || st == ServiceControllerStatus.StartPending
                        || st == ServiceControllerStatus.ContinuePending;
                    if (alive && !force)
                    {
                        serviceAliveCached = true;
                        return;
                    }

                    if (st == ServiceControllerStatus.Paused || st == ServiceControllerStatus.PausePending)
                    {
                        TryContinueService();
                        Thread.Sleep(900);
                        st = GetServiceStatus();
                        serviceAliveCached = IsRunningStatus(st);
                        if (serviceAliveCached) return;
                        force = true;
                    }

                    if (force)
                    {
                        TryStopServiceQuick();
                        Thread.Sleep(600);
                    }

                    TryStartService();
                    Thread.Sleep(900);

                    st = GetServiceStatus();
                    serviceAliveCached = IsRunningStatus(st);

                    // GetServiceStatus reports a missing service as Stopped. ServiceExists tells
                    // that case apart from a stopped one, and only then is the bundled node server
                    // launched directly.
                    if (!serviceAliveCached && st == ServiceControllerStatus.Stopped)
                    {
                        if (!ServiceExists()) StartNodeDetached();
                    }
                }
                catch { }
                finally
                {
                    startBusy = false;
                }
            });
        }

        /// <summary>
        /// "Running" means running, starting or resuming. The start worker uses this to decide
        /// whether its attempt worked.
        /// </summary>
        private static bool IsRunningStatus(ServiceControllerStatus s)
        {
            return s == ServiceControllerStatus.Running
                || s == ServiceControllerStatus.StartPending
                || s == ServiceControllerStatus.ContinuePending;
        }

        /// <summary>
        /// "Alive" also counts paused states. The probe and TryStartService use it, so a paused
        /// service is neither reported as down nor started again.
        /// </summary>
        private static bool IsAliveStatus(ServiceControllerStatus s)
        {
            return IsRunningStatus(s)
                || s == ServiceControllerStatus.Paused
                || s == ServiceControllerStatus.PausePending;
        }

        /// <summary>
        /// Tries ServiceController first and waits up to 30 s for Running. On an exception, or on
        /// any status other than running or paused, it falls back to nssm in the service folder if
        /// present, otherwise sc.exe, waiting up to 5 s or 4 s for the tool. It returns whether the
        /// service now counts as running.
        /// </summary>
        private bool TryContinueService()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running) return true;
                    if (sc.Status == ServiceControllerStatus.Paused || sc.Status == ServiceControllerStatus.PausePending)
                    {
                        sc.Continue();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        return sc.Status == ServiceControllerStatus.Running;
                    }
                }
            }
            catch { }

            string nssm = Path.Combine(appDir, "service", "nssm.exe");
            if (File.Exists(nssm))
                RunHidden(nssm, "continue DalbeVel", Path.Combine(appDir, "service"), 5000, false);
            else
                RunHidden("sc.exe", "continue DalbeVel", appDir, 4000, false);
            return IsRunningStatus(GetServiceStatus());
        }

        /// <summary>
        /// Reading Status throws when the service is not installed, so any exception counts as
        /// "does not exist".
        /// </summary>
        private bool ServiceExists()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    ServiceControllerStatus x = sc.Status;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure, including a service that is not installed, is reported as Stopped.
        /// </summary>
        private ServiceControllerStatus GetServiceStatus()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    sc.Refresh();
                    return sc.Status;
                }
            }
            catch
            {
                return ServiceControllerStatus.Stopped;
            }
        }

        private bool IsServiceAlive()
        {
            return IsAliveStatus(GetServiceStatus());
        }

        /// <summary>
        /// Does nothing and returns true when the service is alive, including paused. A stopped
        /// service is started and watched for up to 45 s; WaitForStatus throws on timeout, which
        /// leads to the command-line fallback. Other pending states also fall through to the
        /// fallback.
        /// </summary>
        private bool TryStartService()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    sc.Refresh();
                    if (IsAliveStatus(sc.Status)) return true;
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
                        return sc.Status == ServiceControllerStatus.Running;
                    }
                }
            }
            catch { }

            string nssm = Path.Combine(appDir, "service", "nssm.exe");
            if (File.Exists(nssm))
                RunHidden(nssm, "start DalbeVel", Path.Combine(appDir, "service"), 5000, false);
            else
                RunHidden("sc.exe", "start DalbeVel", appDir, 4000, false);
            return IsServiceAlive();
        }

        private void TryStopServiceQuick()
        {
            TryStopServiceCore(8000);
        }

        /// <summary>
        /// A paused service is continued first, for up to 10 s, and then stopped, with a wait of at
        /// least 1 s. If it has not stopped, or an exception occurs, nssm stop runs when present
        /// and sc.exe stop always runs; the sc.exe wait is capped at 8 s. Returns whether the
        /// service is no longer alive.
        /// </summary>
        private bool TryStopServiceCore(int waitMs)
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped) return true;
                    if (sc.Status == ServiceControllerStatus.Paused || sc.Status == ServiceControllerStatus.PausePending)
                    {
                        try { sc.Continue(); } catch { }
                        try { sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10)); } catch { }
                        sc.Refresh();
                    }
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                    }
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(Math.Max(waitMs, 1000)));
                    if (sc.Status == ServiceControllerStatus.Stopped) return true;
                }
            }
            catch { }

            string nssm = Path.Combine(appDir, "service", "nssm.exe");
            if (File.Exists(nssm))
                RunHidden(nssm, "stop DalbeVel", Path.Combine(appDir, "service"), waitMs, false);
            RunHidden("sc.exe", "stop DalbeVel", appDir, Math.Min(waitMs, 8000), false);
            return !IsServiceAlive();
        }

        /// <summary>
        /// Stops the service with a 15 s budget, then kills node processes whose executable is the
        /// bundled node or whose path contains the base directory. Processes whose MainModule
        /// cannot be read are skipped.
        /// </summary>
        private void StopServer()
        {
            try
            {
                TryStopServiceCore(15000);
                string nodeExe = Path.Combine(appDir, "runtime-tools", "node", "node.exe");
                foreach (Process p in Process.GetProcessesByName("node"))
                {
                    try
                    {
                        string path = "";
                        try { path = p.MainModule.FileName; } catch { continue; }
                        if (string.IsNullOrEmpty(path)) continue;
                        if (path.Equals(nodeExe, StringComparison.OrdinalIgnoreCase) ||
                            path.IndexOf(appDir, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            p.Kill();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless both the bundled node.exe and the script exist. The process starts
        /// without a window and is not waited on. Setting EnvironmentVariables requires
        /// UseShellExecute to be false. The bundled ffmpeg and node folders are put ahead of the
        /// inherited PATH.
        /// </summary>
        private void StartNodeDetached()
        {
            string node = Path.Combine(appDir, "runtime-tools", "node", "node.exe");
            string script = Path.Combine(appDir, "zenvivo.js");
            if (!File.Exists(node) || !File.Exists(script)) return;
            string ffmpegDir = Path.Combine(appDir, "runtime-tools", "ffmpeg");
            string nodeDir = Path.Combine(appDir, "runtime-tools", "node");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = node;
            psi.Arguments = "\"" + script + "\"";
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // Same numbers as the Ports array that the probe scans.
            psi.EnvironmentVariables["PORTS"] = "80,737,777,666";
            psi.EnvironmentVariables["UPDATE_API"] = "https://downloads.example/zenvivo/zenvivo/zenvivo.json";
            psi.EnvironmentVariables["UPDATE_ALLOW_HOSTS"] = "downloads.example";
            psi.EnvironmentVariables["PATH"] =
                ffmpegDir + ";" + nodeDir + ";" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["FFMPEG_PATH"] = Path.Combine(ffmpegDir, "ffmpeg.exe");
            psi.EnvironmentVariables["FFMPEG_BIN"] = Path.Combine(ffmpegDir, "ffmpeg.exe");
            Process.Start(psi);
        }

        /// <summary>
        /// Waits up to waitMs for the process but does not kill it if it is still running, and
        /// swallows every exception. With elevate, the shell runs the command with the "runas"
        /// verb; every caller in this class passes false.
        /// </summary>
        private static void RunHidden(string file, string args, string workDir, int waitMs, bool elevate)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = file;
                psi.Arguments = args;
                psi.WorkingDirectory = workDir;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                if (elevate)
                {
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                }
                else
                {
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                }
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return;
                    p.WaitForExit(waitMs);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shell-executes the URL so it opens in the default browser; empty URLs and launch
        /// failures are ignored.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Sets the invariant culture for the main thread and as the default for new threads, so
        /// number formatting does not follow the regional settings. Visual styles are enabled and
        /// then switched to NoneEnabled before the form runs.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.NoneEnabled;
            Application.Run(new SoltaRioForm());
        }
    }
}
