using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using AutoIntake.Crypto;
using AutoIntake.Services;
using AutoIntake.Stubs;
using static AutoIntake.Tests.TestApp;

namespace AutoIntake.Tests;

public class ConfigClientTests
{
    static Task<ConfigResult> Fetch(string code) => ConfigClient.FetchAsync(IntakeCode.Normalize(code)!);

    /// <summary>Points the client at a server that gives every request the same answer.</summary>
    static async Task<ConfigResult> FetchFrom(int status, byte[] body)
    {
        await using var app = Server.Create("http://127.0.0.1:0");
        app.Run(ctx => { ctx.Response.StatusCode = status; return ctx.Response.Body.WriteAsync(body).AsTask(); });
        await app.StartAsync();
        return await FetchAt(app.Urls.First());
    }

    static async Task<ConfigResult> FetchAt(string url)
    {
        ConfigClient.BaseUrl = url;
        try { return await Fetch(ValidCode); }
        finally { ConfigClient.BaseUrl = IntakeUrl; }
    }

    [Fact]
    public async Task The_stand_in_gives_ok_not_found_and_expired()
    {
        var ok = await Fetch(ValidCode);
        Assert.Equal(ConfigStatus.Ok, ok.Status);
        Assert.Equal("demo-2026-001", ok.Config!.Intake);

        Assert.Equal(ConfigStatus.CodeNotFound, (await Fetch("K7QF9-XTRM2-WDPB4-H6NVZ-3J8KC")).Status);

        var expired = await Fetch(ExpiredCode);
        Assert.Equal(ConfigStatus.Expired, expired.Status);
        Assert.Equal(new DateTimeOffset(2025, 2, 1, 0, 0, 0, TimeSpan.Zero), expired.Config!.Expires);
    }

    [Fact]
    public async Task A_failing_server_or_an_unreadable_config_is_reported()
    {
        var error = await FetchFrom(503, []);
        Assert.Equal(ConfigStatus.ServerError, error.Status);
        Assert.Contains("HTTP 503", error.Detail);

        Assert.Equal(ConfigStatus.Malformed, (await FetchFrom(200, "{\"bucket\":\"b\"}"u8.ToArray())).Status);

        var code = IntakeCode.Normalize(ValidCode)!;
        var keyless = IntakeApi.Seal(code, """{"bucket":"b","expires":"2036-01-01T00:00:00Z"}"""u8.ToArray());
        Assert.Equal(ConfigStatus.Malformed, (await FetchFrom(200, keyless)).Status);
    }

    [Fact]
    public async Task Nothing_listening_is_a_network_error()
    {
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var result = await FetchAt($"http://127.0.0.1:{port}");
        Assert.Equal(ConfigStatus.NetworkError, result.Status);
        Assert.False(string.IsNullOrEmpty(result.Detail));
    }
}
