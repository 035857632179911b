/*
 * Checks the precedence rules of InstallerOptions.Parse, and InstallationLocator's detection and
 * version parsing, against the real environment and file system.
 */
namespace Hyperion.OnlineSetup.Tests;

public sealed class SetupRulesTests
{
    [Fact]
    public void ParseAppliesItsRules()
    {
        // A switch beats its variable, the generic URL fills only unset ones, a last value switch is skipped.
        Environment.SetEnvironmentVariable("HYPERION_X64_MANIFEST_URL", "http://x64/");
        var options = InstallerOptions.Parse(["--X64-manifest", "http://switch/", "--manifest", "http://generic/", "--architecture", "ARM64", "--install-dir"]);
        Environment.SetEnvironmentVariable("HYPERION_X64_MANIFEST_URL", null);
        // The X64 switch beats its variable, the generic URL fills the unset Arm64 one, and
        // "--install-dir" with no value leaves the folder null.
        Assert.Equal(("http://switch/", "http://generic/", PackageArchitecture.Arm64, (string)null),
            (options.X64ManifestUri.AbsoluteUri, options.Arm64ManifestUri.AbsoluteUri, options.RequestedArchitecture, options.RequestedInstallDirectory));
        // An empty switch value falls back to the default, and the generic URL does not fill it.
        Assert.Equal(InstallerOptions.DefaultArm64ManifestUrl, InstallerOptions.Parse(["--arm64-manifest", "", "--manifest", "http://generic/"]).Arm64ManifestUri.AbsoluteUri);
        // A number is refused even though it could parse as an enum value.
        Assert.Throws<ArgumentException>(() => InstallerOptions.Parse(["--architecture", "1"]));
    }

    [Fact]
    public void LocatorFindsTheRequestedFolderAndReadsVersions()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Assert.False(InstallationLocator.Detect(folder).IsInstalled);
        File.Copy(typeof(SetupRulesTests).Assembly.Location, Path.Combine(folder, "Hyperion.exe"));
        Assert.Equal(new InstallationDetection(folder, "1.0.0.0"), InstallationLocator.Detect(folder + Path.DirectorySeparatorChar));
        Directory.Delete(folder, true);
        // "1.2.3-beta" gives 1.2.3, "1.2." gives 1.2, and "v1.2" gives null.
        Assert.Equal([new Version(1, 2, 3), new Version(1, 2), null], new[] { "1.2.3-beta", "1.2.", "v1.2" }.Select(InstallationLocator.ParseVersion));
    }
}
