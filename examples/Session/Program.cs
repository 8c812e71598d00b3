// Exemplo: uma sessão inteira, dos dois lados, pela biblioteca.
// Uso: OBSALIN_CLIENT_KEY=<chave> dotnet run --project examples/Session -- <relay> <credencial do técnico> [arquivo ...]
using System.Text;
using Obsalin.Shared;

// Exit code 2 means bad usage, 1 means the relay answered with an error, and 0 means both channels
// closed normally; any other exception is not caught here and propagates.
if (args.Length < 2)
{
    Console.Error.WriteLine("Uso: Session <url do relay> <credencial do técnico> [arquivo ...]");
    return 2;
}

using var relay = new RelayApi(args[0]);
try
{
    // [CLIENTE] pede a sessão; [TÉCNICO] entra com o código.
    var session = await relay.CreateSessionAsync();
    Console.WriteLine($"[cliente] código da sessão: {session.Code}");
    // The relay checks the technician credential as a Bearer token and issues a separate
    // technician token, which the second channel below uses.
    var join = await relay.JoinAsync(session.Code, args[1]);
    // ExpiresAt is in Unix seconds, so it is converted before it is shown in local time.
    Console.WriteLine($"[técnico] {join.TechName}, sessão válida até {DateTimeOffset.FromUnixTimeSeconds(join.ExpiresAt).ToLocalTime():G}");

    // Both sides use the same URI. An https relay maps to wss, and plain http is accepted only for
    // a local host.
    var uri = relay.WebSocketUri(session.Code);
    // The flag marks the client role. Both sides pass the session code because it goes into the
    // SAS, so a different code would give a different SAS.
    await using var client = await SecureChannel.ConnectAsync(uri, session.Token, true, session.Code);
    await using var tech = await SecureChannel.ConnectAsync(uri, join.Token, false, session.Code);

    // Each TaskCompletionSource turns an event into a task that can be awaited. TrySetResult means
    // a repeated event does not throw.
    var clientSecured = new TaskCompletionSource();
    var techSecured = new TaskCompletionSource();
    var clientClosed = new TaskCompletionSource();
    var techClosed = new TaskCompletionSource();
    client.Secured += sas => { Console.WriteLine($"[cliente] SAS: {sas}"); clientSecured.TrySetResult(); };
    tech.Secured += sas => { Console.WriteLine($"[técnico] SAS: {sas}"); techSecured.TrySetResult(); };
    tech.Received += (type, data) => Console.WriteLine(type == MsgType.Control
        ? $"[técnico] recebeu {type}, {data.Length} bytes: {Encoding.UTF8.GetString(data)}"
        : $"[técnico] recebeu {type}, {data.Length} bytes");
    client.Closed += reason => { Console.WriteLine($"[cliente] canal fechado: {reason}"); clientClosed.TrySetResult(); };
    tech.Closed += reason => { Console.WriteLine($"[técnico] canal fechado: {reason}"); techClosed.TrySetResult(); };
    client.Start();
    tech.Start();
    // Sending before the channel is secured throws InvalidOperationException, so no file goes out
    // until both sides have shown their SAS.
    await Task.WhenAll(clientSecured.Task, techSecured.Task);

    foreach (var path in args.Skip(2))
    {
        var bytes = await File.ReadAllBytesAsync(path);
        // A control message with the file name and byte count goes ahead of each frame. The
        // technician's handler prints control payloads as text but prints only the length of
        // frames.
        await client.SendControlAsync(new { arquivo = Path.GetFileName(path), tamanho = bytes.Length });
        await client.SendAsync(MsgType.Frame, bytes);
    }

    // EndAsync closes the client side. The relay passes the same close reason on to the
    // technician, so the program waits until both Closed events have fired.
    await client.EndAsync();
    await Task.WhenAll(clientClosed.Task, techClosed.Task);
    return 0;
}
catch (RelayException e)
{
    // A relay error body that is not JSON still gives a status, with the generic error code
    // "http_<status>".
    Console.Error.WriteLine($"Erro do relay {e.Status} ({e.Error}): {e.Message}");
    return 1;
}
