/*
 * Starts the setup either as a console diagnostic or as the windowed installer. With self-test or
 * scan-only, it loads and validates the manifest for the requested architecture, prints one OK
 * line and returns 0, or writes the exception and returns 1. Otherwise it runs the main form until
 * it closes.
 */
namespace Hyperion.OnlineSetup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var options = InstallerOptions.Parse(args);
        if (options.SelfTest || options.ScanOnly)
        {
            try
            {
                var selectedArchitecture = options.RequestedArchitecture;
                using var client = new ManifestClient(options.GetManifestUri(selectedArchitecture), selectedArchitecture);
                // Main is synchronous, so async calls are waited on with GetAwaiter().GetResult(),
                // which rethrows the original exception rather than an AggregateException.
                var manifest = client.LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
                ManifestValidator.Validate(manifest, selectedArchitecture);
                if (options.ScanOnly)
                {
                    var detection = InstallationLocator.Detect(options.RequestedInstallDirectory);
                    if (!detection.IsInstalled)
                        throw new DirectoryNotFoundException("HyperION installation was not found for scan-only diagnostics.");
                    var scanner = new InstallationService(client);
                    var progress = new Progress<SetupProgress>(value =>
                    {
                        // Only multiples of 10 are printed; with 3 files, 33 and 66 are skipped
                        // and only 100 appears.
                        if (value.Percent % 10 == 0)
                            Console.WriteLine($"{value.Phase}: {value.Percent}%");
                    });
                    var scan = scanner.ScanAsync(manifest, detection.InstallDirectory!, progress, CancellationToken.None).GetAwaiter().GetResult();
                    // Scan-only never downloads; it reports how many files and bytes an update
                    // would fetch.
                    Console.WriteLine($"OK scan path={detection.InstallDirectory} local={detection.LocalVersion} remote={manifest.Application.FileVersion} requiredFiles={scan.RequiredFiles.Count} requiredBytes={scan.RequiredBytes}");
                }
                else
                {
                    Console.WriteLine($"OK schema={manifest.Schema} files={manifest.Files.Count} version={manifest.Application.FileVersion} entry={client.GetFileUri(manifest.Application.Executable)}");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        Application.Run(new MainForm(options));
        return 0;
    }
}
