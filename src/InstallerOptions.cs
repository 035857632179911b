/*
 * Holds the setup's startup settings and builds them from environment variables and command-line
 * arguments. Each manifest URL resolves from an architecture-specific value, then a generic one,
 * then a built-in default, and GetManifestUri picks the one for the chosen architecture. Flags
 * select self-test, scan-only, uninstall or updater behaviour for the caller.
 */
namespace Hyperion.OnlineSetup;

internal sealed class InstallerOptions
{
    public const string DefaultX64ManifestUrl = "https://updates.example/manifest-x64.json";
    public const string DefaultArm64ManifestUrl = "https://updates.example/manifest-arm64.json";
    public Uri X64ManifestUri { get; init; } = new(DefaultX64ManifestUrl);
    public Uri Arm64ManifestUri { get; init; } = new(DefaultArm64ManifestUrl);
    /// <summary>
    /// Defaults to the host architecture when the object is built without Parse.
    /// </summary>
    public PackageArchitecture RequestedArchitecture { get; init; } = PackageArchitectureExtensions.DetectRecommended();
    public string? RequestedInstallDirectory { get; init; }
    public bool SelfTest { get; init; }
    public bool ScanOnly { get; init; }
    public bool StartInUninstallMode { get; init; }
    public bool UpdaterMode { get; init; }
    public Uri GetManifestUri(PackageArchitecture architecture)
        => architecture == PackageArchitecture.Arm64 ? Arm64ManifestUri : X64ManifestUri;

    public static InstallerOptions Parse(string[] args)
    {
        // Environment values are read first so that matching command-line flags, handled below,
        // replace them.
        var genericUrl = Environment.GetEnvironmentVariable("HYPERION_MANIFEST_URL");
        var x64 = Environment.GetEnvironmentVariable("HYPERION_X64_MANIFEST_URL");
        var arm64 = Environment.GetEnvironmentVariable("HYPERION_ARM64_MANIFEST_URL");
        string? installDir = null;
        var architecture = PackageArchitectureExtensions.DetectRecommended();
        var selfTest = false;
        var scanOnly = false;
        var startInUninstallMode = false;
        // Updater mode is also switched on by the executable's name, for example a file named
        // setup-updater.exe, whatever the flags say.
        var updaterMode = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? string.Empty)
            .Contains("updater", StringComparison.OrdinalIgnoreCase);
        for (int index = 0; index < args.Length; index++)
        {
            // Flags match case-insensitively; unknown arguments, and a value flag given last with
            // nothing after it, are skipped silently.
            switch (args[index].ToLowerInvariant())
            {
                case "--manifest" when index + 1 < args.Length:
                    // The pre-increment consumes the next argument as the value so the loop does
                    // not treat it as a flag.
                    genericUrl = args[++index];
                    break;
                case "--x64-manifest" when index + 1 < args.Length:
                    x64 = args[++index];
                    break;
                case "--arm64-manifest" when index + 1 < args.Length:
                    arm64 = args[++index];
                    break;
                case "--architecture" when index + 1 < args.Length:
                    if (!PackageArchitectureExtensions.TryParse(args[++index], out architecture))
                        throw new ArgumentException("Architecture must be x64 or arm64.");
                    break;
                case "--install-dir" when index + 1 < args.Length:
                    installDir = args[++index];
                    break;
                case "--self-test":
                    selfTest = true;
                    break;
                case "--scan-only":
                    scanOnly = true;
                    break;
                case "--uninstall":
                    startInUninstallMode = true;
                    break;
                case "--updater":
                    updaterMode = true;
                    break;
            }
        }
        if (!string.IsNullOrWhiteSpace(genericUrl))
        {
            // The generic URL only fills architectures that have no specific value from a flag or
            // the environment.
            x64 ??= genericUrl;
            arm64 ??= genericUrl;
        }
        return new InstallerOptions
        {
            X64ManifestUri = new Uri(string.IsNullOrWhiteSpace(x64) ? DefaultX64ManifestUrl : x64, UriKind.Absolute),
            Arm64ManifestUri = new Uri(string.IsNullOrWhiteSpace(arm64) ? DefaultArm64ManifestUrl : arm64, UriKind.Absolute),
            RequestedArchitecture = architecture,
            RequestedInstallDirectory = installDir,
            SelfTest = selfTest,
            ScanOnly = scanOnly,
            StartInUninstallMode = startInUninstallMode,
            UpdaterMode = updaterMode
        };
    }
}
