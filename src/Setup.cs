/*
 * Installs, verifies and uninstalls the app for the current Windows user. Main picks the mode: a
 * "--verify-package" argument pair unpacks into a fresh folder, an executable named Uninstall.exe
 * removes the install, and otherwise a small dialog runs Install. Install and Verify both unpack
 * the embedded zip with Extract and create .lnk files with Shortcut through the WScript.Shell COM
 * object. The marker file written last by Extract is the state they share: Install will not
 * overwrite a folder without it, and Uninstall and its cleanup script delete only when it is
 * there. CheckRunning must pass before files are replaced or removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup
{
    private const string Product = "Desktop Notes";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopNotes";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Every install, running check and uninstall resolves against this one per-user path, and the
    /// registry work goes under HKEY_CURRENT_USER.
    /// </summary>
    private static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "DesktopNotes");

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Verify mode is tested before the 64-bit check and the uninstaller name check, so it
            // runs even when this executable is named Uninstall.exe.
            if (args.Length == 2 && args[0] == "--verify-package")
            {
                Verify(args[1]);
                return 0;
            }
            if (!Environment.Is64BitOperatingSystem) throw new Exception("This package requires 64-bit Windows 10 or Windows 11.");
            // Only the file name is compared, ignoring case, so any folder holding an
            // Uninstall.exe copy reaches Uninstall, which then checks the folder itself.
            if (string.Equals(Path.GetFileName(Application.ExecutablePath), "Uninstall.exe", StringComparison.OrdinalIgnoreCase)) { Uninstall(); return 0; }
            using (Form form = new Form())
            {
                form.Text = "Install Desktop Notes";
                form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                form.ClientSize = new Size(470, 235);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                Label text = new Label { Left = 20, Top = 20, Width = 430, Height = 85,
                    Text = "Simple sticky notes for your Windows desktop.\n\nInstalls for your Windows account, with desktop and Start menu shortcuts. Uses the .NET Framework included with current Windows." };
                CheckBox startup = new CheckBox { Left = 20, Top = 112, Width = 400, Text = "Start notes when I sign in (optional)" };
                CheckBox launch = new CheckBox { Left = 20, Top = 145, Width = 400, Text = "Open Desktop Notes after installation", Checked = true };
                Button install = new Button { Left = 335, Top = 190, Width = 110, Text = "Install" };
                form.Controls.AddRange(new Control[] { text, startup, launch, install });
                // The button is disabled so a second click cannot start a parallel install, and it
                // is re-enabled on failure so the user can retry. The form closes only on success,
                // after the optional launch from Target.
                install.Click += delegate
                {
                    try
                    {
                        install.Enabled = false;
                        Install(startup.Checked);
                        MessageBox.Show(form, "Desktop Notes is installed.\nUse the yellow note icon in the notification area for options.", Product);
                        if (launch.Checked) Process.Start(Path.Combine(Target, "DesktopNotes.exe"));
                        form.Close();
                    }
                    catch (Exception ex) { install.Enabled = true; MessageBox.Show(form, ex.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };
                Application.Run(form);
            }
            return 0;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }

    /// <summary>
    /// A process blocks only when its executable path matches the one in folder, so an instance run
    /// from elsewhere does not count. If MainModule cannot be read (Win32Exception), it refuses
    /// instead of guessing, and each Process object is disposed.
    /// </summary>
    private static void CheckRunning(string folder)
    {
        foreach (Process p in Process.GetProcessesByName("DesktopNotes"))
            using (p)
            {
                try { if (string.Equals(p.MainModule.FileName, Path.Combine(folder, "DesktopNotes.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Desktop Notes is running. Choose Exit from its tray menu, then try again."); }
                catch (Win32Exception) { throw new InvalidOperationException("Close Desktop Notes before continuing."); }
            }
    }

    /// <summary>
    /// Entries are written in archive order, and File.Create overwrites existing files. A bad entry
    /// stops extraction with earlier files already written, and the marker is written only after
    /// every entry succeeds.
    /// </summary>
    private static void Extract(string destination)
    {
        Directory.CreateDirectory(destination);
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (stream == null) throw new Exception("Installer payload is missing.");
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // The trailing separator matters: for destination C:\A, the entry "../x.dll"
                // resolves to C:\x.dll, and "../AB/y" resolves to C:\AB\y. Neither starts with
                // "C:\A\", so both throw.
                string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid package path.");
                    // Zip directory entries end in "/". Other entries get their parent folder
                    // created first, because an archive may list a file without its folder.
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(path);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (Stream input = entry.Open()) using (FileStream output = File.Create(path)) input.CopyTo(output);
                    }
                }
            }
        }
        // The uninstall script compares this exact text, so the two must change together.
        File.WriteAllText(Path.Combine(destination, ".desktopnotes-install"), "DesktopNotes-v1");
    }

    private static void Shortcut(string path, string exe, string arguments)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The shortcut object is late-bound, so every property is set by name through
        // InvokeMember.
        Type shellType = Type.GetType("Mono.Runtime") != null ? Type.GetType("WScript.Shell") : Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object link = null;
        try
        {
            link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
            linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
            // The working directory is the executable's folder, and the icon is resource index 0
            // of that executable.
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
            linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally
        {
            // The finally releases both COM objects even when a property set throws. link stays
            // null if CreateShortcut itself failed.
            if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The steps run in order: running check, folder ownership check, extract, three shortcuts,
    /// uninstall entry, Run value. A failure partway leaves earlier steps done. Once extraction has
    /// finished, the marker lets a retry or reinstall pass the ownership check.
    /// </summary>
    private static void Install(bool startup)
    {
        CheckRunning(Target);
        if (Directory.Exists(Target) && !File.Exists(Path.Combine(Target, ".desktopnotes-install")))
            throw new Exception("The installation folder already exists and is not a Desktop Notes installation. No files were changed.");
        Extract(Target);
        string exe = Path.Combine(Target, "DesktopNotes.exe");
        string uninstaller = Path.Combine(Target, "Uninstall.exe");
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop Notes.lnk"), exe, "");
        Shortcut(Path.Combine(programs, "Desktop Notes.lnk"), exe, "");
        Shortcut(Path.Combine(programs, "Uninstall Desktop Notes.lnk"), uninstaller, "");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", "1.3.0");
            key.SetValue("Publisher", "Desktop Notes (independent app)");
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", Target);
            key.SetValue("UninstallString", "\"" + uninstaller + "\"");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes: 3,500,000 bytes / 1024 gives 3417.
            key.SetValue("EstimatedSize", (int)(FolderSize(Target) / 1024), RegistryValueKind.DWord);
        }
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            string existing = run.GetValue("DesktopNotes") as string;
            // An existing Run value is rewritten even when the box is unchecked, so a reinstall
            // keeps an earlier startup choice with a fresh path. Unchecking never removes it.
            if (startup || existing != null) run.SetValue("DesktopNotes", "\"" + exe + "\"");
        }
    }

    /// <summary>
    /// Recurses into subfolders and counts every file, the marker included.
    /// </summary>
    private static long FolderSize(string folder)
    {
        long size = 0;
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) size += new FileInfo(file).Length;
        return size;
    }

    /// <summary>
    /// Requiring a folder that does not exist yet keeps leftovers from hiding a missing payload
    /// file. Nothing here touches the registry or Target.
    /// </summary>
    private static void Verify(string destination)
    {
        string target = Path.GetFullPath(destination);
        if (Directory.Exists(target)) throw new Exception("Verification requires a new empty destination.");
        Extract(target);
        foreach (string file in new[] { "DesktopNotes.exe", "Uninstall.exe", "StickyNote.ico" })
            if (!File.Exists(Path.Combine(target, file))) throw new Exception("Missing package file: " + file);
        Shortcut(Path.Combine(target, "verification-shortcut.lnk"), Path.Combine(target, "DesktopNotes.exe"), "");
        string app = Path.Combine(target, "DesktopNotes.exe");
        ProcessStartInfo info = new ProcessStartInfo(app, "--verify-tray-icon \"" + Path.Combine(target, "tray-preview.png") + "\"");
        // EnvironmentVariables only reaches the child when UseShellExecute is false.
        info.UseShellExecute = false; info.EnvironmentVariables["DOTNET_ROOT"] = Path.Combine(target, "no-global-runtime");
        // After 15 seconds the app is killed and verification fails. A clean exit still needs the
        // preview image checked below.
        using (Process p = Process.Start(info)) { if (!p.WaitForExit(15000)) { p.Kill(); throw new Exception("Icon verification timed out. Close other Desktop Notes instances and retry."); } if (p.ExitCode != 0) throw new Exception("Application verification failed."); }
        if (!File.Exists(Path.Combine(target, "tray-preview.png"))) throw new Exception("Tray icon preview was not produced; close other Desktop Notes instances.");
        File.WriteAllText(Path.Combine(target, "verification.txt"), "PASS: embedded payload extracted; compact application files present; shortcut created; compact app loaded actual tray icon. No real installation, startup, or uninstall registration performed.");
    }

    private static void Uninstall()
    {
        // BaseDirectory ends with a separator, so it is trimmed before the exact comparison with
        // Target.
        if (!string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), Target, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Run the uninstaller from the installed Desktop Notes folder.");
        if (!File.Exists(Path.Combine(Target, ".desktopnotes-install"))) throw new Exception("Installation marker is missing. No files were removed.");
        // Answering No returns before anything is changed.
        if (MessageBox.Show("Uninstall Desktop Notes?\nYour saved notes will be kept.", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        CheckRunning(Target);
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
        {
            string value = run == null ? null : run.GetValue("DesktopNotes") as string;
            // The Run value is deleted only when it contains this install's executable path, so a
            // value pointing elsewhere is kept.
            if (value != null && value.IndexOf(Path.Combine(Target, "DesktopNotes.exe"), StringComparison.OrdinalIgnoreCase) >= 0)
                run.DeleteValue("DesktopNotes", false);
        }
        // Passing false means a missing uninstall key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product);
        foreach (string shortcut in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop Notes.lnk"),
            Path.Combine(programs, "Desktop Notes.lnk"), Path.Combine(programs, "Uninstall Desktop Notes.lnk") })
            if (File.Exists(shortcut)) File.Delete(shortcut);
        // The Start menu folder is removed only when empty, so files that other code put there
        // stay.
        if (Directory.Exists(programs) && Directory.GetFileSystemEntries(programs).Length == 0) Directory.Delete(programs);
        // Files are deleted by a separate script because this process runs from inside Target. The
        // GUID keeps repeated runs from sharing one script name.
        string script = Path.Combine(Path.GetTempPath(), "DesktopNotes-remove-" + Guid.NewGuid().ToString("N") + ".ps1");
        // Doubling single quotes keeps the path inside the PowerShell single-quoted literal: a'b
        // becomes 'a''b'.
        string safeTarget = Target.Replace("'", "''");
        string scriptText =
            "$ErrorActionPreference='Stop'\n" +
            "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue\n" +
            "$target='" + safeTarget + "'\n" +
            "if ((Test-Path -LiteralPath (Join-Path $target '.desktopnotes-install')) -and ((Get-Content -LiteralPath (Join-Path $target '.desktopnotes-install') -Raw).Trim() -eq 'DesktopNotes-v1')) { Remove-Item -LiteralPath $target -Recurse -Force }\n" +
            "Remove-Item -LiteralPath $PSCommandPath -Force\n";
        File.WriteAllText(script, scriptText);
        // The script runs hidden without a profile, and the execution policy is bypassed for this
        // one file. The process is not waited for.
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        MessageBox.Show("Desktop Notes has been unregistered. Application files will be removed when this window closes.\nYour notes are kept in %LOCALAPPDATA%\\DesktopNotes.", Product);
    }
}
