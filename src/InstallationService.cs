/*
 * Decides which manifest files an install folder lacks and brings them into place. A scan checks
 * each listed file under the folder and collects the missing or differing ones with their total
 * size. Installing reruns that scan, downloads each collected file through the manifest client
 * beside its target, checks it again and swaps it in, reporting byte-weighted progress. One
 * size-and-SHA-256 helper checks both installed files and fresh downloads.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Hyperion.OnlineSetup;

internal enum SetupMode
{
    Install,
    Update,
    Repair
}

internal enum PackageArchitecture
{
    X64,
    Arm64
}

internal static class PackageArchitectureExtensions
{
    /// <summary>
    /// Only an Arm64 operating system maps to Arm64; any other, x86 included, maps to X64.
    /// </summary>
    public static PackageArchitecture DetectRecommended()
        => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? PackageArchitecture.Arm64 : PackageArchitecture.X64;

    public static bool TryParse(string? value, out PackageArchitecture architecture)
    {
        // Matching ignores case; for null or any other value the out parameter is X64 and the
        // result is false.
        var arm64 = string.Equals(value, "arm64", StringComparison.OrdinalIgnoreCase);
        architecture = arm64 ? PackageArchitecture.Arm64 : PackageArchitecture.X64;
        return arm64 || string.Equals(value, "x64", StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed record ScanResult(IReadOnlyList<ManifestFile> RequiredFiles, long RequiredBytes);

/// <summary>
/// Compares, installs and removes the manifest's files in an install folder.
/// </summary>
internal sealed class InstallationService(ManifestClient client)
{
    // A file is required when it is missing or its size or SHA-256 differs from the manifest's.
    public Task<ScanResult> ScanAsync(SetupManifest manifest, string installDirectory, IProgress<SetupProgress> progress, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var required = new List<ManifestFile>();
            for (var index = 0; index < manifest.Files.Count; index++)
            {
                var file = manifest.Files[index];
                var target = Path.Combine(installDirectory, file.Path);
                if (!File.Exists(target) || !Matches(target, file))
                    required.Add(file);
                // Percent counts files, not bytes: with 3 files it reports 33, 66, then 100.
                progress.Report(new("Scanning", file.Path, (index + 1) * 100 / manifest.Files.Count));
            }
            return new ScanResult(required, required.Sum(file => file.Size));
        }, cancellationToken);

    // Install, update and repair download the required files beside their targets, and move
    // them into place once checked.
    public async Task InstallAsync(SetupManifest manifest, string installDirectory, SetupMode mode, IProgress<SetupProgress> progress, CancellationToken cancellationToken)
    {
        var scan = await ScanAsync(manifest, installDirectory, progress, cancellationToken);
        long completed = 0;
        foreach (var file in scan.RequiredFiles)
        {
            var target = Path.Combine(installDirectory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Downloading to a sibling file keeps a rejected or interrupted download from
            // replacing the installed copy.
            var temporary = target + ".download";
            try
            {
                using (var stream = File.Create(temporary))
                    await client.DownloadAsync(file.Path, stream, cancellationToken);
                if (!Matches(temporary, file))
                    throw new InvalidDataException($"Downloaded '{file.Path}' does not match the manifest.");
                // File.Move without an overwrite flag throws when the target exists, so the old
                // file is deleted first.
                File.Delete(target);
                File.Move(temporary, target);
            }
            finally
            {
                File.Delete(temporary);
            }
            completed += file.Size;
            // Byte-weighted: 250 of 1000 required bytes gives 25; if every required file is empty,
            // it reports 100.
            var percent = scan.RequiredBytes == 0 ? 100 : (int)(completed * 100 / scan.RequiredBytes);
            progress.Report(new(mode.ToString(), file.Path, percent, completed, scan.RequiredBytes));
        }
    }

    public void Uninstall(string installDirectory, IProgress<SetupProgress> progress)
    {
        Directory.Delete(installDirectory, true);
        progress.Report(new("Uninstall", installDirectory, 100));
    }

    private static bool Matches(string path, ManifestFile file)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length != file.Size)
            return false;
        using var sha256 = SHA256.Create();
        // Size is checked before hashing; the hex digest without dashes is compared ignoring case,
        // so a manifest digest in either case matches.
        return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
