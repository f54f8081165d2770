/*
 * Exercises licence key verification against an Ed25519 key pair made for each test. A key is a
 * base64url JSON payload and a base64url signature joined by a dot. The cases cover a valid key,
 * keys outside their date range, and several invalid forms that must all give one generic message.
 */
using System.Buffers.Text;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using VeltaVex.Core;

namespace VeltaVex.Core.Tests;

/// <summary>
/// The tests sign their own keys with a key pair made here; the program's public key is never
/// used, so no key that unlocks the program exists.
/// </summary>
public sealed class LicensingTests
{
    /// <summary>
    /// The fixed day keeps the date checks repeatable, and the valid key ends on this exact day, so
    /// validUntil counts as inclusive.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 13);

    private readonly Ed25519PrivateKeyParameters _signing = new(new SecureRandom());

    private string PublicKey => Convert.ToBase64String(_signing.GeneratePublicKey().GetEncoded());

    /// <summary>
    /// The signature covers the exact UTF-8 bytes of the JSON, so the tampering test, which swaps
    /// the payload text but keeps the signature, breaks the match.
    /// </summary>
    private string Key(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var signer = new Ed25519Signer();
        signer.Init(true, _signing);
        signer.BlockUpdate(payload, 0, payload.Length);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signer.GenerateSignature());
    }

    [Fact]
    public void ValidKeyGivesItsPayload()
    {
        // Spaces before the key and a trailing newline after it are expected to be accepted.
        var result = Licensing.Verify($"  {Key("""{"name":"Ada Lovelace","validFrom":"2026-01-01","validUntil":"2026-12-13"}""")}\n", Today, PublicKey);

        Assert.True(result.Ok);
        Assert.Equal("Ada Lovelace", result.Payload!.Name);
    }

    [Fact]
    public void KeyOutsideItsDaysIsRefusedNamingTheDate()
    {
        var expired = Licensing.Verify(Key("""{"name":"Ada","validUntil":"2026-12-12"}"""), Today, PublicKey);
        // Each key misses Today by one day on one side and gives no other bound, so a missing
        // bound is accepted.
        var early = Licensing.Verify(Key("""{"name":"Ada","validFrom":"2026-12-14"}"""), Today, PublicKey);

        Assert.False(expired.Ok);
        Assert.Contains("2026-12-12", expired.Message);
        Assert.False(early.Ok);
        Assert.Contains("2026-12-14", early.Message);
    }

    [Fact]
    public void TamperedForeignAndGarbageKeysAreNotValid()
    {
        var key = Key("""{"name":"Ada"}""");
        var signature = key.Split('.')[1];
        var tampered = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"name":"Eve"}""")) + "." + signature;
        var otherPublicKey = Convert.ToBase64String(new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded());

        foreach (var result in new[]
        {
            Licensing.Verify(tampered, Today, PublicKey),
            Licensing.Verify(key, Today, otherPublicKey),
            Licensing.Verify("not a key", Today, PublicKey),
            Licensing.Verify("%%%.###", Today, PublicKey),
            Licensing.Verify("", Today, PublicKey),
        })
        {
            Assert.False(result.Ok);
            // A bad signature, a wrong public key, malformed text and empty input all get the same
            // message, which does not say which check failed.
            Assert.Equal("This licence key is not valid.", result.Message);
        }
    }
}
