/*
 * Tests SessionCrypto with pairs built from two new key pairs. Each side derives from its own
 * private key, the peer's SubjectPublicKeyInfo bytes, its role and a session code. The tests check
 * the SAS format and that both sides get the same SAS, decryption in both directions, refusal of
 * repeated, out-of-order and altered messages, and that different codes give different SAS values.
 */
using System.Security.Cryptography;
using System.Text;
using Obsalin.Shared;
using Xunit;

namespace Obsalin.Shared.Tests;

public sealed class SessionCryptoTests
{
    private static (SessionCrypto Client, SessionCrypto Tech) Pair(string clientCode, string techCode)
    {
        // The key pairs are disposed on return, so the derived objects must not depend on them.
        using var c = SessionCrypto.NewKey();
        using var t = SessionCrypto.NewKey();
        return (SessionCrypto.Derive(c, t.PublicKey.ExportSubjectPublicKeyInfo(), true, clientCode),
                SessionCrypto.Derive(t, c.PublicKey.ExportSubjectPublicKeyInfo(), false, techCode));
    }

    [Fact]
    public void BothSidesShareSasAndDecryptEachOther()
    {
        var (client, tech) = Pair("123456789", "123456789");
        Assert.Matches(@"^\d{3} \d{3}$", client.Sas);
        Assert.Equal(client.Sas, tech.Sas);
        Assert.Equal("oi técnico", Encoding.UTF8.GetString(tech.Decrypt(client.Encrypt(Encoding.UTF8.GetBytes("oi técnico")))));
        Assert.Equal("oi cliente", Encoding.UTF8.GetString(client.Decrypt(tech.Encrypt(Encoding.UTF8.GetBytes("oi cliente")))));
    }

    [Fact]
    public void ReplayReorderAndTamperingAreRefused()
    {
        var (client, tech) = Pair("1", "1");
        var m1 = client.Encrypt([1, 2, 3]);
        var m2 = client.Encrypt([4, 5, 6]);
        var m3 = client.Encrypt([7, 8, 9]);
        // Decrypting m2 first shows a gap in the counter is accepted. Only lower or equal counters
        // are refused afterwards.
        tech.Decrypt(m2);
        Assert.ThrowsAny<CryptographicException>(() => tech.Decrypt(m2));   // repetida
        Assert.ThrowsAny<CryptographicException>(() => tech.Decrypt(m1));   // fora de ordem
        m3[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => tech.Decrypt(m3));   // adulterada
        m3[^1] ^= 1;
        Assert.Equal(new byte[] { 7, 8, 9 }, tech.Decrypt(m3));             // o contador não avançou
    }

    [Fact]
    public void AnotherSessionCodeGivesAnotherSas()
    {
        var (client, tech) = Pair("111111", "222222");
        Assert.NotEqual(client.Sas, tech.Sas);
    }
}
