/*
 * Shows one window that picks an architecture, loads that architecture's manifest, decides between
 * install, update and repair, and runs that job or an uninstall. RefreshAsync replaces the
 * ManifestClient, detects the installation again and reloads the manifest. RunAsync passes that
 * client and manifest to InstallationService, then refreshes with its outcome as the status text.
 * The client, manifest, detection and mode fields are written by RefreshAsync and read by
 * UpdateControls and RunAsync, so a job relies on an earlier refresh having set them.
 */
namespace Hyperion.OnlineSetup;

/// <summary>
/// Finds the installation, loads the chosen manifest and runs one job.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly InstallerOptions options;
    private readonly TextBox folderBox = new() { Left = 12, Top = 12, Width = 400 };
    private readonly ComboBox architectureBox = new() { Left = 12, Top = 44, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox uninstallBox = new() { Left = 150, Top = 44, Text = "Uninstall" };
    private readonly Label statusLabel = new() { Left = 12, Top = 76, Width = 400, Height = 36 };
    private readonly ProgressBar progressBar = new() { Left = 12, Top = 116, Width = 400 };
    private readonly Button actionButton = new() { Left = 312, Top = 150, Width = 100 };
    private ManifestClient? client;
    private SetupManifest? manifest;
    /// <summary>
    /// Starts with both values null so Uninstalling and UpdateControls can read it before the first
    /// refresh finishes.
    /// </summary>
    private InstallationDetection detection = new(null, null);
    /// <summary>
    /// Holds the enum's default until a manifest loads, and keeps its last value when a later load
    /// fails.
    /// </summary>
    private SetupMode mode;

    public MainForm(InstallerOptions options)
    {
        this.options = options;
        Text = "HyperION Setup";
        ClientSize = new Size(424, 186);
        // RefreshAsync casts SelectedItem back to PackageArchitecture, so the requested
        // architecture has to be one of these two items.
        architectureBox.Items.AddRange([PackageArchitecture.X64, PackageArchitecture.Arm64]);
        architectureBox.SelectedItem = options.RequestedArchitecture;
        uninstallBox.Checked = options.StartInUninstallMode;
        Controls.AddRange([folderBox, architectureBox, uninstallBox, statusLabel, progressBar, actionButton]);
        // Updater mode starts the job by itself once the first manifest is loaded.
        Shown += async (_, _) =>
        {
            await RefreshAsync();
            // A failed load leaves manifest null, so the updater starts nothing and the error
            // stays in the status label.
            if (options.UpdaterMode && manifest is not null)
                await RunAsync();
        };
        // The manifest URI and client depend on the architecture, so a change reloads everything.
        architectureBox.SelectedIndexChanged += async (_, _) => await RefreshAsync();
        // Toggling uninstall changes only the button's text and enabled state, so no reload is
        // needed.
        uninstallBox.CheckedChanged += (_, _) => UpdateControls(false);
        actionButton.Click += async (_, _) => await RunAsync();
    }

    /// <summary>
    /// Uninstall wins only when an installation was detected; with nothing installed the box is
    /// ignored and the manifest's action stays.
    /// </summary>
    private bool Uninstalling => uninstallBox.Checked && detection.IsInstalled;

    /// <summary>
    /// RunAsync passes its outcome as result so the message survives the refresh; with null the
    /// label shows the installed and available versions.
    /// </summary>
    private async Task RefreshAsync(string? result = null)
    {
        UpdateControls(true);
        var architecture = (PackageArchitecture)architectureBox.SelectedItem;
        // Each ManifestClient owns an HttpClient, so the old one is disposed before it is
        // replaced.
        client?.Dispose();
        client = new ManifestClient(options.GetManifestUri(architecture), architecture);
        detection = InstallationLocator.Detect(options.RequestedInstallDirectory);
        // The detected folder wins, then the requested one, then
        // LocalApplicationData\Programs\HyperION; each refresh overwrites anything typed in the
        // box.
        folderBox.Text = detection.InstallDirectory ?? options.RequestedInstallDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "HyperION");
        try
        {
            manifest = await client.LoadAsync(CancellationToken.None);
            ManifestValidator.Validate(manifest, client.Architecture);
            var localVersion = InstallationLocator.ParseVersion(detection.LocalVersion);
            // Local "1.2" against available "1.3" gives Update, "1.3" against "1.3" or a newer
            // local gives Repair, and an unreadable local version also gives Update.
            mode = !detection.IsInstalled ? SetupMode.Install
                : localVersion is null || localVersion < InstallationLocator.ParseVersion(manifest.Application.FileVersion) ? SetupMode.Update
                : SetupMode.Repair;
            statusLabel.Text = result ?? $"Installed: {(detection.IsInstalled ? detection.LocalVersion ?? "unknown version" : "none")}. Available: {manifest.Application.FileVersion}.";
        }
        catch (Exception ex)
        {
            // Clearing the manifest disables the button unless an uninstall is still possible.
            manifest = null;
            statusLabel.Text = ex.Message;
        }
        UpdateControls(false);
    }

    private void UpdateControls(bool busy)
    {
        folderBox.Enabled = architectureBox.Enabled = !busy;
        uninstallBox.Enabled = !busy && detection.IsInstalled;
        actionButton.Enabled = !busy && (Uninstalling || manifest is not null);
        // The button text doubles as the mode label, and RunAsync reuses it in its finished
        // message.
        actionButton.Text = Uninstalling ? "Uninstall" : mode.ToString();
    }

    private async Task RunAsync()
    {
        var service = new InstallationService(client!);
        // Progress created on the UI thread posts each report back to it, so the handler can touch
        // controls; Percent must stay within the bar's default 0 to 100.
        var progress = new Progress<SetupProgress>(value =>
        {
            progressBar.Value = value.Percent;
            statusLabel.Text = $"{value.Phase}: {value.Detail}";
        });
        UpdateControls(true);
        string result;
        try
        {
            // Uninstall removes the detected folder, not the typed one, while install uses the
            // typed folder and the mode from the last refresh.
            if (Uninstalling)
                service.Uninstall(detection.InstallDirectory!, progress);
            else
                await service.InstallAsync(manifest!, folderBox.Text, mode, progress, CancellationToken.None);
            // Read before the refresh changes the button, giving for example "Update finished.".
            result = $"{actionButton.Text} finished.";
        }
        catch (Exception ex)
        {
            // Any failure becomes the status text instead of escaping the event handler.
            result = ex.Message;
        }
        // Refreshing again detects the new state, so the version, mode and button reflect the
        // finished job.
        await RefreshAsync(result);
    }
}
