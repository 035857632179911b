namespace Hyperion.OnlineSetup;

// The update server's manifest, read from camelCase JSON.
internal sealed record SetupManifest(int Schema, string Architecture, ManifestApplication Application, IReadOnlyList<ManifestFile> Files);

internal sealed record ManifestApplication(string FileVersion, string Executable);

// Path is relative to the install folder, with '/' between folders.
internal sealed record ManifestFile(string Path, long Size, string Sha256);
