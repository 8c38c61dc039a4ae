using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QuataLin.Tests;

/// <summary>The launcher's jobs through the built QuataLin.exe; the stand-in server holds port 8787.</summary>
[Collection("port 8787")]
public class JobTests
{
  [Fact]
  public void CheckRepairAndTheRepairOfOneChangedFile()
  {
    var folder = Harness.NewFolder();
    var root = Harness.NewInstall(folder);
    var client = Harness.NewClient(folder);
    using var server = new StandInServer(client);
    // The installed Game slot is beta.11 against the served beta.13, so check exits 2; repair then
    // installs the client and exits 0.
    Assert.Equal(2, Harness.Headless("--headless-check", folder, root));
    Assert.Equal(0, Harness.Headless("--headless-repair", folder, root));

    // active-game.txt names the promoted slot folder relative to root.
    var slot = Path.Combine(root, File.ReadAllText(Path.Combine(root, "active-game.txt")));
    Assert.StartsWith("Game-2026.07.21-beta.13-", Path.GetFileName(slot));
    foreach (var name in new[] { "otclient.exe", "init.lua", "data/things.dat" })
      Assert.Equal(File.ReadAllBytes(Path.Combine(client, name)), File.ReadAllBytes(Path.Combine(slot, name)));
    Assert.Equal("2026.07.21-beta.13", File.ReadAllText(Path.Combine(slot, "VERSAO.txt")));
    // The accepted publication time is stored under root;
    // AManifestOlderThanTheAcceptedPublicationIsRefused relies on this key.
    Assert.Contains("LastAcceptedPublishedAtUtc", File.ReadAllText(Path.Combine(root, "launcher-test-state.json")));
    Assert.Equal(0, Harness.Headless("--headless-check", folder, root));

    File.AppendAllText(Path.Combine(slot, "init.lua"), "-- changed by hand");
    // Changing one installed file by hand makes check report 2 again.
    Assert.Equal(2, Harness.Headless("--headless-check", folder, root));
    // Drops the requests of the earlier runs, so only this repair's requests are compared.
    server.TakeRequests();
    Assert.Equal(0, Harness.Headless("--headless-repair", folder, root));
    // Server output reaches the handler asynchronously, and the pause lets the last GET line
    // arrive before the requests are read.
    Thread.Sleep(500);
    // Only the changed file is fetched again; GET lines for anything other than files are filtered
    // out.
    Assert.Equal(new[] { "GET /files/init.lua" }, server.TakeRequests().Where(line => line.StartsWith("GET /files/")));
  }

  [Fact]
  public void AManifestOlderThanTheAcceptedPublicationIsRefused()
  {
    var folder = Harness.NewFolder();
    var root = Harness.NewInstall(folder);
    using var server = new StandInServer(Harness.NewClient(folder));
    // Records a publication from 2099 as already accepted, so the manifest the server published at
    // its start is older and check exits 3.
    File.WriteAllText(Path.Combine(root, "launcher-test-state.json"),
      "{\"LastAcceptedPublishedAtUtc\":\"2099-01-01T00:00:00+00:00\"}");
    Assert.Equal(3, Harness.Headless("--headless-check", folder, root));
    Assert.Contains("mais antigo que a ultima publicacao aceita", Harness.Log(folder));
  }

  [Fact]
  public void ADownloadWhoseHashDiffersIsRefusedAndNothingIsPromoted()
  {
    var folder = Harness.NewFolder();
    var root = Harness.NewInstall(folder);
    var client = Harness.NewClient(folder);
    using var server = new StandInServer(client);
    // The server hashed init.lua at its start but reads the file on each request, so the download
    // no longer matches the signed manifest.
    File.WriteAllText(Path.Combine(client, "init.lua"), "print('evil')");
    Assert.Equal(3, Harness.Headless("--headless-repair", folder, root));
    // Repair exits 3, no slot is named active and no Game-* folder is left.
    Assert.False(File.Exists(Path.Combine(root, "active-game.txt")));
    Assert.Empty(Directory.GetDirectories(root, "Game-*"));
    Assert.Contains("init.lua nao corresponde ao manifesto assinado", Harness.Log(folder));
  }

  [Fact]
  public void TheWindowInstallsTheNewerClientWhenItOpens()
  {
    var folder = Harness.NewFolder();
    var root = Harness.NewInstall(folder);
    using var server = new StandInServer(Harness.NewClient(folder));
    // With no arguments the window opens; with no QUATALIN_INSTALL_ROOT the launcher works on the
    // root it was started from.
    using var launcher = Process.Start(Harness.Info(Path.Combine(root, "QuataLin.exe"), "", folder,
      "QUATALIN_ALLOW_LOCAL_TEST=1"))!;
    try
    {
      // state.json in the data folder is taken as the sign that the window finished installing.
      Harness.WaitFor(() => File.Exists(Path.Combine(folder, "data", "Rallefen", "Launcher", "state.json")));
      var slot = Path.Combine(root, File.ReadAllText(Path.Combine(root, "active-game.txt")));
      Assert.True(File.Exists(Path.Combine(slot, "otclient.exe")));
    }
    finally
    {
      // The windowed launcher does not exit by itself, and disposing the Process object does not
      // end it.
      Harness.EndLaunchers(root);
    }
  }

  [Fact]
  public void TheLauncherReplacesItselfWithTheSignedNewerBuildAndReopens()
  {
    var folder = Harness.NewFolder();
    var root = Harness.NewInstall(folder);
    // The server also offers launcher 1.0.1, built from the sources, beside the installed test
    // build.
    using var server = new StandInServer(Harness.NewClient(folder), BuildLauncher("1.0.1", folder));
    // A headless check does not go on when a launcher upgrade is required and exits 3.
    Assert.Equal(3, Harness.Headless("--headless-check", folder, root));
    Assert.Contains("LauncherUpgradeRequiredException", Harness.Log(folder));

    using var launcher = Process.Start(Harness.Info(Path.Combine(root, "QuataLin.exe"), "", folder,
      "QUATALIN_ALLOW_LOCAL_TEST=1"))!;
    try
    {
      var jobs = Path.Combine(root, "Updates", "bootstrap");
      string? receipt = null;
      // The window starts the self-update; polling stops once some job folder under
      // Updates/bootstrap holds a receipt.json, whose path is kept in receipt.
      Harness.WaitFor(() => Directory.Exists(jobs) &&
        (receipt = Directory.GetFiles(jobs, "receipt.json", SearchOption.AllDirectories).FirstOrDefault()) != null);
      Assert.Contains("BOOTSTRAP_COMMITTED", File.ReadAllText(receipt!));
      Assert.Equal("1.0.1.0", FileVersionInfo.GetVersionInfo(Path.Combine(root, "QuataLin.exe")).FileVersion);
      var job = Path.GetFileName(Path.GetDirectoryName(receipt));
      // The previous build is kept beside it, under a name that includes the job folder.
      Assert.True(File.Exists(Path.Combine(root, $"QuataLin.before-{job}.exe")));
      // The reopened launcher finds no further launcher update and installs the client.
      Harness.WaitFor(() => File.Exists(Path.Combine(folder, "data", "Rallefen", "Launcher", "state.json")));
      // A single job folder shows that the reopened launcher started no second self-update.
      Assert.Single(Directory.GetDirectories(jobs));
    }
    finally
    {
      Harness.EndLaunchers(root);
    }
  }

  /// <summary>
  /// Walks up from the test output to the folder holding src/QuataLin.csproj, then builds that
  /// project with the given Version into a folder of this test. The separate IntermediateOutputPath
  /// keeps this build's obj files apart from the project's own, and --no-restore needs the packages
  /// to be restored already.
  /// </summary>
  private static string BuildLauncher(string version, string folder)
  {
    var source = AppContext.BaseDirectory;
    while (!File.Exists(Path.Combine(source, "src", "QuataLin.csproj")))
      source = Path.GetDirectoryName(source)!;
    var output = Path.Combine(folder, "launcher-" + version);
    using var build = Process.Start(new ProcessStartInfo("dotnet",
      $"build \"{Path.Combine(source, "src", "QuataLin.csproj")}\" --no-restore -p:Version={version} " +
      $"-p:IntermediateOutputPath=\"{Path.Combine(folder, "obj")}/\" -o \"{output}\"") { UseShellExecute = false })!;
    build.WaitForExit();
    // A failed build fails the test here rather than later as a missing exe.
    Assert.Equal(0, build.ExitCode);
    return Path.Combine(output, "QuataLin.exe");
  }
}

public class LauncherModeTests
{
  [Fact]
  public void RenderPreviewWritesAPngOnlyWhenGivenItsPath()
  {
    var folder = Harness.NewFolder();
    var png = Path.Combine(folder, "preview.png");
    // --render-preview writes a PNG to QUATALIN_PREVIEW_PATH; the test checks the first four bytes
    // of the PNG signature.
    Assert.Equal(0, Harness.Run("--render-preview", folder, "QUATALIN_PREVIEW_PATH=" + png));
    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
    // Without the path the mode exits 4.
    Assert.Equal(4, Harness.Run("--render-preview", folder));
  }

  [Fact]
  public void ThePromotionSelfTestRunsOnlyWithLocalTestsAllowed()
  {
    var folder = Harness.NewFolder();
    // The promotion self-test exits 0 with QUATALIN_ALLOW_LOCAL_TEST=1 and 5 without it.
    Assert.Equal(0, Harness.Run("--self-test-promotion", folder, "QUATALIN_ALLOW_LOCAL_TEST=1"));
    Assert.Equal(5, Harness.Run("--self-test-promotion", folder));
  }
}
