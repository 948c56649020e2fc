/*
 * Writes two admin users to a JSON file in the test folder, then builds and starts the
 * SoltedexStandIn app on a free loopback port. It exposes the base Url and stops and disposes the
 * app on DisposeAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EvvaTro.Stubs.SoltedexServer;
using Microsoft.AspNetCore.Builder;

namespace EvvaTro.Tests;

/// <summary>
/// The Soltedex stand-in on a free loopback port, with users from a file the test writes.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    /// <summary>
    /// Login and Password match the first user in the file written below; OtherLogin matches the
    /// second.
    /// </summary>
    public const string Login = "anna@firm.test", Password = "secret-1", OtherLogin = "boris@firm.test";
    private readonly WebApplication _app;
    public string Url { get; }

    private StandInServer(WebApplication app, string url) { _app = app; Url = url; }

    public static async Task<StandInServer> StartAsync(TempFolder temp)
    {
        var users = temp.File("users.json");
        // The anonymous type's property names are written as spelled, so the file carries
        // snake_case keys such as full_name.
        await File.WriteAllTextAsync(users, JsonSerializer.Serialize(new[]
        {
            new { login = Login, password = Password, full_name = "Смирнова Анна Петровна", role = "admin" },
            new { login = OtherLogin, password = "secret-2", full_name = "Волков Борис", role = "admin" },
        }));
        // Port 0 lets the OS pick a free port. The listener is stopped right after reading it, so
        // the app can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var app = SoltedexStandIn.Build(new StandInOptions(port, users));
        await app.StartAsync();
        return new StandInServer(app, $"http://127.0.0.1:{port}");
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
