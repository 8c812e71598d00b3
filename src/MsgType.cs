namespace Obsalin.Shared;

/// <summary>
/// Primeiro byte de cada mensagem criptografada do canal: indica o que vem no resto.
/// </summary>
public enum MsgType : byte
{
    /// <summary>
    /// Only the first byte of the decrypted plaintext carries this value; the receiver casts it
    /// without checking, so unknown values reach Received as they are.
    /// </summary>
    Control = 1, // JSON de controle / evento
    Frame = 2    // tela (imagem)
}
