/*
 * Appends a UTC ISO-8601 timestamp, the message and any exception text to launcher.log under local
 * application data, creating the folder first. Any failure is swallowed.
 */
using System;
using System.IO;

namespace QuataLin;

internal static class LauncherLog
{
  internal static string Folder => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallefen", "Launcher");

  internal static void Write(string message, Exception? exception = null)
  {
    try
    {
      Directory.CreateDirectory(Folder);
      File.AppendAllText(Path.Combine(Folder, "launcher.log"),
        $"{DateTime.UtcNow:O} {message}{(exception == null ? "" : Environment.NewLine + exception)}{Environment.NewLine}");
    }
    catch
    {
      // Logging must never stop the launcher.
    }
  }
}
