using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// 설치·제거 프로그램이에요. 이 파일 하나가 설치 프로그램(FastExplorerSetup.exe)이 돼요.
/// 껍데기만 들어 있고 실제 프로그램(FastExplorer.exe)은 빌드할 때 끼워 넣어요.
/// 설치할 때 그 파일을 쓰고, 바로 가기를 만들고, 프로그램 제거 목록에 올려요.
/// </summary>
static class Setup
{
    const string AppName = "빠른 탐색기";
    const string Version = "1.0.0";
    const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FastExplorer";
    const string ShortcutName = "빠른 탐색기.lnk";

    static bool silent;
    static bool noShortcut;
    static bool noRegistry;
    static string installDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "FastExplorer");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string name);

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        var uninstall = false;
        foreach (var raw in args)
        {
            // Switches are matched on a lowercased copy, but the /dir= value is cut from the raw
            // argument so the path keeps its case. Unknown switches are ignored.
            var a = raw.ToLowerInvariant();
            if (a == "/uninstall") uninstall = true;
            else if (a == "/s" || a == "/silent") silent = true;
            else if (a.StartsWith("/dir=")) installDir = raw.Substring(5).Trim('"');
            else if (a == "/noshortcut") noShortcut = true;
            else if (a == "/noregistry") noRegistry = true;
        }
        // Uninstall.exe로 호출되면 그 파일이 있는 곳이 설치 위치예요.
        var self = Assembly.GetExecutingAssembly().Location;
        // When run as Uninstall.exe, its own folder overrides any /dir= given on the command line.
        if (uninstall && Path.GetFileName(self).Equals("Uninstall.exe",
            StringComparison.OrdinalIgnoreCase)) installDir = Path.GetDirectoryName(self);
        try { return uninstall ? Uninstall() : Install(); }
        catch (Exception e)
        {
            if (!silent) MessageBox.Show(e.Message, "빠른 탐색기 설치",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exit codes: 0 means done, 1 means an error occurred, 2 means the user declined.
            return 1;
        }
    }

    static int Install()
    {
        if (!silent && MessageBox.Show(
            "빠른 탐색기를 설치할까요?\n\n" +
            "설치 위치: " + installDir + "\n" +
            "바탕 화면과 시작 메뉴에 바로 가기를 만들어요.\n" +
            "(관리자 권한은 필요 없어요)",
            "빠른 탐색기 설치", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes) return 2;

        Directory.CreateDirectory(installDir);
        // 이전에 밀어 둔 파일이 있으면 지워요. 못 지워도 지나가요.
        foreach (var old in Directory.GetFiles(installDir, "*.old-*"))
            try { File.Delete(old); } catch { }

        var dest = Path.Combine(installDir, "FastExplorer.exe");
        // 실행 중이면 지우지 못해요 — 그때는 기존 파일을 옆으로 밀어 두고
        // 다음 설치 때 지워요. 그래야 업데이트가 "파일을 쓸 수 없음"으로 안 멈춰요.
        if (File.Exists(dest))
        {
            try { File.Delete(dest); }
            catch { File.Move(dest, dest + ".old-" + DateTime.Now.Ticks); }
        }
        using (var src = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("FastExplorer.exe"))
        using (var f = File.Create(dest)) src.CopyTo(f);

        var uninstaller = Path.Combine(installDir, "Uninstall.exe");
        var selfPath = Assembly.GetExecutingAssembly().Location;
        // When this runs from the installed Uninstall.exe, it would copy onto itself, so the copy
        // is skipped.
        if (!string.Equals(Path.GetFullPath(selfPath), Path.GetFullPath(uninstaller),
            StringComparison.OrdinalIgnoreCase))
            try { File.Copy(selfPath, uninstaller, true); } catch { }

        if (!noShortcut)
        {
            CreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName), dest);
            CreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName), dest);
        }
        if (!noRegistry) Register(dest, uninstaller);

        // Silent installs skip both the search-tool offer and the launch prompt.
        if (silent) return 0;

        // 빠르게 찾을 도구가 없으면 어디서 받는지 알려줘요.
        OfferEverything();

        if (MessageBox.Show("설치가 끝났어요. 지금 실행할까요?", "빠른 탐색기 설치",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            Process.Start(dest);
        return 0;
    }

    /// <summary>바로 가기 파일을 만들어요 (WScript.Shell).</summary>
    static void CreateShortcut(string path, string target)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.IconLocation = target + ",0";
        link.Description = "Everything 검색이 붙은 파일 탐색기";
        link.Save();
    }

    /// <summary>바로 가기가 가리키는 곳을 읽어요 — 엉뚱한 파일을 지우지 않으려고.</summary>
    static string ShortcutTarget(string path)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(path);
            return (string)link.TargetPath;
        }
        catch { return null; }
    }

    static void Register(string exe, string uninstaller)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", AppName);
            k.SetValue("InstallLocation", installDir);
            // The path is quoted so an install folder with spaces still parses as one argument.
            k.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /S");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in KB and counts only top-level files. For example, 3,145,728 bytes
            // becomes 3072. This runs after the copy, so the exe is included.
            var size = Directory.GetFiles(installDir).Sum(f => new FileInfo(f).Length) / 1024;
            k.SetValue("EstimatedSize", (int)size, RegistryValueKind.DWord);
        }
    }

    /// <summary>Everything이 이미 설치돼 있는지(실행 중이거나 설치 폴더가 보이면) 봐요.</summary>
    static bool EverythingInstalled()
    {
        // A running instance counts as installed even if it lives outside the folders checked
        // below.
        if (FindWindow("EVERYTHING_TASKBAR_NOTIFICATION", null) != IntPtr.Zero) return true;
        foreach (var baseDir in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
        })
            if (!string.IsNullOrEmpty(baseDir) &&
                File.Exists(Path.Combine(baseDir, "Everything", "Everything.exe"))) return true;
        return false;
    }

    /// <summary>빠른 검색 프로그램(Everything)이 없으면 설치를 도와줘요.</summary>
    static void OfferEverything()
    {
        if (EverythingInstalled()) return;
        var r = MessageBox.Show(
            "빠른 검색에는 무료 프로그램 Everything이 필요해요.\n" +
            "이 PC에는 Everything이 없어요. 지금 같이 설치할까요?\n\n" +
            "(설치하지 않아도 폴더 보기는 되지만, 검색이 느려요)",
            "빠른 탐색기 설치", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        try
        {
            // Shell execute lets "winget" be found on the path. A non-zero exit, or a failure to
            // start, falls through to the manual download page.
            var p = Process.Start(new ProcessStartInfo("winget",
                "install --id voidtools.Everything -e --accept-source-agreements --accept-package-agreements")
            { UseShellExecute = true });
            p.WaitForExit();
            if (p.ExitCode == 0) return;
        }
        catch { }
        MessageBox.Show("Everything을 자동으로 설치하지 못했어요.\n열리는 페이지에서 직접 받아 설치해 주세요.",
            "빠른 탐색기 설치", MessageBoxButtons.OK, MessageBoxIcon.Information);
        try { Process.Start("https://www.voidtools.com/ko-kr/downloads/"); } catch { }
    }

    static int Uninstall()
    {
        if (!silent && MessageBox.Show("빠른 탐색기를 제거할까요?", "빠른 탐색기 제거",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 2;
        // The trailing backslash is trimmed so "C:\X\" and "C:\X" compare equal. The prefix checks
        // then append exactly one backslash.
        var root = Path.GetFullPath(installDir).TrimEnd('\\');
        // 이 설치가 실행해 둔 것만 끝내요 — 다른 곳에 깔린 같은 이름 프로그램은 그대로 둬요.
        foreach (var p in Process.GetProcessesByName("FastExplorer"))
        {
            try
            {
                // Matching on root plus "\" keeps a sibling folder such as "FastExplorer2" from
                // matching. Processes whose module can't be read throw, and the catch skips them.
                if (!p.MainModule.FileName.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase)) continue;
                p.CloseMainWindow();
                // The app gets 3 seconds to close its window before it is killed.
                if (!p.WaitForExit(3000)) p.Kill();
            }
            catch { }
        }
        // 바로 가기는 이 설치가 가리키는 것만 지워요 — 다른 곳에 깐 걸 지우지 않게.
        foreach (var dir in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            var lnk = Path.Combine(Environment.GetFolderPath(dir), ShortcutName);
            var target = File.Exists(lnk) ? ShortcutTarget(lnk) : null;
            if (target != null && target.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase))
                try { File.Delete(lnk); } catch { }
        }
        // 설치 위치가 이 프로그램의 것일 때만 기록을 지워요 (다른 설치를 지우지 않도록).
        using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            var loc = k?.GetValue("InstallLocation") as string;
            // If the key is missing, k is null and nothing is deleted. The false argument also
            // keeps the delete from throwing when the key is already gone.
            if (loc != null && string.Equals(Path.GetFullPath(loc).TrimEnd('\\'), root,
                StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
        // 안내 창이 떠 있는 동안엔 Uninstall.exe가 아직 돌고 있으니, 안내를 닫은 뒤에 지우기 시작해요.
        if (!silent) MessageBox.Show("제거했어요.", "빠른 탐색기 제거",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // 지금 실행 중인 Uninstall.exe·FastExplorer.exe는 스스로 지울 수 없어서,
        // 프로세스를 끝낸 뒤 잠깐 기다렸다가 폴더를 지워요. 창을 숨긴 cmd로 돌려요.
        // 경로에 %가 있으면 cmd가 환경 변수로 풀어 버리므로 그때는 돌리지 않아요.
        if (root.IndexOf('%') < 0 &&
            (File.Exists(Path.Combine(root, "FastExplorer.exe")) ||
            File.Exists(Path.Combine(root, "Uninstall.exe"))))
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak > nul & rmdir /s /q \"" + root + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        return 0;
    }
}
