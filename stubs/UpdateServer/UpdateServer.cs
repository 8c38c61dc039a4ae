// Stand-in for the publisher's update server and signing step: publishes a client folder as a manifest
// signed with the Debug test key and serves it on 127.0.0.1:8787. Not part of the launcher.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Security;

namespace QuataLin;

public static class UpdateServer
{
  private const string Origin = "http://127.0.0.1:8787/";
  private const string TestPrivateKeyPkcs8Base64 = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgJLVNpgqbaUetP21/ZgSFRY+hlQkVxppAqrdQnYygvV+hRANCAATluad2vzrMK6cW5R69a8PcjXBBQhX+5u++EPvapIyBqtfgjlo1Lk4f63csLPswCZ1QREe6zGurKRAfR3sbDwF7";

  /// <summary>Base64 IEEE P1363 signature (r||s) of the data with the Debug test key.</summary>
  public static string Sign(byte[] data)
  {
    var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
    signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(TestPrivateKeyPkcs8Base64)));
    signer.BlockUpdate(data, 0, data.Length);
    return Convert.ToBase64String(signer.GenerateSignature());
  }

  private static string Sha256Hex(byte[] data)
  {
    using var sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
  }

  public static void Main(string[] args)
  {
    if (args.Length is < 1 or > 2)
    {
      Console.Error.WriteLine("UpdateServer.exe <clientDir> [<launcherExe>]");
      Environment.Exit(1);
    }

    var client = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
    var published = DateTimeOffset.UtcNow;
    var manifest = new LauncherManifest
    {
      Schema = 2,
      Channel = "beta",
      Version = File.ReadAllText(Path.Combine(client, "VERSAO.txt")).Trim(),
      PublishedAtUtc = published,
    };
    // Files are read when asked for, so a test can change one after its hash was published.
    var files = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var file in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
    {
      var path = file.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
      if (path == "VERSAO.txt")
        continue;
      files["/files/" + path] = file;
      manifest.Files.Add(new ManifestFile
      {
        Path = path,
        Size = new FileInfo(file).Length,
        Sha256 = Sha256Hex(File.ReadAllBytes(file)),
        Url = Origin + "files/" + Uri.EscapeUriString(path),
      });
    }

    if (args.Length == 2)
    {
      var launcher = Path.GetFullPath(args[1]);
      files["/launcher/QuataLin.exe"] = launcher;
      manifest.LauncherUpdate = new LauncherUpdateDocument
      {
        Schema = 1,
        Purpose = "quatalin",
        Platform = "win-x64",
        Version = new Version(FileVersionInfo.GetVersionInfo(launcher).FileVersion).ToString(3),
        PublishedAtUtc = published,
        Size = new FileInfo(launcher).Length,
        Sha256 = Sha256Hex(File.ReadAllBytes(launcher)),
        Url = Origin + "launcher/QuataLin.exe",
      };
    }

    var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
    var manifestSha256 = Sha256Hex(manifestBytes);
    var documents = new Dictionary<string, byte[]>(StringComparer.Ordinal)
    {
      ["/launcher/channels/beta.json"] = JsonSerializer.SerializeToUtf8Bytes(new ChannelDocument
      {
        ManifestUrl = "../manifests/beta.json",
        SignatureUrl = "../manifests/beta.sig.json",
        ManifestSha256 = manifestSha256,
      }),
      ["/launcher/manifests/beta.json"] = manifestBytes,
      ["/launcher/manifests/beta.sig.json"] = JsonSerializer.SerializeToUtf8Bytes(new SignatureDocument
      {
        Schema = 1,
        Algorithm = "ECDSA_P256_SHA256_P1363",
        ManifestSha256 = manifestSha256,
        Signature = Sign(manifestBytes),
      }),
    };

    using var listener = new HttpListener();
    listener.Prefixes.Add(Origin);
    listener.Start();
    Console.WriteLine($"Serving {manifest.Version} ({manifest.Files.Count} files) on {Origin}");
    while (true)
    {
      var context = listener.GetContext();
      var requested = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
      Console.WriteLine("GET " + requested);
      var body = documents.TryGetValue(requested, out var document) ? document
        : files.TryGetValue(requested, out var file) && File.Exists(file) ? File.ReadAllBytes(file)
        : null;
      context.Response.StatusCode = body == null ? 404 : 200;
      if (body != null)
      {
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
      }
      context.Response.Close();
    }
  }
}
