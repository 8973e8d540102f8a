/*
 * The licence session against the licence server stand-in (stubs/AuthServer, started here for each
 * test on a free loopback port), which refuses everything: every call of BotAuthorization ends in
 * a refusal or an error and the bot does not start. Then the rules it rests on: the API base check
 * (https, or http on loopback) and the kinds of refusal.
 */
using System.Net;
using System.Net.Sockets;
using AuthServer;
using Xunit;
using static RSBot.Core.BotAuthorization;

namespace RSBot.Core.Tests;

public sealed class LicenceTests : IDisposable
{
    private const string BadAddress = "Địa chỉ AuthServer không hợp lệ.";
    private readonly LicenceServer _server = new(FreePort());

    public LicenceTests() => UseApi($"http://127.0.0.1:{_server.Port}/api");

    public void Dispose()
    {
        UseApi($"http://127.0.0.1:{_server.Port}/api");
        _server.Dispose();
    }

    [Fact]
    public async Task Every_licence_call_ends_in_a_refusal()
    {
        // The address passes; the device key (Windows CNG) does not exist here, so Initialize fails.
        Assert.False(BotAuthorization.Initialize(out var error));
        Assert.NotEqual(BadAddress, error);

        var login = await LoginAsync("jalle", "secret", remember: true);
        Assert.False(login.Success);
        Assert.Equal("Máy chủ từ chối: HTTP 403.", login.Message);
        Assert.Equal(LoginFailureKind.ServerDenied, login.FailureKind);

        Assert.False((await TryRestoreSessionAsync(forceRefresh: true)).Success);
        var change = await ChangePasswordAsync("new-secret");
        Assert.False(change.Success);
        Assert.Equal(LicenceServer.SessionRefused, change.Message);
        var session = await StartSessionAsync();
        Assert.False(session.Success);
        Assert.NotEmpty(session.Message);

        Assert.False(IsAuthorized);
        Assert.False(HasCapability("bot.run"));
        Assert.False(IsVip);
        Assert.Throws<InvalidOperationException>(() => TakePackKey(out _, out _));
        Assert.False(CanStart("start the bot"));
        Assert.False(Kernel.Bot.Start());
        Assert.False(Kernel.Bot.Running);
    }

    [Theory]
    [InlineData("http://licence.invalid/api", true)]
    [InlineData("ftp://127.0.0.1/api", true)]
    [InlineData("not an address", true)]
    [InlineData("https://licence.invalid/api", false)]
    [InlineData("http://[::1]:9/api", false)]
    public void Api_base_must_be_https_or_loopback_http(string api, bool refused)
    {
        Assert.Equal(refused, UseApi(api) == BadAddress);
    }

    [Fact]
    public async Task Sign_in_past_ten_attempts_a_minute_is_rate_limited()
    {
        for (var i = 0; i < 10; i++)
            Assert.Equal(LoginFailureKind.ServerDenied, (await LoginAsync("jalle", "secret", false)).FailureKind);
        var limited = await LoginAsync("jalle", "secret", false);
        Assert.Equal(LoginFailureKind.RateLimited, limited.FailureKind);
        Assert.Equal("Máy chủ từ chối: HTTP 429.", limited.Message);
    }

    [Fact]
    public async Task Sign_in_without_a_licence_server_reports_the_connection()
    {
        UseApi($"http://127.0.0.1:{FreePort()}/api");
        var login = await LoginAsync("jalle", "secret", false);
        Assert.False(login.Success);
        Assert.StartsWith("Không kết nối được máy chủ xác thực: ", login.Message);
    }

    private static string UseApi(string api)
    {
        Environment.SetEnvironmentVariable("RSBOT_AUTH_API", api);
        BotAuthorization.Initialize(out var error);
        return error;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
