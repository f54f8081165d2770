using System.Buffers.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace VeltaVex.Core;

/// <summary>
/// Checks a licence key offline: the key is <c>payload.signature</c>, both base64url, where the
/// payload is UTF-8 JSON naming the holder and the days the key is valid, and the signature is
/// Ed25519 over the payload bytes. Only the holder of the private key can make a key, so the
/// program carries just the public one.
/// </summary>
public static class Licensing
{
    private const string NotValid = "This licence key is not valid.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>What a key says about its holder; either day may be absent.</summary>
    public sealed record Payload(string Name, DateOnly? ValidFrom, DateOnly? ValidUntil);

    public sealed record Result(bool Ok, string Message, Payload? Payload);

    /// <summary>Never throws on a bad key: a refusal comes back with its message.</summary>
    public static Result Verify(string key, DateOnly today, string publicKeyBase64)
    {
        Payload? payload;
        try
        {
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return new Result(false, NotValid, null);
            var body = Base64Url.DecodeFromChars(parts[0]);
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyBase64)));
            signer.BlockUpdate(body, 0, body.Length);
            if (!signer.VerifySignature(Base64Url.DecodeFromChars(parts[1]))) return new Result(false, NotValid, null);
            payload = JsonSerializer.Deserialize<Payload>(body, Json);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or JsonException)
        {
            return new Result(false, NotValid, null);
        }

        if (payload is null) return new Result(false, NotValid, null);
        if (today < payload.ValidFrom)
            return new Result(false, $"This licence key is valid from {payload.ValidFrom:yyyy-MM-dd}.", payload);
        if (today > payload.ValidUntil)
            return new Result(false, $"This licence key expired on {payload.ValidUntil:yyyy-MM-dd}.", payload);
        return new Result(true, $"Licensed to {payload.Name}.", payload);
    }
}
