/*
 * Picks one launcher mode from the command-line switches: a bootstrap updater mode, a promotion
 * self-test, a headless check or repair, an off-screen preview render, or the normal interactive
 * form. Exceptions on the UI thread and in the app domain are logged through LauncherLog before
 * any mode runs. A named mutex, shared with BootstrapUpdater, limits headless, preview and UI runs
 * to one instance, while the bootstrap and self-test modes run before it is taken. Headless runs
 * turn UpdateService results into exit codes, and the self-test promotes staged clients into
 * temporary folders while their files are held open.
 */
using System.Windows.Forms;
using System.Threading;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QuataLin;

static class Program
{
  [STAThread]
  static void Main(string[] args)
  {
    ApplicationConfiguration.Initialize();
    // With CatchException, an exception on the UI thread raises ThreadException instead of ending
    // the process, so the handler below only logs it and the form keeps running.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    Application.ThreadException += (_, eventArgs) =>
      LauncherLog.Write("Unhandled UI exception", eventArgs.Exception);
    // This handler receives exceptions from threads other than the UI thread; if ExceptionObject
    // is not an Exception, null is passed to the log.
    AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
      LauncherLog.Write("Unhandled application exception", eventArgs.ExceptionObject as Exception);

    int bootstrapExitCode;
    // A recognised bootstrap mode runs before the single-instance mutex is taken, and its result
    // becomes the process exit code.
    if (BootstrapUpdater.TryRunMode(args, out bootstrapExitCode))
    {
      Environment.ExitCode = bootstrapExitCode;
      return;
    }

    // The self-test also skips the mutex, so it can run while a launcher is open; it touches only
    // its own temporary folder.
    if (args.Any(argument => string.Equals(argument, "--self-test-promotion", StringComparison.OrdinalIgnoreCase)))
    {
      Environment.Exit(RunPromotionSelfTest());
      return;
    }

    // Taking ownership at creation shows whether another process already holds this mutex name;
    // the using declaration keeps it held until Main ends.
    using var mutex = new Mutex(true, BootstrapUpdater.MutexName, out bool isFirstInstance);
    if (!isFirstInstance)
    {
      // Headless callers get exit code 10 instead of a message box, so no script waits on a
      // dialog.
      if (args.Any(argument => argument.StartsWith("--headless-", StringComparison.OrdinalIgnoreCase)))
      {
        Environment.ExitCode = 10;
        return;
      }

      MessageBox.Show(
        "O QuataLin ja esta aberto.",
        "QuataLin",
        MessageBoxButtons.OK,
        MessageBoxIcon.Information);
      return;
    }

    // RunHeadlessAsync returns 0 when up to date or repaired, 2 when an update is needed, and 3 on
    // any failure.
    if (args.Any(argument => string.Equals(argument, "--headless-check", StringComparison.OrdinalIgnoreCase)))
    {
      Environment.Exit(RunHeadlessAsync(false).GetAwaiter().GetResult());
      return;
    }

    if (args.Any(argument => string.Equals(argument, "--headless-repair", StringComparison.OrdinalIgnoreCase)))
    {
      Environment.Exit(RunHeadlessAsync(true).GetAwaiter().GetResult());
      return;
    }

    if (args.Any(argument => string.Equals(argument, "--render-preview", StringComparison.OrdinalIgnoreCase)))
    {
      // The output path comes only from this environment variable; a blank or missing value ends
      // with exit code 4.
      var previewPath = Environment.GetEnvironmentVariable("QUATALIN_PREVIEW_PATH");
      if (string.IsNullOrWhiteSpace(previewPath))
      {
        Environment.Exit(4);
        return;
      }

      using var form = new LauncherForm(true);
      form.ShowInTaskbar = false;
      form.StartPosition = FormStartPosition.Manual;
      // Placing the form far off-screen and out of the taskbar hides it while it still lays out
      // and paints.
      form.Location = new Point(-20000, -20000);
      form.Show();
      // No Application.Run loop exists in this mode, so messages are pumped by hand for about four
      // seconds, in 50 ms steps, to let the form load and draw before it is captured.
      var deadline = DateTime.UtcNow.AddSeconds(4);
      while (DateTime.UtcNow < deadline)
      {
        Application.DoEvents();
        Thread.Sleep(50);
      }
      using var image = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
      form.DrawToBitmap(image, new Rectangle(Point.Empty, form.ClientSize));
      form.Hide();
      // The parent folder of the full path is created first, so a relative path into a missing
      // folder still saves.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(previewPath))!);
      image.Save(previewPath, System.Drawing.Imaging.ImageFormat.Png);
      Environment.Exit(0);
      return;
    }

    LauncherLog.Write("Launcher UI started.");
    Application.Run(new LauncherForm(false));
  }

  private static async Task<int> RunHeadlessAsync(bool repair)
  {
    try
    {
      LauncherLog.Write(repair ? "Headless repair started." : "Headless check started.");
      // The install root override applies only when the local-test variable is exactly "1"; in
      // every other case, and when the root is blank, UpdateService gets null.
      var allowLocalTest = string.Equals(
        Environment.GetEnvironmentVariable("QUATALIN_ALLOW_LOCAL_TEST"),
        "1",
        StringComparison.Ordinal);
      var headlessInstallRoot = allowLocalTest
        ? Environment.GetEnvironmentVariable("QUATALIN_INSTALL_ROOT")
        : null;
      using var updateService = new UpdateService(
        string.IsNullOrWhiteSpace(headlessInstallRoot) ? null : headlessInstallRoot);
      var check = await updateService.CheckAsync().ConfigureAwait(false);
      if (!repair)
      {
        LauncherLog.Write($"Headless check complete. UpdateRequired={check.UpdateRequired}");
        return check.UpdateRequired ? 2 : 0;
      }

      // Repair reuses the manifest and its SHA-256 from the check just made, so the install works
      // from the same manifest the check read.
      await updateService.InstallOrRepairAsync(check.Manifest, check.ManifestSha256).ConfigureAwait(false);
      LauncherLog.Write("Headless repair complete.");
      return 0;
    }
    catch (Exception exception)
    {
      LauncherLog.Write("Headless operation failed.", exception);
      return 3;
    }
  }

  private static int RunPromotionSelfTest()
  {
    // Without the local-test flag the self-test does nothing and returns 5.
    if (!string.Equals(
      Environment.GetEnvironmentVariable("QUATALIN_ALLOW_LOCAL_TEST"),
      "1",
      StringComparison.Ordinal))
      return 5;

    // A GUID in "N" form (32 hex digits, no dashes) gives each run its own folder under the temp
    // path.
    var tempRoot = Path.Combine(
      Path.GetTempPath(),
      "quatalin-promotion-" + Guid.NewGuid().ToString("N"));
    try
    {
      var originalInstall = Path.Combine(tempRoot, "Game");
      Directory.CreateDirectory(originalInstall);
      File.WriteAllText(Path.Combine(originalInstall, "VERSAO.txt"), "2026.07.20-beta.11");
      File.WriteAllText(Path.Combine(originalInstall, "otclient.exe"), "legacy");
      var lockedRuntime = Path.Combine(originalInstall, "locked-runtime.bin");
      File.WriteAllText(lockedRuntime, "locked");

      using var updateService = new UpdateService(tempRoot);
      // Holding a file open with read sharing stands in for a running client; promotion must leave
      // it in place and move GameDirectory to a new folder whose executable holds "first", or the
      // test returns 6.
      using (var lockedHandle = new FileStream(
        lockedRuntime,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read))
      {
        var firstStage = CreatePromotionStage(tempRoot, "stage-one", "2026.07.21-beta.13", "first");
        updateService.PromoteStagedClient(firstStage, "2026.07.21-beta.13");
        if (string.Equals(updateService.GameDirectory, originalInstall, StringComparison.OrdinalIgnoreCase) ||
          !File.Exists(lockedRuntime) ||
          File.ReadAllText(Path.Combine(updateService.GameDirectory, "otclient.exe")) != "first")
          return 6;
      }

      var activeInstall = updateService.GameDirectory;
      var activeRuntime = Path.Combine(activeInstall, "otclient.exe");
      // The second round holds the now-active executable open and expects a further switch to a
      // folder with "second", or returns 7.
      using (var activeHandle = new FileStream(
        activeRuntime,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read))
      {
        var secondStage = CreatePromotionStage(tempRoot, "stage-two", "2026.07.21-beta.13", "second");
        updateService.PromoteStagedClient(secondStage, "2026.07.21-beta.13");
        if (string.Equals(updateService.GameDirectory, activeInstall, StringComparison.OrdinalIgnoreCase) ||
          !File.Exists(activeRuntime) ||
          File.ReadAllText(Path.Combine(updateService.GameDirectory, "otclient.exe")) != "second")
          return 7;
      }

      // A fresh service on the same root must resolve the same GameDirectory, which shows the
      // promoted choice persists across instances; otherwise 8.
      using var recoveryService = new UpdateService(tempRoot);
      return string.Equals(
        recoveryService.GameDirectory,
        updateService.GameDirectory,
        StringComparison.OrdinalIgnoreCase)
        ? 0
        : 8;
    }
    catch (Exception exception)
    {
      // Any exception during the test is logged and gives exit code 9.
      LauncherLog.Write("Promotion self-test failed.", exception);
      return 9;
    }
    finally
    {
      try
      {
        if (Directory.Exists(tempRoot))
          Directory.Delete(tempRoot, recursive: true);
      }
      catch
      {
        // Test cleanup failure is intentionally non-fatal.
      }
    }
  }

  /// <summary>
  /// Builds a stage folder with a version file and a placeholder executable whose text shows which
  /// stage became active.
  /// </summary>
  private static string CreatePromotionStage(
    string root, string name, string version, string executableContents)
  {
    var stage = Path.Combine(root, name);
    Directory.CreateDirectory(stage);
    File.WriteAllText(Path.Combine(stage, "VERSAO.txt"), version);
    File.WriteAllText(Path.Combine(stage, "otclient.exe"), executableContents);
    return stage;
  }
}
