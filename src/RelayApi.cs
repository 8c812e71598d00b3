/*
 * Wraps the relay's HTTP endpoints over one HttpClient whose base URI is fixed at construction.
 * CreateSessionAsync and JoinAsync each build a POST with its own auth header and hand it to
 * SendAsync, which disposes the request, turns non-success responses into RelayException and
 * deserializes success bodies with the shared Json options. WebSocketUri derives the socket
 * address for a session code from the same base.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Obsalin.Shared;

/// <summary>
/// Cliente HTTP do Relay. Compartilhado por Técnico e Cliente.
/// O relay só faz de "tubo": ele não entende o conteúdo das mensagens.
/// </summary>
public sealed class RelayApi : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names matched case-insensitively; SecureChannel also serializes
    /// control messages with these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _base;

    public RelayApi(string baseUrl)
    {
        // The trailing slash keeps the base path: with base path /relay, "api/join" resolves to
        // /relay/api/join instead of /api/join.
        _base = new Uri(baseUrl.TrimEnd('/') + "/");
        // Plain HTTP is accepted only for loopback hosts.
        if (_base.Scheme != Uri.UriSchemeHttps && !_base.IsLoopback)
            throw new InvalidOperationException("O relay precisa usar HTTPS.");

        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ObsalinSuporte/" + AppInfo.Version);
    }

    /// <summary>[CLIENTE] Pede um código de sessão ao relay.</summary>
    public Task<CreateSessionResult> CreateSessionAsync(CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "api/session"))
        {
            Content = JsonContent.Create(new { version = AppInfo.Version })
        };
        req.Headers.Add("X-Obsalin-Client-Key", AppInfo.ClientKey);
        return SendAsync<CreateSessionResult>(req, ct);
    }

    /// <summary>[TÉCNICO] Entra numa sessão com a credencial de técnico.</summary>
    public Task<JoinResult> JoinAsync(string code, string techCredential, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "api/join"))
        {
            Content = JsonContent.Create(new { code })
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", techCredential);
        return SendAsync<JoinResult>(req, ct);
    }

    /// <summary>Monta a URL do WebSocket. O token NÃO vai na URL.</summary>
    public Uri WebSocketUri(string code)
    {
        var b = new UriBuilder(new Uri(_base, "ws/" + code));
        // Maps https to wss; any other scheme becomes ws.
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return b.Uri;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        // The request is disposed here, so callers must build a fresh one for each call.
        using (req)
        {
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                var status = (int)res.StatusCode;
                var error = "http_" + status;
                var message = "O servidor respondeu com erro " + status + ".";
                // The defaults stay if the body isn't JSON or lacks these fields, so a 404 with an
                // empty body gives error http_404.
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("error", out var e)) error = e.GetString() ?? error;
                    if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
                }
                catch (JsonException) { /* corpo não era JSON */ }
                throw new RelayException(status, error, message);
            }
            // A body of JSON null deserializes to null and is reported as a 500 bad_response.
            return JsonSerializer.Deserialize<T>(body, Json)
                   ?? throw new RelayException(500, "bad_response", "Resposta inválida do servidor.");
        }
    }

    public void Dispose() => _http.Dispose();
}
