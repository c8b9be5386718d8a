/*
 * Runs FastExplorerSetup.exe, and the Uninstall.exe it installs, as child processes under Mono,
 * then checks exit codes, installed files and the per-user uninstall registry entry. Each test
 * gets a fresh temp folder and a cleared uninstall key from the constructor, and Dispose clears
 * both again. Silent runs pass /S so no dialog can block them, while the interactive test drives
 * the uninstaller's dialogs with xdotool. Embedded reads the exe bundled inside the setup assembly
 * so the installed copy can be compared byte for byte.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// One class, so the tests that share the fixed registry key never run in parallel.
public class SetupTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FastExplorer";
    static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FastExplorerSetup.exe");
    /// <summary>
    /// The Guid in the name gives every test instance its own folder, so leftovers from one test
    /// never reach another.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "fe-test-" + Guid.NewGuid().ToString("N"));

    public SetupTests()
    {
        Directory.CreateDirectory(root);
        // Passing false means no exception when the key is absent; clearing it first keeps an
        // entry from an earlier run from satisfying the registry checks.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Directory.Delete(root, true);
    }

    // Starts an exe under Mono as a user would; a dialog would keep it from exiting in time.
    static int Run(string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes so a path with a space, such as the "Fast
        // Explorer" folder, arrives as one argument.
        using (var p = Process.Start(new ProcessStartInfo("mono",
            "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        { UseShellExecute = false }))
        {
            // On timeout the process is killed before the test fails, so it does not outlive the
            // test.
            if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("still running: a dialog is open"); }
            return p.ExitCode;
        }
    }

    // Waits for a dialog's button, found by its own window name, then runs the xdotool action on it.
    static void OnButton(string button, string action)
    {
        // --sync makes xdotool wait until a visible window whose name matches the button text
        // exactly (anchored by ^ and $), and %1 in the action refers to that first match; an empty
        // action only waits.
        using (var p = Process.Start(new ProcessStartInfo("xdotool",
            "search --sync --onlyvisible --name ^" + button + "$ " + action) { UseShellExecute = false }))
            if (!p.WaitForExit(30000)) { p.Kill(); Assert.Fail("no " + button + " button"); }
    }

    static byte[] Embedded()
    {
        // Loads the setup assembly to read its manifest resource named FastExplorer.exe.
        using (var s = Assembly.LoadFrom(SetupExe).GetManifestResourceStream("FastExplorer.exe"))
        using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    static string Value(string name)
    {
        // Yields null when either the key or the value is missing, so Assert.Null covers both
        // cases.
        using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            return k?.GetValue(name)?.ToString();
    }

    [Fact]
    public void SilentInstallWritesFilesAndEntry()
    {
        var dir = Path.Combine(root, "Fast Explorer");
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + dir, "/noshortcut"));

        Assert.Equal(Embedded(), File.ReadAllBytes(Path.Combine(dir, "FastExplorer.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        Assert.Equal("빠른 탐색기", Value("DisplayName"));
        Assert.Equal(dir, Value("InstallLocation"));
        Assert.Equal("\"" + dir + "/Uninstall.exe\" /uninstall", Value("UninstallString"));
        Assert.EndsWith("/S", Value("QuietUninstallString"));
        // EstimatedSize must equal the total size of the files directly in the folder in whole
        // kilobytes, rounded down: 5000 bytes in all gives 4.
        long bytes = 0;
        foreach (var f in Directory.GetFiles(dir)) bytes += new FileInfo(f).Length;
        Assert.Equal((bytes / 1024).ToString(), Value("EstimatedSize"));
    }

    [Fact]
    public void NoRegistryWritesNoEntry()
    {
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + root, "/noshortcut", "/noregistry"));
        Assert.Null(Value("DisplayName"));
    }

    [Fact]
    public void ReinstallDeletesOldFilesAndWritesExeAnew()
    {
        var exe = Path.Combine(root, "FastExplorer.exe");
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + root, "/noshortcut", "/noregistry"));
        // Altering the exe and adding a .old-1 file checks that a reinstall deletes such leftovers
        // and writes the exe again.
        File.WriteAllText(exe, "changed");
        File.WriteAllText(exe + ".old-1", "left by an update");

        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + root, "/noshortcut", "/noregistry"));
        Assert.False(File.Exists(exe + ".old-1"));
        Assert.Equal(Embedded(), File.ReadAllBytes(exe));
    }

    [Fact]
    public void FolderThatCannotBeMadeExitsOneWithoutDialog()
    {
        // A plain file at the target path means the folder cannot be made; a dialog there would
        // show up as a timeout in Run.
        var file = Path.Combine(root, "file");
        File.WriteAllText(file, "");
        Assert.Equal(1, Run(SetupExe, "/S", "/dir=" + file, "/noshortcut"));
    }

    [Fact]
    public void UninstallRemovesEntryAndFolder()
    {
        var dir = Path.Combine(root, "Fast Explorer");
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + dir, "/noshortcut"));

        Assert.Equal(0, Run(Path.Combine(dir, "Uninstall.exe"), "/uninstall", "/S"));
        Assert.Null(Value("DisplayName"));
        // Polls up to 100 times at 100 ms, about 10 seconds, because the folder may vanish only
        // after Uninstall.exe has exited.
        for (var i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void UninstallLeavesAnotherInstallsEntry()
    {
        var mine = Path.Combine(root, "mine");
        var other = Path.Combine(root, "other");
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + mine, "/noshortcut"));
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + other, "/noshortcut"));

        Assert.Equal(0, Run(Path.Combine(mine, "Uninstall.exe"), "/uninstall", "/S"));
        // Both installs write the same key, so after uninstalling the first, the entry must still
        // describe the second.
        Assert.Equal(other, Value("InstallLocation"));
    }

    [Fact]
    public void InteractiveUninstallDeletesFolderOnlyAfterLastMessage()
    {
        var dir = Path.Combine(root, "app");
        Assert.Equal(0, Run(SetupExe, "/S", "/dir=" + dir, "/noshortcut", "/noregistry"));
        using (var p = Process.Start(new ProcessStartInfo("mono",
            "\"" + Path.Combine(dir, "Uninstall.exe") + "\" /uninstall") { UseShellExecute = false }))
        {
            try
            {
                // Clicks Yes to confirm; the next call only waits for the OK of the message that
                // follows.
                OnButton("Yes", "mousemove --window %1 5 5 click 1");
                OnButton("OK", "");
                // Uninstall.exe still runs while "제거했어요." is open, so its folder must still be there.
                Thread.Sleep(3000);
                Assert.True(Directory.Exists(dir));
                // Dismissing that last message lets the uninstaller finish, and it must then exit
                // with 0.
                OnButton("OK", "mousemove --window %1 5 5 click 1");
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            finally { if (!p.HasExited) p.Kill(); }
        }
        for (var i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
    }
}
