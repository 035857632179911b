/*
 * Locates an installed Hyperion.exe and reads its version. Detect builds an ordered list of
 * candidate folders, from the caller's directory, registry InstallLocation values, default folders
 * and uninstall entries. The first folder that holds Hyperion.exe wins, and its version comes from
 * ReadFileVersion. Registry and version reads return null on any exception, so a bad key or
 * unreadable file just skips that source. ParseVersion and ReadFileVersion share NormalizeVersion.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Hyperion.OnlineSetup;

// The folder Detect found, if any, and the version of its Hyperion.exe.
internal sealed record InstallationDetection(string? InstallDirectory, string? LocalVersion)
{
	public bool IsInstalled => InstallDirectory is not null;
}

static class InstallationLocator
{
	private const string AppRegistryPath = @"SOFTWARE\DALDADEX MUSIC\HyperION";
	private static readonly string[] UninstallRegistryPaths =
	[
		@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A76EC612-80B4-4D42-AB3D-7ED06030EF1B}_is1",
		@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\HyperIONOnlineSetup",
		@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{A76EC612-80B4-4D42-AB3D-7ED06030EF1B}_is1",
		@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\HyperIONOnlineSetup"
	];

	public static InstallationDetection Detect(string? requestedDirectory = null)
	{
		// List order is priority: the requested directory first, then registry values, then
		// default folders, with uninstall entries appended after.
		var candidates = new List<string?>
		{
			requestedDirectory,
			ReadRegistryInstallLocation(RegistryHive.LocalMachine, AppRegistryPath),
			ReadRegistryInstallLocation(RegistryHive.CurrentUser, AppRegistryPath),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HyperION"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "HyperION")
		};

		foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
			foreach (var path in UninstallRegistryPaths)
				candidates.Add(ReadRegistryInstallLocation(hive, path));

		// Duplicates are compared case-insensitively before environment expansion, so a raw and an
		// expanded spelling of one folder are both tried.
		foreach (var candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
		{
			// Removing a trailing separator turns "C:\Apps\HyperION\" into "C:\Apps\HyperION".
			var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate!)).TrimEnd(Path.DirectorySeparatorChar);
			var executable = Path.Combine(fullPath, "Hyperion.exe");
			if (File.Exists(executable))
				return new(fullPath, ReadFileVersion(executable));
		}

		// Both null makes IsInstalled false.
		return new(null, null);
	}

	public static string? ReadFileVersion(string executable)
	{
		try
		{
			var info = FileVersionInfo.GetVersionInfo(executable);
			// ProductVersion is used only when FileVersion is blank.
			return NormalizeVersion(string.IsNullOrWhiteSpace(info.FileVersion) ? info.ProductVersion : info.FileVersion);
		}
		catch
		{
			return null;
		}
	}

	public static Version? ParseVersion(string? value)
		=> Version.TryParse(NormalizeVersion(value), out var version) ? version : null;

	private static string? NormalizeVersion(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
			return null;

		// Only the leading run of digits and dots is kept: "1.2.3-beta" gives "1.2.3", "2.0."
		// gives "2.0", and "v1.0" gives nothing, so null.
		var text = new string(value.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()).TrimEnd('.');
		return string.IsNullOrWhiteSpace(text) ? null : text;
	}

	private static string? ReadRegistryInstallLocation(RegistryHive hive, string path)
	{
		try
		{
			// The 64-bit view is opened, and the WOW6432Node paths reach 32-bit entries
			// explicitly.
			using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
			using var key = root.OpenSubKey(path);
			// A missing key or a non-string value yields null.
			return key?.GetValue("InstallLocation") as string;
		}
		catch
		{
			return null;
		}
	}
}
