/*
 * Test support that serves files from the update-server folder next to the test binaries through
 * HttpListener. It also registers itself as the headless Avalonia test application. Tests run one
 * at a time because every server overwrites the shared UPDATE_BASE_URL and tests change
 * environment variables and the UI culture. Started builds a view model and waits for its release
 * check.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using WelsaRio.Installer;
using WelsaRio.Installer.Services;
using WelsaRio.Installer.Tests;
using WelsaRio.Installer.ViewModels;

[assembly: AvaloniaTestApplication(typeof(StandIn))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaRio.Installer.Tests;

/// <summary>
/// Serves the update-server stand-in's files (stubs/update-server) on a free loopback port and points
/// UPDATE_BASE_URL at it. The links in its metadata name this server; <c>edit</c> may change any JSON file.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Request paths map directly under this folder.
    /// </summary>
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "update-server");
    private readonly HttpListener _listener = new();
    private readonly Func<string, string> _edit;
    private readonly string _url;

    public StandIn(Func<string, string>? edit = null)
    {
        _edit = edit ?? (json => json);
        // Binding port 0 lets the system choose a free port, which is released and then given to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        // Each new StandIn overwrites this variable, so services created afterwards reach the
        // newest server.
        Environment.SetEnvironmentVariable("UPDATE_BASE_URL", _url);
        // Serving runs in the background, and the constructor returns once the listener has
        // started.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Found through the assembly attribute: the real App, run on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A view model built as App builds it, once its release check has ended.</summary>
    public static async Task<InstallerViewModel> Started(string culture = "en-US")
    {
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        var vm = new InstallerViewModel(new DownloadService());
        // Polls every 10 ms until LoadMetadataAsync clears the flag, after either success or
        // failure.
        while (vm.IsLoadingMetadata)
            await Task.Delay(10);
        return vm;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            // Closing the listener ends this loop, either through the IsListening check or through
            // an exception from this wait.
            var context = await _listener.GetContextAsync();
            // Maps the URL path onto Root, e.g. /available.json becomes
            // update-server/available.json.
            var file = Path.Combine(Root, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
            {
                // A JSON file is read as text, its fixed base address is replaced with this
                // server's URL, and the result goes through edit. Other files are sent byte for
                // byte.
                var body = file.EndsWith(".json")
                    ? Encoding.UTF8.GetBytes(_edit(File.ReadAllText(file).Replace("http://127.0.0.1:8765/", _url)))
                    : File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it in both branches.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
