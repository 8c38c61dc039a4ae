/*
 * Fetches the channel document, then the manifest and signature it names, and passes them to the
 * signature check. It rejects unsupported manifests and any manifest older than the recorded
 * floor, then decides whether the installed client differs. Installation builds a complete copy in
 * a fresh stage folder, reusing matching installed files and downloading the rest with size and
 * hash checks. The stage then becomes a new Game-<version>-<id> slot that active-game.txt points
 * to. GameDirectory is shared state: the constructor reads it from that pointer and promotion
 * replaces it, and the accepted publication is recorded only after promotion.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuataLin;

/// <summary>
/// ManifestSha256 is the channel's value, carried to InstallOrRepairAsync so it is saved in the
/// state file.
/// </summary>
internal sealed record UpdateCheckResult(LauncherManifest Manifest, string ManifestSha256, bool UpdateRequired);

/// <summary>Keeps the installed client equal to the signed release manifest.</summary>
internal sealed class UpdateService : IDisposable
{
  /// <summary>
  /// With redirects off, a 3xx response fails EnsureSuccessStatusCode instead of being followed.
  /// </summary>
  private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
  {
    Timeout = TimeSpan.FromMinutes(10),
  };
  private readonly string root;

  internal UpdateService(string? installRoot)
  {
    root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
      installRoot ?? ResolveInstallRoot(AppContext.BaseDirectory)));
    var pointer = Path.Combine(root, "active-game.txt");
    var active = File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : "";
    // active-game.txt holds a folder name under root; if the file is empty or names a missing
    // folder, Game is used. Example: "Game-1.2-ab12cd34" with that folder present gives
    // root/Game-1.2-ab12cd34.
    GameDirectory = active.Length != 0 && Directory.Exists(Path.Combine(root, active))
      ? Path.Combine(root, active)
      : Path.Combine(root, "Game");
  }

  internal string GameDirectory { get; private set; }

  /// <summary>A client slot (Game, Game-…) beside the bootstrap belongs to that root.</summary>
  internal static string ResolveInstallRoot(string directory)
  {
    // Example: .../Q/Game-1.2-ab12cd34 with .../Q/QuataLin.exe present resolves to .../Q; any
    // other name, or a Game folder without the exe beside it, comes back unchanged.
    var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    var name = Path.GetFileName(full);
    var parent = Path.GetDirectoryName(full);
    return parent != null &&
      (string.Equals(name, "Game", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Game-", StringComparison.OrdinalIgnoreCase)) &&
      File.Exists(Path.Combine(parent, "QuataLin.exe"))
      ? parent
      : full;
  }

  internal async Task<UpdateCheckResult> CheckAsync(CancellationToken token = default,
    bool allowBootstrapUpdate = false)
  {
    var channelUri = new Uri(SecurityConstants.DefaultChannelUrl);
    var channel = JsonSerializer.Deserialize<ChannelDocument>(
      await GetBytesAsync(channelUri, token).ConfigureAwait(false), BootstrapUpdater.Json) ??
      throw new InvalidDataException("O canal de atualizacao esta vazio.");
    var manifestBytes = await GetBytesAsync(new Uri(channelUri, channel.ManifestUrl), token).ConfigureAwait(false);
    var signatureBytes = await GetBytesAsync(new Uri(channelUri, channel.SignatureUrl), token).ConfigureAwait(false);
    var signature = JsonSerializer.Deserialize<SignatureDocument>(signatureBytes, BootstrapUpdater.Json) ??
      throw new InvalidDataException("A assinatura do manifesto esta vazia.");
    // The check runs on the exact downloaded bytes, before the manifest is deserialized or used.
    SecurityVerifier.VerifyManifest(manifestBytes, signature, channel.ManifestSha256);

    var manifest = JsonSerializer.Deserialize<LauncherManifest>(manifestBytes, BootstrapUpdater.Json) ??
      throw new InvalidDataException("O manifesto esta vazio.");
    if (!BootstrapUpdater.IsSupported(manifest))
      throw new InvalidDataException("O manifesto nao e suportado por este launcher.");
    // An equal publication time passes; only a strictly earlier one is refused.
    if (BootstrapUpdater.ClientFloor(root) is DateTimeOffset floor && manifest.PublishedAtUtc < floor)
      throw new InvalidDataException("O manifesto e mais antigo que a ultima publicacao aceita.");

    // This runs before the client comparison, receiving the checked bytes and
    // allowBootstrapUpdate, which is false unless the caller opts in.
    await BootstrapUpdater.PrepareIfNeededAsync(root, manifestBytes, signatureBytes, channel.ManifestSha256,
      allowBootstrapUpdate, token).ConfigureAwait(false);

    var versionPath = Path.Combine(GameDirectory, "VERSAO.txt");
    // The check short-circuits: a missing or different VERSAO.txt skips hashing. Otherwise each
    // file is checked until one mismatches, and Inside throws on a path leaving GameDirectory.
    var updateRequired = !File.Exists(versionPath) ||
      File.ReadAllText(versionPath).Trim() != manifest.Version ||
      manifest.Files.Any(file => !Matches(Inside(GameDirectory, file.Path), file));
    return new UpdateCheckResult(manifest, channel.ManifestSha256, updateRequired);
  }

  internal async Task InstallOrRepairAsync(LauncherManifest manifest, string manifestSha256,
    CancellationToken token = default)
  {
    // A GUID-named stage means targets start absent, which CreateNew and File.Copy require; a path
    // listed twice makes the second copy or download throw.
    var stage = Path.Combine(root, "Updates", "stage-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage);
    try
    {
      foreach (var file in manifest.Files)
      {
        var target = Inside(stage, file.Path);
        var installed = Inside(GameDirectory, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Matching files are copied, not moved, so the current slot stays intact.
        if (Matches(installed, file))
          File.Copy(installed, target);
        else
          await DownloadAsync(file, target, token).ConfigureAwait(false);
      }

      // The version marker goes in last; PromoteStagedClient refuses a stage whose marker is
      // missing or differs.
      File.WriteAllText(Path.Combine(stage, "VERSAO.txt"), manifest.Version);
      PromoteStagedClient(stage, manifest.Version);
    }
    finally
    {
      // After promotion the stage has been moved away, so this deletes only a failed or cancelled
      // stage.
      if (Directory.Exists(stage))
        Directory.Delete(stage, recursive: true);
    }

    // Reached only when promotion succeeded; any exception above skips recording the new floor.
    var statePath = BootstrapUpdater.ClientStatePath(root);
    Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
    BootstrapUpdater.AtomicWrite(statePath, JsonSerializer.SerializeToUtf8Bytes(new LauncherState
    {
      LastAcceptedPublishedAtUtc = manifest.PublishedAtUtc,
      LastAcceptedManifestSha256 = manifestSha256,
    }, BootstrapUpdater.Json));
  }

  /// <summary>Moves a complete stage to a new slot; earlier slots stay, a running client may hold them.</summary>
  internal void PromoteStagedClient(string stageDirectory, string version)
  {
    var stagedVersion = Path.Combine(stageDirectory, "VERSAO.txt");
    if (!File.Exists(stagedVersion) || File.ReadAllText(stagedVersion).Trim() != version)
      throw new InvalidDataException("A versao preparada nao corresponde ao manifesto.");

    // Example: version 1.2 gives Game-1.2-ab12cd34, the suffix being the first 8 hex digits of a
    // new GUID.
    var slot = Path.Combine(root, $"Game-{version}-{Guid.NewGuid().ToString("N").Substring(0, 8)}");
    Directory.Move(stageDirectory, slot);
    // The pointer is rewritten only after the move succeeds, so it names a complete slot;
    // GameDirectory follows for this instance.
    BootstrapUpdater.AtomicWrite(Path.Combine(root, "active-game.txt"),
      Encoding.UTF8.GetBytes(Path.GetFileName(slot)));
    GameDirectory = slot;
  }

  public void Dispose() => http.Dispose();

  private static string Inside(string directory, string relativePath)
  {
    // This is an ordinal prefix test against the directory plus a separator. "../x" or an absolute
    // path resolves outside and throws, and an empty path, which is the directory itself, throws
    // too.
    var path = Path.GetFullPath(Path.Combine(directory, relativePath));
    if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
      throw new InvalidDataException($"O caminho {relativePath} sai da pasta do cliente.");
    return path;
  }

  /// <summary>
  /// Size is compared first, so a wrong-length file is rejected without being hashed.
  /// </summary>
  private static bool Matches(string path, ManifestFile file) =>
    File.Exists(path) &&
    new FileInfo(path).Length == file.Size &&
    SecurityVerifier.FixedEqualsHex(SecurityVerifier.Sha256File(path), file.Sha256);

  private async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken token)
  {
    using var response = await http.GetAsync(uri, token).ConfigureAwait(false);
    // Any non-2xx status throws here, including the unfollowed redirects.
    response.EnsureSuccessStatusCode();
    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
  }

  private async Task DownloadAsync(ManifestFile file, string target, CancellationToken token)
  {
    // The URL is passed through ValidateArtifactUri before any request; reading headers only lets
    // the body stream in 64 KiB chunks.
    using (var response = await http.GetAsync(BootstrapUpdater.ValidateArtifactUri(file.Url),
      HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
    {
      response.EnsureSuccessStatusCode();
      using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
      using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
      var buffer = new byte[65536];
      long total = 0;
      int read;
      while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0)
      {
        // Counting before writing stops as soon as the total passes the signed size. With Size
        // 100000 it fails on the second 65536-byte read, at 131072. A short body is caught later
        // by Matches.
        if ((total += read) > file.Size)
          throw new InvalidDataException($"O arquivo {file.Path} excede o tamanho assinado.");
        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
      }
    }

    // This runs after the using block closes the output stream, so Matches can reopen and hash the
    // finished file.
    if (!Matches(target, file))
      throw new InvalidDataException($"O arquivo {file.Path} nao corresponde ao manifesto assinado.");
  }
}
