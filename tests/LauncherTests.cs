/*
 * Drives the WinForms Launcher end to end. Each test writes its preferences to the current user's
 * registry key, shows a Launcher on a shared UI thread, clicks buttons found by caption, and polls
 * the window text and a temp log to which started processes append their command lines. The
 * constructor snapshots two registry values and the update cache folder. Dispose closes any open
 * window first, then restores those values and deletes only the cache files the test added. Start
 * must run before any helper that touches form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    private const string Preferences = @"Software\Dratevo\AC2Unreal";
    private static readonly string Log = Path.Combine(Path.GetTempPath(), "stand-ins.log");
    private static readonly string Cache = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Dratevo", "AC2Unreal", "Updates");
    // Mono posts every WinForms await to the first UI thread, so all launchers run on one.
    private static readonly BlockingCollection<Action> Ui = StartUi();
    /// <summary>
    /// Registry values as found before the test; null marks a value that did not exist, so Dispose
    /// deletes it instead of writing it back.
    /// </summary>
    private readonly Dictionary<string, object> remembered = new Dictionary<string, object>();
    private readonly string[] cached;
    private Launcher form;
    private ManualResetEventSlim closed;

    public LauncherTests()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Preferences))
            foreach (string name in new[] { "DatFolder", "AutomaticUpdates" }) remembered[name] = key.GetValue(name);
        Directory.CreateDirectory(Cache);
        // Snapshot of the cache, so Dispose and the cancel test can tell which files appeared
        // during the test.
        cached = Directory.GetFiles(Cache);
    }

    public void Dispose()
    {
        // Close runs on the UI thread, and waiting on closed lets Application.Run return, which
        // frees the shared thread for the next test's queued launcher.
        if (!closed.IsSet) { On(() => { form.Close(); return true; }); closed.Wait(); }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Preferences))
            foreach (var saved in remembered)
                if (saved.Value == null) key.DeleteValue(saved.Key, false); else key.SetValue(saved.Key, saved.Value);
        foreach (string file in Directory.GetFiles(Cache).Except(cached)) File.Delete(file);
    }

    private static BlockingCollection<Action> StartUi()
    {
        var queue = new BlockingCollection<Action>();
        // One consumer runs queued actions in order, and Application.Run blocks it until the form
        // closes, so a second launcher can only start after the first is closed. As a background
        // thread it does not keep the test process alive.
        var thread = new Thread(() => { foreach (Action run in queue.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        // WinForms needs a single-threaded apartment on the thread that owns its forms.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    private void Start(string datFolder, int automaticUpdates)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Preferences)) {
            // Both preferences are in the registry before the queued action constructs the
            // Launcher.
            key.SetValue("DatFolder", datFolder);
            key.SetValue("AutomaticUpdates", automaticUpdates);
        }
        var shown = new ManualResetEventSlim();
        closed = new ManualResetEventSlim();
        // closed is set only after Application.Run returns, that is, once the window has closed.
        Ui.Add(() => { form = new Launcher(); form.Shown += (s, e) => shown.Set(); Application.Run(form); closed.Set(); });
        // Waits at most 30 seconds for the window. form is assigned on the UI thread before Shown
        // can fire, so the helpers may use it once this returns.
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
    }

    private T On<T>(Func<T> action)
    {
        // Invoke runs the delegate on the form's thread and blocks until it finishes; the result
        // comes back as object, hence the cast.
        return (T)form.Invoke(action);
    }

    private static Control Find(Control parent, string text)
    {
        // Depth-first: each child is tested before its own children, and the first control whose
        // Text starts with the given prefix wins; null means no match anywhere below parent.
        foreach (Control child in parent.Controls) {
            if (child.Text.StartsWith(text)) return child;
            Control found = Find(child, text);
            if (found != null) return found;
        }
        return null;
    }

    private void Click(string text)
    {
        On(() => { ((Button)Find(form, text)).PerformClick(); return true; });
    }

    private bool Shows(string text)
    {
        return On(() => Find(form, text) != null);
    }

    private static void WaitFor(Func<bool> done)
    {
        // Polls every 100 ms and fails the test once 60 seconds pass without done returning true.
        for (Stopwatch watch = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Timed out.");
    }

    private static string[] Started()
    {
        // No log yet means nothing was started. Tests count the lines before acting and skip them,
        // so entries from earlier runs are ignored.
        return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0];
    }

    [Fact]
    public void PlayStartsGameWithDatFolderAndReturns()
    {
        // The folder name holds a space and a fresh GUID, so the expected argument checks quoting
        // and cannot match an older log line.
        string dat = Path.Combine(Path.GetTempPath(), "AC2 data " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dat);
        foreach (string name in new[] { "portal.dat", "cell_1.dat", "local_English.dat" }) File.WriteAllText(Path.Combine(dat, name), "");
        int before = Started().Length;
        Start(dat, 0);
        Click("Play");
        // Right after Play the window is hidden; it should return, showing "Ready to play.", once
        // the started game process exits.
        Assert.False(On(() => form.Visible));
        WaitFor(() => Shows("Ready to play."));
        Assert.True(On(() => form.Visible));
        // The whole -AC2DatDir=... argument, including the spaced path, must sit inside one pair
        // of quotes.
        Assert.Contains(Started().Skip(before), line => line.Contains("AC2Unreal-Win64-Shipping.exe")
            && line.Contains("-SaveToUserDir \"-AC2DatDir=" + dat + "\""));
        Directory.Delete(dat, true);
    }

    [Fact]
    public void AutomaticUpdateClearsOldInstallersAndHandsOver()
    {
        string old = Path.Combine(Cache, "AC2-update-old.exe"), fresh = Path.Combine(Cache, "AC2-update-fresh.exe");
        File.WriteAllText(old, "");
        // Back-dated two days, this file should be deleted, while the one just written should
        // survive.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        File.WriteAllText(fresh, "");
        int before = Started().Length;
        Start("", 1);
        // With automatic updates set to 1, the launcher must close itself within 60 seconds
        // without any click.
        Assert.True(closed.Wait(TimeSpan.FromSeconds(60)));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        // The installer's command line must end with the silent switches and a /DIR pointing at
        // this test run's base directory.
        WaitFor(() => Started().Skip(before).Any(line => line.Contains("AC2-update-")
            && line.EndsWith("/SILENT /NORESTART /AC2RESTART /DIR=" + AppDomain.CurrentDomain.BaseDirectory)));
    }

    [Fact]
    public void CancelDuringCountdownDiscardsInstaller()
    {
        Start("", 1);
        WaitFor(() => Shows("Verified."));
        Click("Cancel update");
        WaitFor(() => Shows("Update cancelled."));
        // Cancelling must leave no new file in the update cache.
        Assert.Empty(Directory.GetFiles(Cache).Except(cached));
    }
}
