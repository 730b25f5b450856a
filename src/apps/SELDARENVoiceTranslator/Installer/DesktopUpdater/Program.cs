/*
 * Replaces an installed desktop app with a newer Windows Installer package, then starts the app
 * again. Main checks its arguments, shows a small progress window, and waits for the given process
 * to exit. It then runs msiexec silently and waits for it to finish. If the install succeeds, it
 * launches the executable from the install directory. The installer file is deleted whether the
 * update succeeds or fails, and any error is shown in a message box with exit code 1.
 */
using System.Diagnostics;

namespace DrateLin;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        string? installerPath = null;
        try
        {
            // Expects exactly four arguments in this order: process id, .msi path, install
            // directory, executable file name; a non-numeric id makes int.Parse throw, which lands
            // in the catch below.
            if (args.Length != 4)
                throw new ArgumentException("Updater arguments are invalid.");
            var processId = int.Parse(args[0]);
            installerPath = Path.GetFullPath(args[1]);
            var installDirectory = Path.GetFullPath(args[2]);
            var relaunchExecutable = args[3];
            // The relaunch name must be a bare file name: "app.exe" passes, while "..\x.exe" fails
            // because GetFileName returns "x.exe".
            if (!File.Exists(installerPath) ||
                !installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(installDirectory) ||
                Path.GetFileName(relaunchExecutable) != relaunchExecutable)
                throw new InvalidOperationException("Update paths are invalid.");

            Application.EnableVisualStyles();
            using var form = CreateProgressForm();
            form.Show();
            // Pumps messages so the window paints before the blocking waits begin.
            Application.DoEvents();
            SetStatus(form, "Closing the current version…");

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, so an app
                // that has already exited is simply skipped.
                var previous = Process.GetProcessById(processId);
                while (!previous.HasExited)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
            }
            catch (ArgumentException) { }

            // Builds the full msiexec path from the System folder instead of relying on PATH
            // lookup.
            var msiexec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            SetStatus(form, "Installing the latest SELDAREN Voice Translator…");
            // /qn hides the installer UI and /norestart suppresses any reboot.
            using var installer = Process.Start(new ProcessStartInfo(msiexec, $"/i \"{installerPath}\" /qn /norestart")
            {
                UseShellExecute = true
            }) ?? throw new InvalidOperationException("Windows Installer could not be started.");
            while (!installer.HasExited)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            // Windows Installer returns 3010 for success when a restart is required, so it counts
            // as success.
            if (installer.ExitCode is not 0 and not 3010)
                throw new InvalidOperationException($"Windows Installer returned error {installer.ExitCode}.");

            SetStatus(form, "Update complete. Restarting SELDAREN Voice Translator…");
            // A short pause keeps the final status readable before the app starts.
            Thread.Sleep(600);
            Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, relaunchExecutable))
            {
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "SELDAREN update failed");
            return 1;
        }
        finally
        {
            // installerPath is set only once GetFullPath succeeds; delete errors are swallowed so
            // they cannot change the exit code.
            if (installerPath is not null)
            {
                try { File.Delete(installerPath); } catch { }
            }
        }
    }

    private static Form CreateProgressForm()
    {
        var form = new Form
        {
            Text = "SELDAREN Voice Translator update",
            Width = 460,
            Height = 190,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false,
            BackColor = Color.FromArgb(246, 248, 251),
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
        };
        var title = new Label
        {
            Text = "SELDAREN Voice Translator",
            Left = 24,
            Top = 20,
            Width = 390,
            Height = 30,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.FromArgb(11, 45, 91)
        };
        // SetStatus finds this label through its Name.
        var status = new Label
        {
            Name = "StatusLabel",
            Text = "Preparing update…",
            Left = 25,
            Top = 64,
            Width = 390,
            Height = 34,
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(83, 107, 138)
        };
        var progress = new ProgressBar
        {
            Left = 25,
            Top = 108,
            Width = 390,
            Height = 18,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25
        };
        form.Controls.Add(title);
        form.Controls.Add(status);
        form.Controls.Add(progress);
        return form;
    }

    private static void SetStatus(Form form, string value)
    {
        // Pumps messages so the new text is painted immediately, since the caller blocks the UI
        // thread.
        if (form.Controls["StatusLabel"] is Label label) label.Text = value;
        Application.DoEvents();
    }
}
