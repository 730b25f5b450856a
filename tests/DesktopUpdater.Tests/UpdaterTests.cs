/*
 * Runs the built DesktopUpdater.exe under mono against a temporary folder holding a package file
 * and a shell-script App. It then checks the exit code, the standard output, whether App was
 * relaunched and whether the package was deleted. Each test gets a fresh folder from the field
 * initializer, the constructor writes the App script, and Dispose removes the folder. Run drives
 * the process and, for expected failures, closes the error dialog with xdotool.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace DrateLin.Tests;

[UnsupportedOSPlatform("windows")]
public sealed class UpdaterTests : IDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The configuration folder comes from the test output path: a base directory of
    /// .../bin/Debug/net8.0/ yields Debug.
    /// </summary>
    private static readonly string Updater = Path.Combine(Root, "src/apps/SELDARENVoiceTranslator/Installer/DesktopUpdater/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/DesktopUpdater.exe");
    private static readonly string NoProcess = int.MaxValue.ToString();
    private readonly string folder = Directory.CreateTempSubdirectory("updater").FullName;

    private string Package => Path.Combine(folder, "update.msi");
    private string InstallDirectory => Path.Combine(folder, "install");
    private bool Relaunched => File.Exists(Path.Combine(InstallDirectory, "ran"));

    public UpdaterTests()
    {
        var app = Path.Combine(Directory.CreateDirectory(InstallDirectory).FullName, "App");
        // The script creates a ran file beside itself, which Relaunched checks for.
        File.WriteAllText(app, "#!/bin/sh\ntouch \"$(dirname \"$0\")/ran\"\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(folder, true);

    private void WritePackage(bool signed) =>
        File.WriteAllBytes(Package, signed ? [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0] : "not an msi"u8.ToArray());

    private static (int ExitCode, string Output) Run(bool fails, params string[] args)
    {
        var start = new ProcessStartInfo("mono", [Updater, .. args]) { RedirectStandardOutput = true };
        // Puts the repository stubs directory ahead of the inherited PATH, so commands the updater
        // starts are found there first.
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        using var updater = Process.Start(start)!;
        // Reading starts before waiting, so a full output pipe cannot stall the child.
        var output = updater.StandardOutput.ReadToEndAsync();
        if (fails)
        {
            // Waits for the failure window by its title and presses Return to close it.
            using var press = Process.Start("xdotool", "search --sync --name \"SELDAREN update failed\" key Return");
            Assert.True(press.WaitForExit(60_000), "no failure message box");
        }
        Assert.True(updater.WaitForExit(60_000), "the updater did not exit");
        return (updater.ExitCode, output.Result);
    }

    [Fact]
    public void UpdateWaitsForTheOldVersionInstallsAndRelaunches()
    {
        WritePackage(signed: true);
        using var old = Process.Start("sleep", "3");
        var (exitCode, output) = Run(false, old.Id.ToString(), Package, InstallDirectory, "App");
        Assert.Equal(0, exitCode);
        // The old process must already be gone by the time the updater exits.
        Assert.True(old.HasExited);
        Assert.Contains($"/i {Package} /qn /norestart", output);
        Assert.True(Relaunched);
        Assert.False(File.Exists(Package));
    }

    [Fact]
    public void InstallerErrorFailsWithoutRelaunching()
    {
        WritePackage(signed: false);
        var (exitCode, _) = Run(true, NoProcess, Package, InstallDirectory, "App");
        Assert.Equal(1, exitCode);
        Assert.False(Relaunched);
        Assert.False(File.Exists(Package));
    }

    [Fact]
    public void RefusedInputFailsBeforeInstalling()
    {
        WritePackage(signed: true);
        // The updater must refuse both a missing app name and one with a directory part, printing
        // nothing.
        Assert.Equal((1, ""), Run(true, NoProcess, Package, InstallDirectory));
        Assert.Equal((1, ""), Run(true, NoProcess, Package, InstallDirectory, "bin/App"));
        Assert.False(File.Exists(Package));
    }
}
