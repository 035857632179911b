/*
 * Starts an HttpListener on a free loopback port and answers each request in a background loop
 * with the matching file from the stub folder, or 404; Client points at its x64 manifest.
 */
using System.Net;
using System.Net.Sockets;

namespace Hyperion.OnlineSetup.Tests;

// Serves the stub update site, stubs/updates, on 127.0.0.1.
internal sealed class UpdateSite : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly ManifestClient Client;

    public UpdateSite()
    {
        // Port 0 lets the system pick a free port, which is released again so HttpListener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        listener.Prefixes.Add($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        listener.Start();
        Client = new(new(listener.Prefixes.First() + "manifest-x64.json"), PackageArchitecture.X64);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // The stub folder sits four levels above the test output folder.
                var path = AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs/updates" + context.Request.Url.AbsolutePath;
                context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                // A missing file gets an empty body with status 404.
                context.Response.Close(File.Exists(path) ? File.ReadAllBytes(path) : [], true);
            }
        });
    }

    public void Dispose()
    {
        Client.Dispose();
        listener.Close();
    }
}
