namespace Obsalin.Shared;

/// <summary>
/// Resposta do relay ao pedido de sessão: o código da sessão e o token do cliente para o WebSocket.
/// </summary>
public sealed record CreateSessionResult(string Code, string Token);
