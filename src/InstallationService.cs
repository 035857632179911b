using System.Diagnostics.CodeAnalysis;

namespace Hyperion.OnlineSetup;

internal enum SetupMode
{
    Install,
    Update,
    Repair
}

/// <summary>
/// Selects the manifest URI; every value except Arm64 uses x64.
/// </summary>
internal enum PackageArchitecture
{
    X64,
    Arm64
}
