/*
 * Starts the court-site HTTP service on a loopback port chosen at random and writes the program's
 * monitoring settings so that every court host resolves to it. A default card is published to the
 * cases file before start-up, and tests call Publish again to change what the site returns. The
 * instance StartAsync and StopAsync can restart the same options, and disposal stops it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EvvaTro.Core.Workspace;
using EvvaTro.Stubs.CourtSite;
using Microsoft.AspNetCore.Builder;

namespace EvvaTro.Tests;

/// <summary>
/// The court-site stand-in on a free loopback port, with the program's monitoring settings
/// pointing every court host at it; its cases are a file the test rewrites between checks.
/// </summary>
public sealed class CourtSiteServer : IAsyncDisposable
{
    public const string CardUrl = "https://mos-gorsud.ru/rs/savelovskij/services/cases/civil/details/1";
    public const string Uid = "77RS0001-01-2026-000123-45";
    private readonly CourtSiteOptions _options;
    private WebApplication? _app;

    /// <summary>
    /// The constructor is private, so instances come only from the static StartAsync, which also
    /// writes the settings and the first cases file.
    /// </summary>
    private CourtSiteServer(CourtSiteOptions options) => _options = options;

    /// <summary>
    /// The hearing text is the one part that varies, so a test can publish a changed card to
    /// simulate a new hearing date.
    /// </summary>
    public static CourtCase Card(string hearing = "20.12.2026 10:00") => new(
        "rs/savelovskij/services/cases/civil/details/1", "2-15/2026", Uid, "Савёловский районный суд", "Иванова И. И.",
        "Назначено судебное заседание", "Взыскание долга", [new("Истец", "ООО Ромашка"), new("Ответчик", "ООО Лютик")], [new(hearing, "Зал 5", "")]);

    public static async Task<CourtSiteServer> StartAsync(TempFolder temp)
    {
        // Binding to port 0 lets the OS pick a free port, and the listener is stopped so the site
        // can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new CourtSiteServer(new CourtSiteOptions(port, temp.File("court-cases.json")));
        server.Publish(Card());
        // The app data folder may not exist yet in a test run. The "*" key maps every court host
        // to the local site.
        Directory.CreateDirectory(AppDataFolder.Path);
        await File.WriteAllTextAsync(AppDataFolder.File("monitoring.json"),
            JsonSerializer.Serialize(new { courtHosts = new Dictionary<string, string> { ["*"] = $"http://127.0.0.1:{port}" } }));
        await server.StartAsync();
        return server;
    }

    public void Publish(params CourtCase[] cases) => File.WriteAllText(_options.CasesFile, JsonSerializer.Serialize(cases, CourtSiteStandIn.Json));

    /// <summary>
    /// Each start builds a new app from the same options, so a stop followed by a start gives a
    /// fresh site reading the same cases file.
    /// </summary>
    public async Task StartAsync()
    {
        _app = CourtSiteStandIn.Build(_options);
        await _app.StartAsync();
    }

    public async Task StopAsync()
    {
        // The null check and the reset make StopAsync safe to call twice, so DisposeAsync after an
        // explicit stop does nothing.
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
