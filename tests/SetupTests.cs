/*
 * End-to-end tests for the Desktop Notes installer and uninstaller. Each test drives their windows
 * through xdotool, then checks the files under HOME and the registry values Mono stores as XML. A
 * typical path is Start or Install to launch the program, OnWindow or Answer to respond to its
 * windows, then Exited to check the exit code. State takes a sorted snapshot of the files and
 * registry values, so tests can prove that an action changed nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Runs the built Setup.exe, and the Uninstall.exe that it installs, under Mono on the X display
// named by DISPLAY, each test with HOME in a new folder, and answers their windows with xdotool.
public class SetupTests
{
    private static readonly string[] PayloadFiles = { "DesktopNotes.exe", "Uninstall.exe", "StickyNote.ico" };
    private static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty folder as
    /// HOME.
    /// </summary>
    private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "desktopnotes-test-" + Guid.NewGuid().ToString("N"))).FullName;

    private string Target { get { return Path.Combine(home, ".local", "share", "Programs", "DesktopNotes"); } }

    // Under Mono the Start menu folder is "Desktop Notes" under the working directory, here HOME.
    private string[] Shortcuts
    {
        get
        {
            return new[] { Path.Combine(home, "Desktop", "Desktop Notes.lnk"), Path.Combine(home, "Desktop Notes", "Desktop Notes.lnk"),
                Path.Combine(home, "Desktop Notes", "Uninstall Desktop Notes.lnk") };
        }
    }

    private Process Start(string exe, params string[] args)
    {
        // Every argument, the exe path first, is wrapped in double quotes so that paths containing
        // spaces reach mono as one argument each.
        ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = home };
        // Setting HOME makes Mono keep its registry and the desktop folder inside the test folder
        // instead of the real profile.
        info.EnvironmentVariables["HOME"] = home;
        return Process.Start(info);
    }

    private static void Exited(Process process, int code)
    {
        // Waits up to 60 seconds for the process to exit; a process that is still running fails
        // the test before its exit code is read.
        Assert.True(process.WaitForExit(60000), "still running");
        Assert.Equal(code, process.ExitCode);
    }

    // Waits for the visible window with this exact title, then runs the xdotool commands on it.
    private static void OnWindow(string title, string commands)
    {
        // timeout caps the whole search at 60 seconds, and --sync keeps searching until the window
        // exists. The ^ and $ anchors make the name match exact, %1 is the first matching window,
        // and the sleeps give the window time to settle before the commands and to react after
        // them.
        using (Process xdotool = Process.Start(new ProcessStartInfo("timeout",
            "60 xdotool search --sync --onlyvisible --name \"^" + title + "$\" sleep 0.5 " + commands + " sleep 1") { UseShellExecute = false }))
        {
            xdotool.WaitForExit();
            // Any nonzero exit fails the test, including timeout's 124 when the window never
            // appears.
            Assert.Equal(0, xdotool.ExitCode);
        }
    }

    /// <summary>
    /// Message boxes are titled "Desktop Notes". "Return" presses the default button, and "Tab
    /// Return" moves to the next button first.
    /// </summary>
    private static void Answer(string keys) { OnWindow("Desktop Notes", "windowfocus %1 sleep 0.3 key " + keys); }

    // Ticks or unticks the boxes that differ from their defaults (sign-in off, open on), then clicks Install.
    private Process Install(bool startup, bool launch)
    {
        Process setup = Start(SetupExe);
        // Coordinates are relative to the window. For example, Install(true, true) clicks only the
        // sign-in box at 30,124 and then Install at 390,201.
        OnWindow("Install Desktop Notes", (startup ? "mousemove --window %1 30 124 click 1 sleep 0.3 " : "") +
            (launch ? "" : "mousemove --window %1 30 157 click 1 sleep 0.3 ") + "mousemove --window %1 390 201 click 1");
        return setup;
    }

    private void Installed(bool startup)
    {
        // Passing launch false means no DesktopNotes process is left running after setup.
        Process setup = Install(startup, false);
        Answer("Return");
        Exited(setup, 0);
    }

    private string ValuesFile(string key)
    {
        // This is where Mono stores the values of a CurrentUser key below
        // Software\Microsoft\Windows\CurrentVersion.
        return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key, "values.xml");
    }

    private Dictionary<string, string> Values(string key)
    {
        string file = ValuesFile(key);
        // A missing file counts as an empty key, so tests can assert that values are absent.
        return !File.Exists(file) ? new Dictionary<string, string>()
            : XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
    }

    private string[] State()
    {
        // The .mono folder is left out and replaced by name=value lines for the two keys. Sorting
        // makes snapshots comparable regardless of enumeration order.
        return Directory.GetFileSystemEntries(home, "*", SearchOption.AllDirectories).Where(p => !p.Contains(".mono"))
            .Concat(Values("uninstall/desktopnotes").Concat(Values("run")).Select(v => v.Key + "=" + v.Value)).OrderBy(p => p).ToArray();
    }

    [Fact]
    public void VerifyPackageChecksAFreshExtraction()
    {
        string folder = Path.Combine(home, "verify");
        Exited(Start(SetupExe, "--verify-package", folder), 0);
        foreach (string file in PayloadFiles.Concat(new[] { "verification-shortcut.lnk", "tray-preview.png" }))
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        Assert.Equal("DesktopNotes-v1", File.ReadAllText(Path.Combine(folder, ".desktopnotes-install")));
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "verification.txt")));
    }

    [Fact]
    public void VerifyPackageRefusesAnExistingFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(home, "verify")).FullName;
        Process setup = Start(SetupExe, "--verify-package", folder);
        // The folder already exists, so setup shows a message; it must then exit with 1 and leave
        // the folder empty.
        Answer("Return");
        Exited(setup, 1);
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void InstallWindowInstallsRegistersAndStartsTheApp()
    {
        Process setup = Install(true, true);
        Answer("Return");
        Exited(setup, 0);
        string exe = Path.Combine(Target, "DesktopNotes.exe");
        // pkill -f matches the full command line, and it exits 0 only if it found the running app,
        // which proves the launch box worked.
        using (Process pkill = Process.Start("pkill", "-f \"" + exe + "\"")) { pkill.WaitForExit(); Assert.Equal(0, pkill.ExitCode); }
        foreach (string file in PayloadFiles) Assert.True(File.Exists(Path.Combine(Target, file)), file);
        Assert.Equal("DesktopNotes-v1", File.ReadAllText(Path.Combine(Target, ".desktopnotes-install")));
        Assert.All(Shortcuts, shortcut => Assert.True(File.Exists(shortcut), shortcut));
        Assert.StartsWith(Path.Combine(Target, "Uninstall.exe"), File.ReadAllText(Shortcuts[2]));
        Dictionary<string, string> values = Values("uninstall/desktopnotes");
        Assert.Equal("Desktop Notes", values["DisplayName"]);
        Assert.Equal("1.3.0", values["DisplayVersion"]);
        Assert.Equal(Target, values["InstallLocation"]);
        Assert.Equal("\"" + Path.Combine(Target, "Uninstall.exe") + "\"", values["UninstallString"]);
        // The expected size is the total bytes of the top-level files in Target, divided by 1024
        // with integer division; for example, 150000 bytes gives 146.
        Assert.Equal((Directory.GetFiles(Target).Sum(f => new FileInfo(f).Length) / 1024).ToString(), values["EstimatedSize"]);
        Assert.Equal("\"" + exe + "\"", Values("run")["DesktopNotes"]);
    }

    [Fact]
    public void RunValueIsAbsentUnlessChosenAndKeptOnReinstall()
    {
        Installed(false);
        Assert.False(Values("run").ContainsKey("DesktopNotes"));
        // Plants an old Run value, then checks that a reinstall with sign-in unticked replaces it
        // with the current exe path.
        File.WriteAllText(ValuesFile("run"), "<values><value name=\"DesktopNotes\" type=\"string\">old</value></values>");
        Installed(false);
        Assert.Equal("\"" + Path.Combine(Target, "DesktopNotes.exe") + "\"", Values("run")["DesktopNotes"]);
    }

    [Fact]
    public void InstallRefusesAFolderWithoutTheMarker()
    {
        // The folder exists but has no .desktopnotes-install marker.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Target).FullName, "notes.txt"), "mine");
        string[] before = State();
        Process setup = Install(false, false);
        Answer("Return");
        // Ends setup in whatever state the refusal left it, then the snapshot must match the one
        // taken before.
        setup.Kill();
        Assert.Equal(before, State());
    }

    [Fact]
    public void UninstallerUnregistersAndRemovesTheInstallation()
    {
        Installed(true);
        Process uninstall = Start(Path.Combine(Target, "Uninstall.exe"));
        // Two messages follow, a confirmation and then a completion notice.
        Answer("Return");
        Answer("Return");
        Exited(uninstall, 0);
        // Polls for up to 30 seconds, because the folder may still exist right after the
        // uninstaller exits.
        for (int i = 0; i < 60 && Directory.Exists(Target); i++) Thread.Sleep(500);
        Assert.False(Directory.Exists(Target));
        Assert.Empty(Values("uninstall/desktopnotes"));
        Assert.Empty(Values("run"));
        Assert.All(Shortcuts, shortcut => Assert.False(File.Exists(shortcut), shortcut));
    }

    [Fact]
    public void UninstallerChangesNothingOutsideItsFolderOrOnNo()
    {
        Installed(true);
        string[] before = State();
        string copy = Path.Combine(home, "Uninstall.exe");
        File.Copy(Path.Combine(Target, "Uninstall.exe"), copy);
        // A copy run from outside the install folder must exit with 1.
        Process outside = Start(copy);
        Answer("Return");
        Exited(outside, 1);
        // Removes the copy so that it does not appear in the snapshot.
        File.Delete(copy);
        Process no = Start(Path.Combine(Target, "Uninstall.exe"));
        // Tab moves to the No button; declining exits with 0 and changes nothing.
        Answer("Tab Return");
        Exited(no, 0);
        Assert.Equal(before, State());
    }
}
