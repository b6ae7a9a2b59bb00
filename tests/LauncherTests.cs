/*
 * Tests run the built launcher under mono with HOME set to a new temporary folder and
 * XDG_DATA_HOME removed, so every path the launcher uses lands under that folder. Run wraps mono
 * in timeout, so a launcher that never exits is ended after 30 seconds and only its standard
 * output is compared. The tests check that a first start unpacks and starts the app, that a later
 * start from the copy does not unpack again, and that a runtime folder with no marker file brings
 * up a window which xdotool closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built launcher under Mono as a user would, in a fresh home folder.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// Climbs four levels from the test output folder, so the launcher must already be built in
    /// Debug for net48.
    /// </summary>
    private static readonly string Launcher = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/MelvaZo-IPTV-Windows/bin/Debug/net48/MelvaZo-IPTV.exe"));
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    private string AppData => Path.Combine(home, ".local/share/IPTV2026/melvazo");
    private string Runtime => Path.Combine(AppData, "runtime-85e768718c83d463");

    private Process Start(string program, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
        startInfo.RedirectStandardOutput = true;
        startInfo.Environment["HOME"] = home;
        // With XDG_DATA_HOME gone, the expected .local/share paths follow from HOME alone.
        startInfo.Environment.Remove("XDG_DATA_HOME");
        return Process.Start(startInfo)!;
    }

    // An error box instead of a start would hold the launcher open: it is ended and counts as no start.
    private string Run(string launcher)
    {
        Process process = Start("timeout", "30 mono " + launcher);
        return process.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void FirstStartUnpacksTheBundleKeepsACopyAndStartsTheApp()
    {
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        File.WriteAllText(Path.Combine(home, "Desktop/MelvaZo-IPTV.lnk"), "");

        Assert.Equal("melvazo started in " + Runtime + "\n", Run(Launcher));
        // The marker holds the same text as the runtime folder's name suffix.
        Assert.Equal("85e768718c83d463", File.ReadAllText(Path.Combine(Runtime, ".bundle-ready")));
        Assert.True(File.Exists(Path.Combine(AppData, "MelvaZo-IPTV.exe")));
    }

    [Fact]
    public void LaterStartFromTheCopyDoesNotUnpackAgain()
    {
        Run(Launcher);
        // The file must stay missing after the second run, which shows no unpack happened.
        File.Delete(Path.Combine(Runtime, "melvazo.exe.config"));

        Assert.Equal("melvazo started in " + Runtime + "\n", Run(Path.Combine(AppData, "MelvaZo-IPTV.exe")));
        Assert.False(File.Exists(Path.Combine(Runtime, "melvazo.exe.config")));
        // Only the runtime folder may exist, so no second unpack folder was made.
        Assert.Single(Directory.GetDirectories(AppData));
    }

    [Fact]
    public void RuntimeFolderWithoutMarkerShowsTheErrorBox()
    {
        Directory.CreateDirectory(Runtime);
        Process launcher = Start("mono", Launcher);
        // Waits up to 30 seconds for a matching window; the first output line is its id, or null
        // if none appeared.
        string? window = Start("timeout", "30 xdotool search --sync --name MelvaZo-IPTV").StandardOutput.ReadLine();
        Assert.NotNull(window);
        Start("xdotool", "key --window " + window + " Return").WaitForExit();

        Assert.True(launcher.WaitForExit(30000));
        // No output means the app was never started.
        Assert.Equal("", launcher.StandardOutput.ReadToEnd());
    }
}
