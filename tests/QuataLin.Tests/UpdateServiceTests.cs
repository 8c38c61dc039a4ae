/*
 * Tests two UpdateService rules on bare folders, without a server. One is which folder counts as
 * the install root; the other is that a manifest path leaving the staging folder is refused, with
 * no escaped file and no active slot left behind.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace QuataLin.Tests;

public class UpdateServiceTests
{
  [Fact]
  public void ResolveInstallRootMapsAGameSlotBesideTheBootstrapToItsRoot()
  {
    var root = Harness.NewFolder();
    var slot = Path.Combine(root, "Game-2026.07.21-beta.13-0a1b2c3d");
    var other = Path.Combine(root, "Other");
    Directory.CreateDirectory(slot);
    Directory.CreateDirectory(other);
    // Without QuataLin.exe beside it, a Game- folder is its own root.
    Assert.Equal(slot, UpdateService.ResolveInstallRoot(slot));
    File.WriteAllText(Path.Combine(root, "QuataLin.exe"), "");
    // With QuataLin.exe in the parent, a slot maps to the parent with or without a trailing
    // separator, as does a Game folder that need not exist.
    Assert.Equal(root, UpdateService.ResolveInstallRoot(slot + Path.DirectorySeparatorChar));
    Assert.Equal(root, UpdateService.ResolveInstallRoot(Path.Combine(root, "Game")));
    // A folder with another name stays as given.
    Assert.Equal(other, UpdateService.ResolveInstallRoot(other));
  }

  [Fact]
  public async Task AFilePathThatLeavesTheStageIsRefused()
  {
    var root = Harness.NewFolder();
    var manifest = new LauncherManifest { Version = "2026.07.21-beta.13" };
    manifest.Files.Add(new ManifestFile
    {
      Path = "../escape.txt",
      Size = 1,
      Sha256 = new string('0', 64),
      Url = "https://files.launcher.example/escape.txt",
    });
    using var service = new UpdateService(root);
    // InvalidDataException is expected; the test then checks that no escape.txt appeared in
    // Updates and that active-game.txt was not written.
    await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallOrRepairAsync(manifest, ""));
    Assert.False(File.Exists(Path.Combine(root, "Updates", "escape.txt")));
    Assert.False(File.Exists(Path.Combine(root, "active-game.txt")));
  }
}
