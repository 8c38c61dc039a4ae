/*
 * Plain JSON-shaped data: a channel document points to a manifest, its signature and the
 * manifest's expected SHA-256. The manifest lists client files, each with a size, hash and
 * download URL, and may carry a launcher update. LauncherState keeps the last accepted
 * publication.
 */
using System;
using System.Collections.Generic;

namespace QuataLin;

internal sealed class ChannelDocument
{
  /// <summary>
  /// CheckAsync resolves this against the channel URL, so a relative value resolves beside the
  /// channel document and an absolute one replaces it.
  /// </summary>
  public string ManifestUrl { get; set; } = "";
  public string SignatureUrl { get; set; } = "";
  public string ManifestSha256 { get; set; } = "";
}

internal sealed class SignatureDocument
{
  public int Schema { get; set; }
  public string Algorithm { get; set; } = "";
  public string ManifestSha256 { get; set; } = "";
  public string Signature { get; set; } = "";
}

internal sealed class LauncherManifest
{
  public int Schema { get; set; }
  public string Channel { get; set; } = "";
  public string Version { get; set; } = "";
  public DateTimeOffset PublishedAtUtc { get; set; }
  public LauncherUpdateDocument? LauncherUpdate { get; set; }
  public List<ManifestFile> Files { get; set; } = new();
}

internal sealed class ManifestFile
{
  public string Path { get; set; } = "";
  /// <summary>
  /// DownloadAsync aborts as soon as more bytes than this arrive.
  /// </summary>
  public long Size { get; set; }
  public string Sha256 { get; set; } = "";
  public string Url { get; set; } = "";
}

internal sealed class LauncherUpdateDocument
{
  public int Schema { get; set; }
  public string Purpose { get; set; } = "";
  public string Platform { get; set; } = "";
  public string Version { get; set; } = "";
  public DateTimeOffset PublishedAtUtc { get; set; }
  public long Size { get; set; }
  public string Sha256 { get; set; } = "";
  public string Url { get; set; } = "";
}

internal sealed class LauncherState
{
  public DateTimeOffset? LastAcceptedPublishedAtUtc { get; set; }
  public string LastAcceptedManifestSha256 { get; set; } = "";
}
