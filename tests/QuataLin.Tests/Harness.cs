using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace QuataLin.Tests;

/// <summary>Runs the built QuataLin.exe and the stand-ins under Mono, each test in a folder of its own.</summary>
internal static class Harness
{
  /// <summary>
  /// Programs are looked up beside the test assembly, where QuataLin.exe, otclient.exe and
  /// UpdateServer.exe must be found.
  /// </summary>
  internal static string Bin(string name) => Path.Combine(AppContext.BaseDirectory, name);

  internal static string NewFolder()
  {
    // A Guid in N form makes each folder unique, so tests share no install root, log or state.
    var folder = Path.Combine(Path.GetTempPath(), "quatalin-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    return folder;
  }

  /// <summary>An install root holding the built launcher and an outdated Game slot.</summary>
  internal static string NewInstall(string folder)
  {
    var root = Path.Combine(folder, "install");
    Directory.CreateDirectory(Path.Combine(root, "Game"));
    File.WriteAllText(Path.Combine(root, "Game", "VERSAO.txt"), "2026.07.20-beta.11");
    File.Copy(Bin("QuataLin.exe"), Path.Combine(root, "QuataLin.exe"));
    return root;
  }

  /// <summary>A client at 2026.07.21-beta.13 with the stand-in otclient.exe, for the stand-in server.</summary>
  internal static string NewClient(string folder)
  {
    var client = Path.Combine(folder, "served");
    Directory.CreateDirectory(Path.Combine(client, "data"));
    File.WriteAllText(Path.Combine(client, "VERSAO.txt"), "2026.07.21-beta.13");
    File.Copy(Bin("otclient.exe"), Path.Combine(client, "otclient.exe"));
    File.WriteAllText(Path.Combine(client, "init.lua"), "print('init')");
    // A file in a subfolder, so manifest paths containing a slash are covered.
    File.WriteAllText(Path.Combine(client, "data", "things.dat"), new string('x', 70000));
    return client;
  }

  /// <summary>Mono running exe in folder, with its log under folder/data; "NAME=value" pairs are added.</summary>
  internal static ProcessStartInfo Info(string exe, string arguments, string folder, params string[] environment)
  {
    // The exe path is quoted so that paths with spaces work; the arguments are passed as the
    // caller wrote them.
    var info = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false, WorkingDirectory = folder };
    // Both variables are dropped from what the test process passes on, so loopback URLs and a
    // forced install root apply only when a caller names them.
    info.EnvironmentVariables.Remove("QUATALIN_ALLOW_LOCAL_TEST");
    info.EnvironmentVariables.Remove("QUATALIN_INSTALL_ROOT");
    // The launcher's data goes to folder/data; Log and the tests read data/Rallefen/Launcher
    // beneath it.
    info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
    foreach (var pair in environment)
      info.EnvironmentVariables[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
    return info;
  }

  internal static int Run(string arguments, string folder, params string[] environment)
  {
    using var process = Process.Start(Info(Bin("QuataLin.exe"), arguments, folder, environment))!;
    // Each run gets two minutes, and a hung launcher is killed rather than left running.
    if (!process.WaitForExit(120000))
      process.Kill();
    return process.ExitCode;
  }

  /// <summary>A headless run against the install root, with loopback URLs allowed.</summary>
  internal static int Headless(string mode, string folder, string root) =>
    Run(mode, folder, "QUATALIN_ALLOW_LOCAL_TEST=1", "QUATALIN_INSTALL_ROOT=" + root);

  internal static string Log(string folder) =>
    File.ReadAllText(Path.Combine(folder, "data", "Rallefen", "Launcher", "launcher.log"));

  internal static void WaitFor(Func<bool> condition, int seconds = 90)
  {
    var deadline = DateTime.UtcNow.AddSeconds(seconds);
    // The condition is checked before the first sleep and then every 250 ms, until it holds or the
    // deadline passes.
    while (!condition())
    {
      if (DateTime.UtcNow > deadline)
        throw new TimeoutException("The launcher did not get there in time.");
      Thread.Sleep(250);
    }
  }

  /// <summary>Ends, by process id, every launcher started from this install root.</summary>
  internal static void EndLaunchers(string root)
  {
    // Each numeric entry under /proc is a process, and its cmdline holds the arguments, which for
    // a launcher include its exe path under root; relaunched launchers are therefore matched as
    // well.
    foreach (var entry in Directory.GetDirectories("/proc"))
    {
      try
      {
        if (int.TryParse(Path.GetFileName(entry), out var id) &&
          File.ReadAllText(Path.Combine(entry, "cmdline")).Contains(root))
          using (var process = Process.GetProcessById(id))
            process.Kill();
      }
      catch (Exception)
      {
        // The process ended on its own meanwhile.
      }
    }
  }
}

/// <summary>The stand-in update server on 127.0.0.1:8787, ended by its process id.</summary>
internal sealed class StandInServer : IDisposable
{
  private readonly Process process;
  private readonly List<string> requests = new();

  /// <summary>
  /// Runs with the client's parent folder as working directory and passes the launcher path only
  /// when one is given, in which case the manifest also carries a launcher update.
  /// </summary>
  internal StandInServer(string client, string? launcher = null)
  {
    var info = Harness.Info(Harness.Bin("UpdateServer.exe"),
      $"\"{client}\"" + (launcher == null ? "" : $" \"{launcher}\""), Path.GetDirectoryName(client)!);
    info.RedirectStandardOutput = true;
    var serving = new ManualResetEventSlim();
    process = new Process { StartInfo = info };
    // The server prints Serving once it is listening and then one GET line per request; the first
    // releases the constructor and the rest are kept. Output arrives on another thread, so the
    // list is locked here and in TakeRequests.
    process.OutputDataReceived += (_, line) =>
    {
      if (line.Data?.StartsWith("Serving") == true)
        serving.Set();
      else if (line.Data != null)
        lock (requests)
          requests.Add(line.Data);
    };
    process.Start();
    process.BeginOutputReadLine();
    // If Serving does not appear within 60 s, the server process is ended and the test fails with
    // a timeout.
    if (!serving.Wait(TimeSpan.FromSeconds(60)))
    {
      Dispose();
      throw new TimeoutException("The stand-in update server did not start.");
    }
  }

  /// <summary>
  /// Returns the lines seen since the last call and clears them, so a test can look at the requests
  /// of one run alone.
  /// </summary>
  internal string[] TakeRequests()
  {
    lock (requests)
    {
      var taken = requests.ToArray();
      requests.Clear();
      return taken;
    }
  }

  public void Dispose()
  {
    // The server's request loop never ends by itself, so a running server is killed and then given
    // up to 10 s to exit.
    if (!process.HasExited)
      process.Kill();
    process.WaitForExit(10000);
    process.Dispose();
  }
}
