/*
 * Runs the relay program inside the test process on a free loopback port, then tests RelayApi and
 * SecureChannel against it. The relay starts once, and every test awaits that same start.
 * NewSessionAsync sets the client key in the process environment before each session is created,
 * because AppInfo reads that key on every request. The tests cover creating and joining a session,
 * the mapping of errors to RelayException, the URL rules, and a full secured exchange that ends
 * with the "bye" close reason.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Obsalin.Shared;
using Xunit;

namespace Obsalin.Shared.Tests;

/// <summary>
/// Sessão e canal pela RelayApi e SecureChannel, contra o stand-in do relay (stubs/Relay) numa porta livre.
/// Numa só classe porque os testes mexem em OBSALIN_CLIENT_KEY, que é do processo.
/// </summary>
public sealed class RelayTests
{
    private const string ClientKey = "chave-do-teste", TechCredential = "credencial-do-teste", TechName = "Técnica Ana";
    private static readonly Lazy<Task<string>> Relay = new(StartRelayAsync);

    private static async Task<string> StartRelayAsync()
    {
        // Port 0 lets the operating system choose a free port. The listener is stopped so that the
        // relay can bind the same port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // These command-line keys are the configuration values the relay reads. A five-minute
        // session gives the upper bound checked in the join test.
        string[] args = ["--urls", url, "--ClientKey", ClientKey, "--TechCredential", TechCredential, "--TechName", TechName, "--SessionMinutes", "5", "--Logging:LogLevel:Default", "Warning"];
        var main = Assembly.Load("Relay").EntryPoint!;
        // app.Run blocks its thread, so the entry point runs on a background thread, which does
        // not keep the test process alive.
        new Thread(() => main.Invoke(null, [args])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        // Any HTTP response, even a 404, shows the relay is listening. The loop makes up to 101
        // attempts 100 ms apart. Once i reaches 100, the filter stops catching and the
        // HttpRequestException propagates.
        for (int i = 0; ; i++)
        {
            try { await http.GetAsync(url); return url; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
    }

    private static async Task<(RelayApi Api, CreateSessionResult Session)> NewSessionAsync()
    {
        var api = new RelayApi(await Relay.Value);
        Environment.SetEnvironmentVariable("OBSALIN_CLIENT_KEY", ClientKey);
        return (api, await api.CreateSessionAsync());
    }

    [Fact]
    public async Task ClientCreatesSessionAndTechnicianJoins()
    {
        var (api, session) = await NewSessionAsync();
        using var _ = api;
        Assert.Matches("^[0-9]+$", session.Code);
        Assert.NotEmpty(session.Token);
        var join = await api.JoinAsync(session.Code, TechCredential);
        Assert.NotEmpty(join.Token);
        Assert.NotEqual(session.Token, join.Token);
        Assert.Equal(TechName, join.TechName);
        // The relay sets the expiry to creation time plus SessionMinutes, so it must fall between
        // now + 1 second and now + 5 minutes.
        Assert.InRange(join.ExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds());
    }

    [Fact]
    public async Task RelayErrorsBecomeRelayException()
    {
        var url = await Relay.Value;
        using var api = new RelayApi(url);

        Environment.SetEnvironmentVariable("OBSALIN_CLIENT_KEY", "chave-errada");
        var e = await Assert.ThrowsAsync<RelayException>(() => api.CreateSessionAsync());
        Assert.Equal((401, "client_key", "Chave de cliente inválida."), (e.Status, e.Error, e.Message));

        // The relay only makes codes from 100000000 to 999999999, so code "1" can never exist and
        // gives a JSON 404.
        e = await Assert.ThrowsAsync<RelayException>(() => api.JoinAsync("1", TechCredential));
        Assert.Equal((404, "not_found", "Sessão não encontrada."), (e.Status, e.Error, e.Message));

        // Corpo de erro que não é JSON: erro e mensagem genéricos.
        using var elsewhere = new RelayApi(url + "/nada");
        // Prefixing the path with "/nada" reaches no mapped route, so the 404 has no JSON body.
        e = await Assert.ThrowsAsync<RelayException>(() => elsewhere.JoinAsync("1", TechCredential));
        Assert.Equal((404, "http_404", "O servidor respondeu com erro 404."), (e.Status, e.Error, e.Message));
    }

    [Fact]
    public void RelayUrlRules()
    {
        // Plain http to a host that is not local is refused when the RelayApi is built.
        Assert.Throws<InvalidOperationException>(() => new RelayApi("http://relay.example"));
        using var secure = new RelayApi("https://relay.example/base");
        Assert.Equal("wss://relay.example/base/ws/42", secure.WebSocketUri("42").ToString());
        using var local = new RelayApi("http://localhost:5080/");
        Assert.Equal("ws://localhost:5080/ws/42", local.WebSocketUri("42").ToString());
    }

    [Fact]
    public async Task ChannelSecuresCarriesMessagesAndEnds()
    {
        var (api, session) = await NewSessionAsync();
        using var _ = api;
        var join = await api.JoinAsync(session.Code, TechCredential);
        var uri = api.WebSocketUri(session.Code);

        await using var client = await SecureChannel.ConnectAsync(uri, session.Token, true, session.Code);
        await using var tech = await SecureChannel.ConnectAsync(uri, join.Token, false, session.Code);
        // Sending before Start and the key exchange throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(MsgType.Frame, new byte[1]));

        var clientSas = new TaskCompletionSource<string>();
        var techSas = new TaskCompletionSource<string>();
        var received = new List<(MsgType, byte[])>();
        var gotBoth = new TaskCompletionSource();
        var techClosed = new TaskCompletionSource<string>();
        client.Secured += sas => clientSas.TrySetResult(sas);
        tech.Secured += sas => techSas.TrySetResult(sas);
        tech.Received += (type, data) => { received.Add((type, data)); if (received.Count == 2) gotBoth.TrySetResult(); };
        tech.Closed += reason => techClosed.TrySetResult(reason);
        client.Start();
        tech.Start();

        var timeout = TimeSpan.FromSeconds(20);
        Assert.Equal(await clientSas.Task.WaitAsync(timeout), await techSas.Task.WaitAsync(timeout));

        // A 600 KiB frame is larger than the relay's 64 KiB receive buffer, so it crosses the
        // relay in fragments. The check that follows shows it arrives reassembled and byte for
        // byte equal. The fixed seed makes the data repeat from run to run.
        var frame = new byte[600 * 1024];
        new Random(7).NextBytes(frame);
        await client.SendControlAsync(new { Evento = "tela", Largura = 800 });
        await client.SendAsync(MsgType.Frame, frame);
        await gotBoth.Task.WaitAsync(timeout);
        Assert.Equal(MsgType.Control, received[0].Item1);
        // The anonymous object's property names arrive in camelCase.
        Assert.Equal("{\"evento\":\"tela\",\"largura\":800}", Encoding.UTF8.GetString(received[0].Item2));
        Assert.Equal(MsgType.Frame, received[1].Item1);
        Assert.Equal(frame, received[1].Item2);

        await client.EndAsync();
        Assert.Equal("bye", await techClosed.Task.WaitAsync(timeout));
    }
}
