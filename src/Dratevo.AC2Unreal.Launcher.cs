/*
 * A single-instance Windows Forms launcher that keeps a game data folder and an automatic-update
 * flag in the current user's registry, starts the game with that folder, and installs newer
 * releases. Update runs on the UI thread through async calls. The job field marks an update in
 * flight, paused blocks timer and startup checks, and handedOff blocks play and updates once an
 * installer has started. Play hides the form while the game runs, and the Exited handler posts
 * back to show it again. An update downloads to a GUID-named cache file, counts down eight
 * seconds, starts the installer silently on the launcher's folder, then closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class Launcher : Form
{
    internal static readonly Version Installed = new Version(
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
    private const string Preferences = @"HKEY_CURRENT_USER\Software\Dratevo\AC2Unreal";
    private readonly string home;
    private readonly string cache;
    private readonly TextBox dat;
    private readonly CheckBox automatic;
    private readonly Label status;
    private readonly Button check;
    private readonly Button cancel;
    private readonly Button play;
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// Non-null only while Update runs. Update uses it to refuse overlapping runs, and StopUpdate
    /// and FormClosing cancel through it.
    /// </summary>
    private CancellationTokenSource job;
    /// <summary>
    /// Set by cancelling, declining, failing or closing. It is cleared by the check button or by
    /// ticking the automatic box.
    /// </summary>
    private bool paused;
    private bool handedOff;
    /// <summary>
    /// The process this launcher started, or null. Running answers from it first.
    /// </summary>
    private Process game;

    internal Launcher()
    {
        home = AppDomain.CurrentDomain.BaseDirectory;
        // Kept outside the user's roaming profile.
        cache = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Dratevo", "AC2Unreal", "Updates");
        // 900000 ms is 15 minutes between automatic checks.
        timer = new System.Windows.Forms.Timer { Interval = 900000 };
        Text = "AC2:Unreal";
        ClientSize = new Size(540, 255);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 10f);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 6 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var title = new Label { Text = "AC2:Unreal   " + Installed, Font = new Font(Font.FontFamily, 16f), AutoSize = true };
        panel.Controls.Add(title, 0, 0); panel.SetColumnSpan(title, 2);
        panel.Controls.Add(new Label { Text = "Asheron’s Call 2 DAT folder", AutoSize = true }, 0, 1);
        dat = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        panel.Controls.Add(dat, 0, 2);
        var browse = new Button { Text = "Browse…", AutoSize = true };
        browse.Click += (sender, args) => ChooseData();
        panel.Controls.Add(browse, 1, 2);
        automatic = new CheckBox { Text = "Automatically download and install updates", AutoSize = true };
        panel.Controls.Add(automatic, 0, 3); panel.SetColumnSpan(automatic, 2);
        status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        panel.Controls.Add(status, 0, 4); panel.SetColumnSpan(status, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        play = new Button { Text = "Play", Width = 90 };
        check = new Button { Text = "Check for updates", AutoSize = true };
        cancel = new Button { Text = "Cancel update", AutoSize = true, Enabled = false };
        actions.Controls.Add(play); actions.Controls.Add(check); actions.Controls.Add(cancel);
        panel.Controls.Add(actions, 0, 5); panel.SetColumnSpan(actions, 2);
        Controls.Add(panel);

        // When the key or the value is absent, these conversions give an empty path and automatic
        // updates off.
        dat.Text = Convert.ToString(Registry.GetValue(Preferences, "DatFolder", ""));
        automatic.Checked = Convert.ToInt32(Registry.GetValue(Preferences, "AutomaticUpdates", 0)) == 1;
        automatic.CheckedChanged += (sender, args) =>
        {
            Registry.SetValue(Preferences, "AutomaticUpdates", automatic.Checked ? 1 : 0);
            // Unticking cancels any running update and pauses checks. Ticking clears the pause and
            // checks at once.
            if (!automatic.Checked) StopUpdate(); else { paused = false; AutoCheck(); }
        };
        status.Text = "Choose your original game data to play.";
        play.Click += (sender, args) => Play();
        // A manual check clears the pause and, because auto is false, asks before downloading.
        check.Click += async (sender, args) => { paused = false; await Update(false); };
        cancel.Click += (sender, args) => StopUpdate();
        timer.Tick += (sender, args) => AutoCheck();
        // Checks start only here because AutoCheck requires the form to be Visible.
        Shown += (sender, args) => { ClearOldInstallers(); timer.Start(); AutoCheck(); };
        // Cancelling the job makes a pending download or countdown end through cancellation, so no
        // installer is started after closing.
        FormClosing += (sender, args) => { timer.Stop(); paused = true; if (job != null) job.Cancel(); };
    }

    // Remove installers left behind by an earlier run (e.g. a crash);
    // leave a fresh one for the installer process to own.
    // Only our own GUID-named installers, and only once a day has passed.
    private void ClearOldInstallers()
    {
        if (!Directory.Exists(cache)) return;
        // The pattern matches only the names Update creates. UTC times keep the one-day cutoff
        // independent of time-zone changes.
        foreach (string file in Directory.GetFiles(cache, "AC2-update-*.exe"))
            if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)) Discard(file);
    }

    private static void Discard(string path)
    {
        // Deletion is best-effort, so a locked file stays. Accepting null lets Update's finally
        // call this unconditionally.
        try { if (path != null) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private bool ChooseData()
    {
        using (var browser = new FolderBrowserDialog
        {
            Description = "Choose your Asheron’s Call 2 installation",
            SelectedPath = dat.Text,
            ShowNewFolderButton = false
        })
        {
            // Returns false on cancel or an invalid folder, so Play does not launch and the saved
            // path is never replaced by an invalid one.
            if (browser.ShowDialog(this) != DialogResult.OK) return false;
            if (!ValidDat(browser.SelectedPath))
            {
                status.Text = "The folder needs portal.dat, cell_1.dat, and local_English.dat.";
                return false;
            }
            dat.Text = browser.SelectedPath;
            Registry.SetValue(Preferences, "DatFolder", dat.Text);
            return true;
        }
    }

    private static bool ValidDat(string dir)
    {
        // Only the existence of the three files is checked, not their contents.
        foreach (string name in new[] { "portal.dat", "cell_1.dat", "local_English.dat" })
            if (!File.Exists(Path.Combine(dir, name))) return false;
        return true;
    }

    private void Play()
    {
        // Runs only when no game is tracked and no handoff happened. An invalid saved folder opens
        // the browser first.
        if (!handedOff && game == null && (ValidDat(dat.Text) || ChooseData()))
        {
            // Cancels any update in flight and pauses automatic checks before the game starts.
            StopUpdate();
            // C:\Games\AC2\ becomes C:\Games\AC2. A drive root C:\ becomes C:, which the next step
            // turns into C:\.
            string argument = dat.Text.TrimEnd(Path.DirectorySeparatorChar);
            // Preserve a drive root (a trailing backslash would escape the
            // closing quote of the argument).
            if (argument.EndsWith(":")) argument += @"\.";
            try
            {
                // EnableRaisingEvents is required for Exited to be raised.
                game = new Process
                {
                    StartInfo = new ProcessStartInfo(Path.Combine(home,
                        @"AC2Unreal\Binaries\Win64\AC2Unreal-Win64-Shipping.exe"),
                        "-SaveToUserDir -AC2DatDir=\"" + argument + "\"")
                    { WorkingDirectory = home, UseShellExecute = false },
                    EnableRaisingEvents = true
                };
                game.Exited += (sender, args) =>
                {
                    // Exited is raised off the UI thread, so the form's updates are posted to its
                    // own thread, and only while its handle exists.
                    if (IsHandleCreated) BeginInvoke(new Action(() =>
                    {
                        if (game != null) { game.Dispose(); }
                        game = null; Show(); Activate(); status.Text = "Ready to play.";
                    }));
                };
                // Hide comes after Start, so the form stays visible if Start throws.
                game.Start(); Hide();
            }
            catch (Exception e)
            {
                if (game != null) game.Dispose();
                // Clearing game lets a later Play try again.
                game = null;
                status.Text = "Could not start the game: " + e.Message;
            }
        }
    }

    private void StopUpdate()
    {
        paused = true;
        if (job != null) job.Cancel();
    }

    private async void AutoCheck()
    {
        if (automatic.Checked && !paused && Visible) await Update(true);
    }

    private bool Running()
    {
        if (game != null) return true;
        // A same-named process counts when it runs from this launcher's folder, even if it was
        // started elsewhere. One whose module path cannot be read is assumed to be running.
        foreach (Process p in Process.GetProcessesByName("AC2Unreal-Win64-Shipping"))
            using (p)
            {
                try
                {
                    if (p.MainModule.FileName.StartsWith(home, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Win32Exception) { return true; }
            }
        return false;
    }

    private async Task Update(bool auto)
    {
        // A second call while one is in flight, after handoff, or with the game running does
        // nothing.
        if (job != null || handedOff || Running()) return;
        // The local cts is used from here on, because finally clears job while cancellation may
        // still come through it.
        var cts = new CancellationTokenSource();
        job = cts;
        check.Enabled = false; cancel.Enabled = true;
        string installer = null;
        try
        {
            status.Text = "Checking for updates…";
            ClientRelease release = await UpdateFeed.Check(cts.Token);
            // Cancellation is checked again because the feed call may have completed after a
            // cancel.
            cts.Token.ThrowIfCancellationRequested();
            if (release.Version <= Installed)
            {
                status.Text = "You have the latest version.";
                return;
            }
            // Only a manual check asks first. Declining pauses automatic checks so the timer does
            // not download anyway.
            if (!auto && MessageBox.Show(this, "Download and install AC2:Unreal " + release.Version + "?",
                Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                paused = true; status.Text = "Update available."; return;
            }
            Directory.CreateDirectory(cache);
            // A new GUID per download keeps names distinct and matches the pattern
            // ClearOldInstallers sweeps.
            installer = Path.Combine(cache, "AC2-update-" + Guid.NewGuid().ToString("N") + ".exe");
            await UpdateFeed.Download(release, installer, p => status.Text = "Downloading " + release.Version + " · " + p + "%", cts.Token);
            // Eight one-second steps give time to cancel. Task.Delay throws on cancellation, which
            // skips the handoff.
            for (int countdown = 8; countdown > 0; countdown--)
            {
                status.Text = "Verified. The launcher will close and reopen for installation in " + countdown + "s.";
                await Task.Delay(1000, cts.Token);
            }
            cts.Token.ThrowIfCancellationRequested();
            // The game may have started during the download or the countdown.
            if (Running())
            {
                status.Text = "Update deferred while the game is running.";
                return;
            }
            // /AC2PORTABLE keeps a portable launcher portable through the installation.
            string portable = File.Exists(Path.Combine(home, "portable.txt")) ? "/AC2PORTABLE " : "";
            // The trailing backslash is trimmed for the same quoting reason as in Play.
            // BaseDirectory C:\Games\AC2Unreal\ gives /DIR="C:\Games\AC2Unreal".
            var handoff = new ProcessStartInfo(installer, portable +
                  "/SILENT /NORESTART /AC2RESTART /DIR=\"" + home.TrimEnd('\\') + "\"")
            { UseShellExecute = false };
            Process.Start(handoff);
            handedOff = true;
            // Clearing installer keeps finally from deleting the file the installer is running
            // from.
            installer = null;
            // Closing the form ends Application.Run, so this process exits.
            Close();
        }
        catch (OperationCanceledException) { if (!IsDisposed) status.Text = "Update cancelled."; }
        catch (Exception e) { paused = true; if (!IsDisposed) status.Text = "Update unavailable: " + e.Message; }
        finally
        {
            Discard(installer);
            cts.Dispose(); job = null;
            if (!IsDisposed) { check.Enabled = true; cancel.Enabled = false; }
        }
    }

    [STAThread]
    private static void Main()
    {
        // Sets TLS 1.2 for HTTPS connections made through the .NET web stack.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        bool fresh;
        // A named mutex in the session's Local namespace. If another launcher owns it, fresh is
        // false and this instance exits. Holding it through Application.Run keeps the lock for the
        // form's lifetime.
        using (new Mutex(true, @"Local\Dratevo.AC2Unreal.Launcher", out fresh))
        {
            if (!fresh) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Launcher());
        }
    }
}
