using System.Text.Json;

namespace KeyLibrary.CBv2;

/// <summary>
/// An activation code: the vendor's signed record of an activated license key, its activation id
/// and the email it was activated for. Throws <see cref="BadCodeException"/> when it cannot be
/// read, including when the key inside it is not a license key.
/// </summary>
public class ActivationCode {
    public ActivationCode(string rawCode) {
        var record = SignedRecord.Open(rawCode, reason => new BadCodeException(reason));
        T read<T>(string field, Func<JsonElement, T> value) => SignedRecord.Read(record, field, value, reason => new BadCodeException(reason));
        RawCode = rawCode;
        var rawKey = read("key", value => value.GetString()!);
        try {
            LicenseKey = new LicenseKey(rawKey);
        } catch (BadKeyException ex) {
            throw new BadCodeException("bad license key: " + ex.Reason);
        }
        Id = read("id", value => value.GetString()!);
        Email = read("email", value => value.GetString()!);
        Expiration = read("expiration", SignedRecord.ReadDate);
    }
    public string RawCode { get; }
    public LicenseKey LicenseKey { get; }
    /// <summary>
    /// The activation id.
    /// </summary>
    public string Id { get; }
    public string Email { get; }
    /// <summary>
    /// In UTC; null when the code never expires.
    /// </summary>
    public DateTime? Expiration { get; }
}

public class BadCodeException : Exception {
    public BadCodeException(string reason) : base("not an activation code: " + reason) {
        Reason = reason;
    }
    public string Reason { get; }
}
