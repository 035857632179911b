/*
 * Wraps one HttpClient bound to a single manifest URI and architecture. LoadAsync fetches and
 * deserializes the manifest, and DownloadAsync streams a listed file into the caller's stream.
 * Disposing it disposes that HttpClient.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hyperion.OnlineSetup;

/// <summary>
/// Reads the manifest and its files; a file's path resolves against the manifest URI.
/// </summary>
internal sealed class ManifestClient(Uri manifestUri, PackageArchitecture architecture) : IDisposable
{
    /// <summary>
    /// Web defaults match the server's camelCase names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient = new();

    public PackageArchitecture Architecture { get; } = architecture;

    public async Task<SetupManifest> LoadAsync(CancellationToken cancellationToken)
    {
        using var stream = await httpClient.GetStreamAsync(manifestUri);
        return await JsonSerializer.DeserializeAsync<SetupManifest>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("The manifest is empty.");
    }

    public Uri GetFileUri(string path) => new(manifestUri, path);

    public async Task DownloadAsync(string path, Stream destination, CancellationToken cancellationToken)
    {
        // GetStreamAsync throws HttpRequestException on a non-success status such as 404.
        using var stream = await httpClient.GetStreamAsync(GetFileUri(path));
        await stream.CopyToAsync(destination, cancellationToken);
    }

    public void Dispose() => httpClient.Dispose();
}
