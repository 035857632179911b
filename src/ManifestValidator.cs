/*
 * Checks a deserialized manifest in a fixed order and stops at the first failure with an
 * InvalidDataException naming it. The version rule reuses InstallationLocator.ParseVersion, so a
 * version that passes here is one MainForm can compare with the installed one.
 */
namespace Hyperion.OnlineSetup;

/// <summary>
/// Throws InvalidDataException naming the first problem that keeps a manifest from installing.
/// </summary>
internal static class ManifestValidator
{
    public static void Validate(SetupManifest manifest, PackageArchitecture architecture)
    {
        Require(manifest.Schema == 1, $"Schema {manifest.Schema} is not supported.");
        Require(PackageArchitectureExtensions.TryParse(manifest.Architecture, out var found) && found == architecture, $"Architecture '{manifest.Architecture}' is not {architecture}.");
        Require(InstallationLocator.ParseVersion(manifest.Application.FileVersion) is not null, $"File version '{manifest.Application.FileVersion}' is not a version.");
        Require(manifest.Files.Count > 0, "No files are listed.");
        // Case-insensitive like Windows paths: "HYPERION.EXE" duplicates "Hyperion.exe", and the
        // executable lookup below ignores case too.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // Only whole segments are compared: "data/../../a" splits into data, .., .., a and
            // fails, while a name like "a..b" passes; "/a" fails as rooted.
            Require(!string.IsNullOrWhiteSpace(file.Path) && !Path.IsPathRooted(file.Path) && !file.Path.Split('/', '\\').Contains(".."), $"Path '{file.Path}' leaves the install folder.");
            Require(paths.Add(file.Path), $"'{file.Path}' is listed twice.");
            Require(file.Size >= 0, $"'{file.Path}' has a negative size.");
            // Exactly 64 hex digits, in either case.
            Require(file.Sha256 is { Length: 64 } && file.Sha256.All(Uri.IsHexDigit), $"'{file.Path}' has no valid SHA-256.");
        }
        Require(paths.Contains(manifest.Application.Executable), $"Executable '{manifest.Application.Executable}' is not listed.");
    }

    private static void Require(bool valid, string problem)
    {
        if (!valid)
            throw new InvalidDataException(problem);
    }
}
