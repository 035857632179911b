namespace Hyperion.OnlineSetup;

/// <summary>
/// Immutable progress snapshot.
/// </summary>
internal sealed record SetupProgress(string Phase, string Detail, int Percent, long CompletedBytes = 0, long TotalBytes = 0);
