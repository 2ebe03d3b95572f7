/*
 * Installs or removes a per-user Windows application whose files come from a zip archive embedded
 * in this assembly. Main reads the switches: uninstall takes precedence, a silent install runs
 * PerformInstall with no progress callback and then starts the installed exe, and otherwise a WPF
 * window is shown with the --capture value. PerformInstall stops running instances, extracts the
 * archive while rejecting entries that resolve outside the target folder, copies the running
 * assembly in as Uninstall.exe, then writes HKCU values and shortcuts through SetReg and
 * CreateShortcut. The InstallDir value written there is what GetSavedOrDefaultDir reads back, so
 * later silent installs and RunUninstall act on the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AuraGraphiteStudioInstaller
{
    /// <summary>AURA Graphite studio ai — автоустановщик (WPF, без внешних зависимостей).</summary>
    public static class Program
    {
        /// <summary>
        /// Written to the Version and DisplayVersion registry values; DisplayName carries its own
        /// literal version text.
        /// </summary>
        public const string AppVersion = "2.0.0";

        /// <summary>
        /// WPF's Application and MessageBox need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool silent = false;
            bool uninstall = false;
            string capture = "";
            // Null arguments become empty and unknown ones are ignored. --capture consumes the
            // following argument, and is ignored when it comes last. For example, ["--capture",
            // "x", "/s"] gives capture "x" and silent true.
            for (int i = 0; i < args.Length; i++)
            {
                var a = (args[i] ?? "").Trim();
                if (a.Equals("/S", StringComparison.OrdinalIgnoreCase) || a.Equals("--silent", StringComparison.OrdinalIgnoreCase)) silent = true;
                else if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("/U", StringComparison.OrdinalIgnoreCase)) uninstall = true;
                else if (a.Equals("--capture", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) capture = args[++i];
            }

            // With /S as well, no confirmation or final message box is shown; this is the form
            // that QuietUninstallString writes.
            if (uninstall) { RunUninstall(!silent); return; }

            if (silent)
            {
                // Reusing the saved folder makes a repeat silent install overwrite the existing
                // copy in place.
                var dir = GetSavedOrDefaultDir();
                try
                {
                    // Silent mode passes no progress callback and shows no error; a failure,
                    // including a missing payload or a rejected archive path, sets exit code 1.
                    PerformInstall(dir, null);
                    // The app is started only if the payload supplied it, with the same
                    // --minimized flag as the Run entry.
                    var exe = Path.Combine(dir, "AURAGraphiteStudio.exe");
                    if (File.Exists(exe))
                        Process.Start(new ProcessStartInfo { FileName = exe, Arguments = "--minimized", UseShellExecute = true });
                }
                catch { Environment.ExitCode = 1; /* тихий режим */ }
                return;
            }

            var app = new Application();
            app.Run(new InstallerWindow(capture));
        }

        public static string GetSavedOrDefaultDir()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\AURA\GraphiteStudio"))
                {
                    if (k != null)
                    {
                        var v = Convert.ToString(k.GetValue("InstallDir") ?? "").Trim();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AURA", "GraphiteStudio", "app");
        }

        /// <summary>Распаковывает встроенный payload.zip в installDir и прописывает реестр/ярлыки/автозапуск.</summary>
        public static void PerformInstall(string installDir, Action<int, string> progress)
        {
            // The percentages are fixed milestones, not measured work; the wrapper lets every step
            // call P even when progress is null.
            Action<int, string> P = (p, m) => { if (progress != null) progress(p, m); };

            P(10, "Остановка предыдущего экземпляра AURA Graphite…");
            // A running copy would lock the files about to be overwritten. Each copy is asked to
            // close, is killed after 1.5 s, and then gets up to 3 s to exit; errors from processes
            // that are already gone are ignored.
            foreach (var proc in Process.GetProcessesByName("AURAGraphiteStudio"))
            {
                try { proc.CloseMainWindow(); if (!proc.WaitForExit(1500)) { proc.Kill(); proc.WaitForExit(3000); } }
                catch { }
            }

            P(25, "Подготовка папки установки…");
            Directory.CreateDirectory(installDir);
            // The root ends in exactly one separator, so the prefix check cannot accept a sibling
            // folder: with root C:\x\app\, a path under C:\x\app2\ fails StartsWith.
            string targetRoot = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            P(52, "Распаковка AURA GRAPHITE studio ai и движка ИИ…");
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                // With no resource the exception propagates, and in silent mode this becomes exit
                // code 1.
                if (s == null) throw new InvalidOperationException("Встроенный архив payload.zip не найден.");
                using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Entries whose FullName ends in a slash have an empty Name and are
                        // directory markers.
                        if (string.IsNullOrEmpty(entry.Name)) continue; // папка — пропускаем
                        // Leading separators are trimmed so Path.Combine does not treat the entry
                        // as rooted at the drive.
                        string rel = entry.FullName.Replace('/', '\\').TrimStart('\\');
                        // The match applies anywhere in the relative path, so whole cache subtrees
                        // are skipped.
                        if (rel.IndexOf("__pycache__", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // GetFullPath collapses "..", so an entry such as "../x" resolves outside
                        // the root and throws; files already extracted stay on disk.
                        string dest = Path.GetFullPath(Path.Combine(installDir, rel));
                        if (!dest.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Обнаружен небезопасный путь в архиве: " + entry.FullName);
                        var dir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // File.Create overwrites any existing file at dest.
                        using (var es = entry.Open())
                        using (var ds = File.Create(dest)) es.CopyTo(ds);
                    }
                }
            }

            // Скопируем себя как Uninstall.exe (для пункта «Удалить программу»)
            try
            {
                // The comparison skips copying when the installer is already running as the
                // installed Uninstall.exe.
                string me = Assembly.GetExecutingAssembly().Location;
                string uninstDest = Path.Combine(installDir, "Uninstall.exe");
                if (!string.Equals(me, uninstDest, StringComparison.OrdinalIgnoreCase))
                    File.Copy(me, uninstDest, true);
            }
            catch { }

            P(80, "Настройка автозапуска, защиты и ярлыков…");
            string exe = Path.Combine(installDir, "AURAGraphiteStudio.exe");
            string icon = Path.Combine(installDir, "aura_graphite.ico");
            string uninst = Path.Combine(installDir, "Uninstall.exe");

            // Every value goes under HKCU, so no elevation is needed.
            SetReg(@"Software\AURA\GraphiteStudio", "InstallDir", installDir);
            SetReg(@"Software\AURA\GraphiteStudio", "Version", AppVersion);
            // The exe path is quoted so a folder containing spaces still parses when the app is
            // started at logon.
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Run", "AURA_Graphite_Studio", "\"" + exe + "\" --minimized");
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", "DisplayName", "AURA Graphite studio ai 2.0.0");
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", "DisplayVersion", AppVersion);
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", "Publisher", "AURA VeldaVel");
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", "DisplayIcon", icon);
            // Both strings route back into Main's --uninstall and /S handling.
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", "UninstallString", "\"" + uninst + "\" --uninstall");
            SetReg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", "QuietUninstallString", "\"" + uninst + "\" --uninstall /S");

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AURA Graphite Studio");
            // Created first because saving a shortcut into a missing folder would fail.
            Directory.CreateDirectory(programs);

            CreateShortcut(Path.Combine(desktop, "AURA Graphite Studio.lnk"), exe, "", icon, "AURA GRAPHITE studio ai — ИИ-чат, тексты и HD-изображения");
            CreateShortcut(Path.Combine(programs, "AURA Graphite Studio.lnk"), exe, "", icon, "AURA GRAPHITE studio ai");
            CreateShortcut(Path.Combine(programs, "Удалить AURA Graphite Studio.lnk"), uninst, "--uninstall", icon, "Удалить AURA Graphite Studio");

            P(100, "Установка завершена! AURA GRAPHITE studio ai готова к запуску.");
        }

        private static void SetReg(string subKey, string name, string val)
        {
            // CreateSubKey opens or creates the key; unlike the shortcut steps, a failure here is
            // not caught and aborts PerformInstall.
            using (var k = Registry.CurrentUser.CreateSubKey(subKey))
            {
                if (k != null) k.SetValue(name, val, RegistryValueKind.String);
            }
        }

        /// <summary>Создаёт .lnk ярлык через WScript.Shell (COM late-binding, без ссылок на сборки).</summary>
        private static void CreateShortcut(string lnkPath, string target, string args, string ico, string desc)
        {
            try
            {
                // If the ProgID is unavailable, t is null and CreateInstance throws; the catch
                // below skips that shortcut without reporting it.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic sh = Activator.CreateInstance(t);
                dynamic sc = sh.CreateShortcut(lnkPath);
                sc.TargetPath = target;
                sc.Arguments = args ?? "";
                // The shortcut's working directory is the target's own folder.
                sc.WorkingDirectory = Path.GetDirectoryName(target);
                // ",0" selects the first icon in the file; the shortcut keeps its default icon
                // when the file is absent.
                if (System.IO.File.Exists(ico)) sc.IconLocation = ico + ",0";
                sc.Description = desc;
                sc.Save();
            }
            catch { }
        }

        private static void RunUninstall(bool confirm)
        {
            if (confirm)
            {
                var r = System.Windows.MessageBox.Show("Удалить AURA Graphite studio ai?", "Удаление AURA Graphite",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (r != System.Windows.MessageBoxResult.Yes) return;
            }
            // Unlike the install path, the process is killed at once without a close request.
            foreach (var proc in Process.GetProcessesByName("AURAGraphiteStudio"))
                try { proc.Kill(); proc.WaitForExit(3000); } catch { }

            // Read before the key is deleted below; afterwards it would return the default path
            // instead of the saved one.
            string dir = GetSavedOrDefaultDir();
            try
            {
                // Opened writable; passing false makes DeleteValue a no-op when the value is
                // absent.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (k != null) k.DeleteValue("AURA_Graphite_Studio", false);
            }
            catch { }
            // Each step is independent, so one missing key or file does not stop the rest.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AURA_GraphiteStudio", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\AURA\GraphiteStudio", false); } catch { }
            try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AURA Graphite Studio.lnk")); } catch { }
            // The recursive delete also removes the uninstall shortcut inside that folder.
            try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AURA Graphite Studio"), true); } catch { }
            // The final message comes before the delayed cmd starts, so the uninstaller has exited
            // (and Uninstall.exe is no longer locked) when the folder is removed.
            if (confirm)
                System.Windows.MessageBox.Show("AURA Graphite studio ai удалена.", "AURA Graphite", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // удаление файлов приложения — после завершения (через отложенный cmd)
            try
            {
                // The folder is embedded in a quoted cmd line, where a quote would break the
                // quoting and % would expand variables; such folders are left in place. Three
                // pings give about two seconds' delay before rd runs.
                if (dir.IndexOf('"') < 0 && dir.IndexOf('%') < 0)
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/C ping 127.0.0.1 -n 3 > nul & rd /s /q \"" + dir + "\"",
                        // Started outside the install folder (the Start-menu shortcut's working
                        // directory), which could not be removed while cmd stood in it.
                        WorkingDirectory = Path.GetTempPath(),
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    });
            }
            catch { }
        }
    }
}
