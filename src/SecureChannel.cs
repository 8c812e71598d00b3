using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obsalin.Shared;

/// <summary>
/// Canal seguro sobre o WebSocket do relay: troca de chave na propria sessao + AES-GCM.
///
/// Fluxo: ambos os lados geram ECDH P-256 e mandam {"t":"kx","pub":"..."} num
/// frame de texto. Depois disso tudo o que passa pelo relay vai
/// criptografado e o relay vira so um tubo cego.
///
/// Enquadramento binario (depois de criptografado):
///   [8 bytes nonce] [N bytes ciphertext] [16 bytes tag]
/// O nonce e um contador por direcao; o receptor recusa nonce repetido ou
/// fora de ordem (protege contra replay e reordenacao pelo relay).
/// </summary>
public sealed class SecureChannel : IAsyncDisposable
{
    /// <summary>
    /// Raised for every "sys" event, including "peer" after our key has been sent.
    /// </summary>
    public event Action<string, JsonElement>? SystemEvent;   // sys/kx consumidos internamente
    /// <summary>
    /// Raised once, when the key exchange finishes; the argument is the SAS to compare.
    /// </summary>
    public event Action<string>? Secured;                    // chega com o SAS do canal
    /// <summary>
    /// Handlers run on the receive loop, so a slow handler delays all later messages.
    /// </summary>
    public event Action<MsgType, byte[]>? Received;          // ja descriptografado
    public event Action<string>? Closed;                     // motivo curto

    public bool IsSecured => _crypto != null;
    public string? Sas => _crypto?.Sas;

    public long BytesIn => Interlocked.Read(ref _bytesIn);
    public long BytesOut => Interlocked.Read(ref _bytesOut);
    public bool IsOpen => _ws.State == WebSocketState.Open;

    private readonly ClientWebSocket _ws;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly ECDiffieHellman _ecdh = SessionCrypto.NewKey();

    private readonly bool _isClient;
    private readonly string _code;
    private bool _kxSent;
    private int _closedRaised;
    private SessionCrypto? _crypto;
    private long _bytesIn, _bytesOut;

    /// <summary>
    /// Each binary frame carries at most this much ciphertext plus a one-byte marker; the receiver
    /// allows 1 KB of slack over it.
    /// </summary>
    private const int ChunkSize = 256 * 1024;
    /// <summary>
    /// Caps the reassembled ciphertext of one logical message at 32 MB.
    /// </summary>
    private const int MaxMessage = 32 * 1024 * 1024;

    private SecureChannel(ClientWebSocket ws, bool isClient, string code)
    {
        _ws = ws;
        _isClient = isClient;
        _code = code;
    }

    public static async Task<SecureChannel> ConnectAsync(Uri uri, string token,
        bool isClient, string code, CancellationToken ct = default)
    {
        // Same rule as RelayApi: wss is required unless the relay is on loopback.
        if (uri.Scheme != "wss" && !uri.IsLoopback)
            throw new InvalidOperationException("A conexão com o relay precisa ser wss://.");

        var ws = new ClientWebSocket();
        // The token goes in a header, not the URL, so it stays out of logs that record URLs.
        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // If the connect fails the socket is disposed here, because no channel takes ownership of
        // it.
        try { await ws.ConnectAsync(uri, ct).ConfigureAwait(false); }
        catch { ws.Dispose(); throw; }
        return new SecureChannel(ws, isClient, code);
    }

    /// <summary>
    /// Call once, after subscribing to the events, or early messages are missed.
    /// </summary>
    public void Start() => _ = Task.Run(ReceiveLoop);

    // ---------- recepcao ----------

    private async Task ReceiveLoop()
    {
        var buf = new byte[64 * 1024];
        using var msg = new MemoryStream();
        using var assembled = new MemoryStream();  // acumula fragmentos de uma mensagem binaria criptografada
        var reason = "closed";
        try
        {
            // Messages are read one at a time, so events are raised in arrival order.
            while (_ws.State == WebSocketState.Open)
            {
                msg.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    // Checked per WebSocket message, so a peer cannot make one frame grow without
                    // bound.
                    if (msg.Length > ChunkSize + 1024) throw new InvalidDataException("Fragmento grande demais.");
                } while (!r.EndOfMessage);

                if (r.MessageType == WebSocketMessageType.Close)
                {
                    var desc = _ws.CloseStatusDescription;
                    reason = string.IsNullOrEmpty(desc) ? "closed" : desc;
                    // Answers the peer's close; errors are ignored because the loop ends anyway.
                    try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                    break;
                }

                Interlocked.Add(ref _bytesIn, msg.Length);
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy; only the first Length bytes are valid.
                    await HandleTextAsync(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length)).ConfigureAwait(false);
                    continue;
                }

                // Mensagem binaria criptografada, possivelmente fragmentada.
                if (msg.Length < 1) continue;
                var arr = msg.GetBuffer();
                // Byte 0 is the fragment marker; the rest is ciphertext appended to the logical
                // message.
                assembled.Write(arr, 1, (int)msg.Length - 1);
                if (assembled.Length > MaxMessage) throw new InvalidDataException("Mensagem grande demais.");
                // Any marker other than 1 is treated as "more fragments follow".
                if (arr[0] != 1) continue; // marcador 1 = ultimo fragmento da mensagem logica

                var whole = assembled.ToArray();
                assembled.SetLength(0);
                // A decryption failure throws CryptographicException, which ends the loop with
                // reason "integrity".
                HandleEncrypted(whole);
            }
        }
        catch (OperationCanceledException) { reason = "local"; }
        catch (CryptographicException) { reason = "integrity"; }   // adulterada ou fora de ordem
        catch (WebSocketException) { reason = "connection_lost"; }
        catch (Exception ex) { reason = ex.Message; }
        // Runs on every exit path, so Closed fires even when the loop fails.
        RaiseClosed(reason);
    }

    /// <summary>Garante que o evento Closed dispare uma unica vez.</summary>
    private void RaiseClosed(string reason)
    {
        // Exchange makes Closed fire at most once, even when the receive loop and another path
        // race.
        if (Interlocked.Exchange(ref _closedRaised, 1) == 0) Closed?.Invoke(reason);
    }

    private async Task HandleTextAsync(string text)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { return; }

        using (doc)
        {
            var root = doc.RootElement;
            // Text frames are plaintext: only relay "sys" events and "kx" are acted on; other
            // types are ignored.
            var t = Protocol.Type(root);

            // Eventos do relay; "peer" também dispara o envio da nossa chave.
            if (t == "sys")
            {
                var ev = Protocol.Str(root, "ev") ?? "";
                // When the relay reports the peer has arrived we send our key, so whichever side
                // joined first also gets the other's key.
                if (ev == "peer") await EnsureKxSentAsync().ConfigureAwait(false);
                SystemEvent?.Invoke(ev, root.Clone());
                return;
            }

            // After the first valid kx, later kx messages are ignored, so the keys cannot be
            // swapped mid-session.
            if (t != "kx" || _crypto != null) return;
            var pub = Protocol.Str(root, "pub");
            if (pub == null) return;

            // Our key must go out before we derive, or a peer that sent first would never get our
            // key.
            await EnsureKxSentAsync().ConfigureAwait(false);
            // Bad base64 throws FormatException, which closes the channel with its message as the
            // reason.
            _crypto = SessionCrypto.Derive(_ecdh, Convert.FromBase64String(pub), _isClient, _code);
            Secured?.Invoke(_crypto.Sas);
        }
    }

    /// <summary>
    /// Manda a chave pública NA PRÓPRIA sessão, uma única vez. Centralizado
    /// aqui porque há dois gatilhos: o próprio fluxo de kx e o evento "peer"
    /// do relay.
    /// </summary>
    private async Task EnsureKxSentAsync()
    {
        // The flag is set before the await so that a second trigger during the send does not send
        // the key twice.
        if (_kxSent) return;
        _kxSent = true;
        var pub = Convert.ToBase64String(_ecdh.PublicKey.ExportSubjectPublicKeyInfo());
        await SendTextAsync(JsonSerializer.Serialize(new { t = "kx", pub })).ConfigureAwait(false);
    }

    private void HandleEncrypted(byte[] whole)
    {
        // Binary data arriving before the key exchange finishes is dropped silently.
        if (_crypto == null) return;
        var plain = _crypto.Decrypt(whole);
        // An empty plaintext has no type byte and is ignored.
        if (plain.Length < 1) return;
        Received?.Invoke((MsgType)plain[0], plain[1..]);
    }

    // ---------- envio ----------

    private async Task SendTextAsync(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The lock keeps text and binary sends from interleaving on the socket, which allows only
        // one send at a time.
        await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
            Interlocked.Add(ref _bytesOut, bytes.Length);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Envia uma mensagem criptografada, fragmentando o que exceder o limite de frame.
    /// Marcador por fragmento: 0 = mais fragmentos, 1 = ultimo da mensagem logica.
    /// </summary>
    public async Task SendAsync(MsgType type, ReadOnlyMemory<byte> payload)
    {
        // The throw comes before any send, so callers must wait for Secured first.
        var crypto = _crypto ?? throw new InvalidOperationException("Canal ainda não está protegido.");
        var plain = new byte[1 + payload.Length];
        plain[0] = (byte)type;
        payload.Span.CopyTo(plain.AsSpan(1));

        await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            // Encrypting inside the lock keeps nonce order equal to wire order; otherwise the
            // receiver would reject reordered counters.
            var enc = crypto.Encrypt(plain);
            int offset = 0;
            do
            {
                int len = Math.Min(ChunkSize, enc.Length - offset);
                var chunk = new byte[1 + len];
                // Marker 1 only on the last chunk; an empty ciphertext would still go out as one
                // chunk.
                chunk[0] = (byte)(offset + len >= enc.Length ? 1 : 0);
                Buffer.BlockCopy(enc, offset, chunk, 1, len);
                // Each chunk is a complete WebSocket message; the marker byte, not EndOfMessage,
                // joins them.
                await _ws.SendAsync(new ArraySegment<byte>(chunk), WebSocketMessageType.Binary, true, _cts.Token).ConfigureAwait(false);
                Interlocked.Add(ref _bytesOut, chunk.Length);
                offset += len;
            } while (offset < enc.Length);
        }
        finally { _sendLock.Release(); }
    }

    public Task SendControlAsync(object message)
        => SendAsync(MsgType.Control, JsonSerializer.SerializeToUtf8Bytes(message, RelayApi.Json));

    /// <summary>
    /// Encerramento ordenado: "bye" no canal ANTES do close, para o outro
    /// lado saber que foi de propósito. Os dois envios usam o mesmo _sendLock.
    /// </summary>
    public async Task EndAsync()
    {
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                await SendTextAsync("{\"t\":\"bye\"}").ConfigureAwait(false);
                // Three seconds bounds the close so that disposal cannot hang on a dead relay.
                using var t = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", t.Token).ConfigureAwait(false);
            }
        }
        catch { /* já estava fechado */ }
    }

    public async ValueTask DisposeAsync()
    {
        await EndAsync().ConfigureAwait(false);
        // Cancelling after EndAsync lets "bye" go out first, then stops the receive loop, which
        // reports "local".
        _cts.Cancel();
        _ws.Dispose();
        _crypto?.Dispose();
        _ecdh.Dispose();
    }
}
