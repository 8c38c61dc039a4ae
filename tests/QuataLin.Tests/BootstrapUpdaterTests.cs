/*
 * Runs three static checks of BootstrapUpdater in process, with no launcher run and no server.
 * They cover the version floor an offered launcher update must clear, the install root taken from
 * a bootstrap job's paths, and the refusal to replace a launcher whose bytes no longer match the
 * expected preimage hash. Each test builds its inputs by hand, and only the last one touches disk,
 * in a fresh folder from Harness.NewFolder.
 */
using System;
using System.IO;
using Xunit;

namespace QuataLin.Tests;

public class BootstrapUpdaterTests
{
  /// <summary>
  /// Two different 64-character hex strings shaped like SHA-256 digests, so a document and a state
  /// can agree or differ in hash without hashing anything.
  /// </summary>
  private static readonly string HashA = new('A', 64);
  private static readonly string HashB = new('B', 64);

  [Fact]
  public void TheFloorRefusesADowngradeAndASameVersionHashChange()
  {
    var installed = BootstrapUpdater.ParseVersion("1.0.1");
    // An offered 1.0.0 below the installed 1.0.1 is refused even when no update was accepted yet,
    // as with this empty state.
    Assert.Throws<InvalidDataException>(() => BootstrapUpdater.ValidateFloor(
      new LauncherUpdateDocument { Version = "1.0.0", Sha256 = HashA }, new BootstrapState(), installed));
    var accepted = new BootstrapState { Version = "1.0.1", Sha256 = HashA };
    // The same version as the accepted 1.0.1 but with another hash is refused as well.
    Assert.Throws<InvalidDataException>(() => BootstrapUpdater.ValidateFloor(
      new LauncherUpdateDocument { Version = "1.0.1", Sha256 = HashB }, accepted, installed));
    // Version and hash both matching the accepted state must pass; returning without an exception
    // is the assertion.
    BootstrapUpdater.ValidateFloor(new LauncherUpdateDocument { Version = "1.0.1", Sha256 = HashA }, accepted, installed);
  }

  [Fact]
  public void AJobDerivesItsRootOnlyFromUpdatesBootstrapAndA32HexFolder()
  {
    var root = Harness.NewFolder();
    var job = Path.Combine(root, "Updates", "bootstrap", Guid.NewGuid().ToString("N"));
    // Guid format "N" gives 32 hex digits without hyphens, the job name shape expected here; the
    // root is the folder three levels above the job.
    Assert.Equal(root, BootstrapUpdater.RootFromJob(Path.Combine(job, "request.json"), Path.Combine(job, "QuataLin.exe")));
    // A job under Updates/other, and a job named "job" instead of 32 hex digits, must both be
    // refused.
    foreach (var outside in new[] { Path.Combine(root, "Updates", "other", Guid.NewGuid().ToString("N")), Path.Combine(root, "Updates", "bootstrap", "job") })
      Assert.Throws<InvalidDataException>(() => BootstrapUpdater.RootFromJob(
        Path.Combine(outside, "request.json"), Path.Combine(outside, "QuataLin.exe")));
  }

  [Fact]
  public void AChangedPreimageIsRefusedAndTheTargetStaysAsItWas()
  {
    var folder = Harness.NewFolder();
    var target = Path.Combine(folder, "QuataLin.exe");
    var source = Path.Combine(folder, "QuataLin.new.exe");
    var backup = Path.Combine(folder, "QuataLin.before.exe");
    File.WriteAllText(target, "changed meanwhile");
    File.WriteAllText(source, "signed build");
    // HashA is not the hash of the target's bytes, so the preimage check fails and the replace
    // throws IOException.
    Assert.Throws<IOException>(() => BootstrapUpdater.AtomicReplaceBootstrap(
      target, source, backup, HashA, SecurityVerifier.Sha256File(source)));
    // Afterwards the target still holds its bytes and no backup was written.
    Assert.Equal("changed meanwhile", File.ReadAllText(target));
    Assert.False(File.Exists(backup));
  }
}
