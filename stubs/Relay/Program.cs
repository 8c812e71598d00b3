// STAND-IN do relay do produto, que este projeto não tem: só o que a biblioteca Obsalin.Shared chama,
// para testes e exemplos. Cria sessões, pareia cliente e técnico e encaminha as mensagens às cegas.
// O login de técnicos não é refeito: a credencial configurada é tudo.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var cfg = app.Configuration;
var sessions = new ConcurrentDictionary<string, Session>();
var peerMsg = "{\"t\":\"sys\",\"ev\":\"peer\"}"u8.ToArray();

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
static IResult Error(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);

Session? Find(string? code)
    => code != null && sessions.TryGetValue(code, out var s) && s.Ends > DateTimeOffset.UtcNow ? s : null;

app.UseWebSockets();

app.MapPost("/api/session", (HttpRequest req) =>
{
    if (req.Headers["X-Obsalin-Client-Key"] != cfg["ClientKey"])
        return Error(401, "client_key", "Chave de cliente inválida.");
    var s = new Session(NewToken(), DateTimeOffset.UtcNow.AddMinutes(cfg.GetValue<int>("SessionMinutes")));
    string code;
    do code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
    while (!sessions.TryAdd(code, s));
    return Results.Json(new { code, token = s.ClientToken });
});

app.MapPost("/api/join", (HttpRequest req, JoinBody body) =>
{
    if (req.Headers.Authorization != "Bearer " + cfg["TechCredential"])
        return Error(401, "unauthorized", "Credencial de técnico inválida.");
    if (Find(body.Code) is not { } s) return Error(404, "not_found", "Sessão não encontrada.");
    s.TechToken = NewToken();
    return Results.Json(new { token = s.TechToken, techName = cfg["TechName"], expiresAt = s.Ends.ToUnixTimeSeconds() });
});

app.Map("/ws/{code}", async (HttpContext ctx, string code) =>
{
    if (Find(code) is not { } s) { ctx.Response.StatusCode = 404; return; }
    var auth = ctx.Request.Headers.Authorization.ToString();
    bool isClient = auth == "Bearer " + s.ClientToken;
    if (!isClient && (s.TechToken == null || auth != "Bearer " + s.TechToken)) { ctx.Response.StatusCode = 401; return; }

    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var me = new Side(ws);
    int i = isClient ? 0 : 1;
    Side? other;
    lock (s) { s.Sides[i] = me; other = s.Sides[1 - i]; }
    // Os dois lados presentes: cada um fica sabendo do outro.
    if (other != null)
        foreach (var side in new[] { other, me })
            await side.Send(() => side.Ws.SendAsync(peerMsg, WebSocketMessageType.Text, true, default));

    var buf = new byte[64 * 1024];
    while (true)
    {
        var r = await ws.ReceiveAsync(buf.AsMemory(), default);
        other = s.Sides[1 - i];
        if (r.MessageType == WebSocketMessageType.Close)
        {
            // Fecha o outro lado com o mesmo motivo e completa o fechamento com quem fechou.
            var desc = ws.CloseStatusDescription ?? "";
            if (other != null && other.Ws.State == WebSocketState.Open)
                await other.Send(() => other.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, desc, default));
            if (ws.State == WebSocketState.CloseReceived)
                await me.Send(() => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, desc, default));
            break;
        }
        // Sem o outro lado, a mensagem é descartada.
        if (other != null)
            await other.Send(() => other.Ws.SendAsync(buf.AsMemory(0, r.Count), r.MessageType, r.EndOfMessage, default).AsTask());
    }
    lock (s) if (s.Sides[i] == me) s.Sides[i] = null;
});

app.Run();

sealed record JoinBody(string? Code);

sealed class Session(string clientToken, DateTimeOffset ends)
{
    public string ClientToken { get; } = clientToken;
    public DateTimeOffset Ends { get; } = ends;
    public string? TechToken { get; set; }
    public Side?[] Sides { get; } = new Side?[2];   // 0 = cliente, 1 = técnico
}

// Um envio por vez em cada WebSocket.
sealed class Side(WebSocket ws)
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    public WebSocket Ws { get; } = ws;

    public async Task Send(Func<Task> send)
    {
        await _lock.WaitAsync();
        try { await send(); }
        finally { _lock.Release(); }
    }
}
