/*
 * Takes one installation through its whole life against the local UpdateSite: install, scans
 * before and after damage, repair, a failed update and uninstall. A scan's RequiredFiles lists
 * what still needs downloading; the asserts pin that a clean folder needs nothing and that a stray
 * unlisted file adds nothing.
 */
namespace Hyperion.OnlineSetup.Tests;

public sealed class InstallationServiceTests
{
    [Fact]
    public async Task InstallScanRepairAndUninstall()
    {
        using var site = new UpdateSite();
        var manifest = await site.Client.LoadAsync(default);
        var service = new InstallationService(site.Client);
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var executable = Path.Combine(folder, "Hyperion.exe");
        var progress = new Progress<SetupProgress>();
        await service.InstallAsync(manifest, folder, SetupMode.Install, progress, default);
        Assert.Empty((await service.ScanAsync(manifest, folder, progress, default)).RequiredFiles);
        // A missing file and one of the same size with other bytes are required.
        File.Delete(Path.Combine(folder, "data/settings.txt"));
        File.WriteAllText(executable, File.ReadAllText(executable).ToUpperInvariant());
        File.WriteAllText(Path.Combine(folder, "mine"), "");
        var scan = await service.ScanAsync(manifest, folder, progress, default);
        // Every listed file is required, so the served manifest lists just these two files, and
        // the extra file "mine" is not counted.
        Assert.Equal((manifest.Files.Count, manifest.Files.Sum(file => file.Size)), (scan.RequiredFiles.Count, scan.RequiredBytes));
        await service.InstallAsync(manifest, folder, SetupMode.Repair, progress, default);
        Assert.Empty((await service.ScanAsync(manifest, folder, progress, default)).RequiredFiles);
        // A mismatched download leaves the target and no other file.
        File.WriteAllText(executable, "old");
        // Keeps only the first file and swaps its hash, so the downloaded bytes fail the check.
        var tampered = manifest with { Files = [manifest.Files[0] with { Sha256 = new string('0', 64) }] };
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(tampered, folder, SetupMode.Update, progress, default));
        Assert.Equal("old", File.ReadAllText(executable));
        // Three files remain, the two listed ones plus "mine", so the failed download left no
        // temporary file behind.
        Assert.Equal(3, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
        service.Uninstall(folder, progress);
        Assert.False(Directory.Exists(folder));
    }
}
