using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Obsalin.Shared;

/// <summary>
/// Criptografia de ponta a ponta da sessão.
///
/// Técnico e Cliente fazem troca de chaves DENTRO da sessão (a chave privada
/// de cada um nunca sai da sua máquina). O Relay só encaminha bytes e nunca
/// recebe a chave nem o segredo.
///
/// ECDH P-256 + HKDF-SHA256 + AES-256-GCM.
/// Cada direção tem a própria chave e um contador de nonce. O receptor recusa
/// qualquer nonce que não seja estritamente maior que o último visto — isso
/// bloqueia replay e reordenação pelo relay.
///
/// O SAS (código de 6 dígitos) é derivado do mesmo material das chaves, que
/// inclui as chaves públicas dos dois. O técnico precisa vê-lo igual ao do
/// cliente para confirmar que não há ninguém no meio.
/// </summary>
public sealed class SessionCrypto : IDisposable
{
    /// <summary>
    /// AES-GCM tag length; the wire frame ends with these 16 bytes.
    /// </summary>
    public const int TagSize = 16;
    /// <summary>
    /// The counter is sent as 8 big-endian bytes in front of the ciphertext.
    /// </summary>
    public const int CtrSize = 8;

    public string Sas { get; }

    private readonly AesGcm _send;
    private readonly AesGcm _recv;
    private readonly byte _sendDir, _recvDir;
    private readonly object _lock = new();
    private ulong _sendCtr, _recvCtr;

    private SessionCrypto(byte[] sendKey, byte[] recvKey, byte sendDir, byte recvDir, string sas)
    {
        _send = new AesGcm(sendKey, TagSize);
        _recv = new AesGcm(recvKey, TagSize);
        _sendDir = sendDir; _recvDir = recvDir;
        Sas = sas;
        // The key bytes are zeroed after AesGcm takes them, so callers' arrays are wiped.
        CryptographicOperations.ZeroMemory(sendKey);
        CryptographicOperations.ZeroMemory(recvKey);
    }

    /// <summary>Gera o par ECDH deste lado. A chave pública é compartilhada.</summary>
    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Deriva as chaves de sessão a partir do par deste lado e da pública do outro.
    /// O código da sessão entra como "salt" e amarra as chaves àquela sessão.
    /// </summary>
    public static SessionCrypto Derive(ECDiffieHellman mine, byte[] peerPublicKey, bool isClient, string code)
    {
        var myPub = mine.PublicKey.ExportSubjectPublicKeyInfo();

        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerPublicKey, out _);
        // A peer key on another curve makes this throw, which ends the channel.
        var secret = mine.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            // Ordem canônica das públicas: cliente primeiro, técnico depois,
            // para os dois lados derivarem exatamente o mesmo material.
            var clientPub = isClient ? myPub : peerPublicKey;
            var techPub = isClient ? peerPublicKey : myPub;
            // Both public keys go into info, so a swapped key gives a different SAS on each side.
            byte[] info = [.. Encoding.ASCII.GetBytes("obsalin-v1-keys"), .. clientPub, .. techPub];
            var salt = Encoding.UTF8.GetBytes("obsalin-v1|" + code);

            // 68 bytes: 32 for the client key, 32 for the technician key, 4 for the SAS.
            var material = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 68, salt, info);
            var kC = material[..32];
            var kT = material[32..64];
            // Modulo one million gives a 6-digit code; for example, 1234567 becomes 234567.
            uint n = BinaryPrimitives.ReadUInt32BigEndian(material.AsSpan(64)) % 1_000_000;
            CryptographicOperations.ZeroMemory(material);

            // SAS separado em dois grupos de 3 (123 456).
            var sas = n.ToString("000000").Insert(3, " ");

            // Cliente envia com 'C', técnico com 'T'.
            return isClient
                ? new SessionCrypto(kC, kT, (byte)'C', (byte)'T', sas)
                : new SessionCrypto(kT, kC, (byte)'T', (byte)'C', sas);
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>Criptografa com o próximo contador: [8 bytes contador] [ciphertext] [16 bytes tag].</summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plain)
    {
        var msg = new byte[CtrSize + plain.Length + TagSize];
        lock (_lock)
        {
            ulong ctr = ++_sendCtr;
            BinaryPrimitives.WriteUInt64BigEndian(msg, ctr);
            Span<byte> nonce = stackalloc byte[12];
            Nonce(nonce, _sendDir, ctr);
            _send.Encrypt(nonce, plain, msg.AsSpan(CtrSize, plain.Length), msg.AsSpan(CtrSize + plain.Length), msg.AsSpan(0, CtrSize));
        }
        return msg;
    }

    /// <summary>Descriptografa. Lança se a tag for inválida ou o nonce já foi usado (replay).</summary>
    public byte[] Decrypt(ReadOnlySpan<byte> msg)
    {
        // A frame needs at least counter plus tag: 24 bytes, with empty plaintext.
        if (msg.Length < CtrSize + TagSize) throw new CryptographicException("Mensagem curta demais.");
        ulong ctr = BinaryPrimitives.ReadUInt64BigEndian(msg);
        // Counters must strictly increase; since _recvCtr starts at 0, the first valid counter is
        // 1 or higher.
        if (ctr <= _recvCtr) throw new CryptographicException("Mensagem repetida ou fora de ordem.");

        int n = msg.Length - CtrSize - TagSize;
        var plain = new byte[n];
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, _recvDir, ctr);
        _recv.Decrypt(nonce, msg.Slice(CtrSize, n), msg.Slice(CtrSize + n, TagSize), plain, msg[..CtrSize]);
        // The counter advances only after the tag checks out, so a forged frame cannot push it
        // forward.
        _recvCtr = ctr;
        return plain;
    }

    /// <summary>
    /// 12-byte nonce: direction byte, three zero bytes, then an 8-byte big-endian counter; the
    /// direction byte keeps the two keys' nonces apart.
    /// </summary>
    private static void Nonce(Span<byte> nonce, byte dir, ulong ctr) { nonce.Clear(); nonce[0] = dir; BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], ctr); }

    public void Dispose() { _send.Dispose(); _recv.Dispose(); }
}
