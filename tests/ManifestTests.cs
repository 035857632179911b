/*
 * Loads the served manifest end to end through UpdateSite, then feeds the validator one broken
 * rule at a time.
 */
using System.Net.Http;

namespace Hyperion.OnlineSetup.Tests;

public sealed class ManifestTests
{
    [Fact]
    public async Task SelfTestLoadsAndValidatesTheServedManifest()
    {
        using var site = new UpdateSite();
        var manifest = await site.Client.LoadAsync(default);
        ManifestValidator.Validate(manifest, PackageArchitecture.X64);
        // The file path resolves against the manifest URI, replacing its last segment.
        Assert.Equal("/data/settings.txt", site.Client.GetFileUri("data/settings.txt").AbsolutePath);
        // A missing file comes back as 404, which surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => site.Client.DownloadAsync("none", Stream.Null, default));
    }

    [Fact]
    public void ValidatorRejectsEachBrokenRule()
    {
        var hash = new string('a', 64);
        var valid = new SetupManifest(1, "X64", new("1.2", "Hyperion.exe"), [new("Hyperion.exe", 1, hash)]);
        // Adds a second file to the valid manifest, so each case below breaks just one file rule.
        SetupManifest With(ManifestFile file) => valid with { Files = [valid.Files[0], file] };
        ManifestValidator.Validate(valid, PackageArchitecture.X64);
        // "v1" does not parse, "a.exe" is unlisted, " " is blank, "HYPERION.EXE" repeats the
        // executable ignoring case, and 'g' is not hex.
        foreach (var manifest in new[]
        {
            valid with { Schema = 2 }, valid with { Architecture = "arm64" }, valid with { Application = new("v1", "Hyperion.exe") },
            valid with { Files = [] }, valid with { Application = new("1.2", "a.exe") }, With(new(" ", 1, hash)),
            With(new("/a", 1, hash)), With(new("data/../../a", 1, hash)), With(new("HYPERION.EXE", 1, hash)),
            With(new("a", -1, hash)), With(new("a", 1, new string('g', 64)))
        })
            Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(manifest, PackageArchitecture.X64));
    }
}
