using System.Text.Json;

namespace KeyLibrary;

public enum LicenseTypes {
    Standard,
    FlexSubscription,
}

/// <summary>
/// A license key: the vendor's signed record of what the key allows. The constructor checks the
/// signature and reads every field, and throws <see cref="BadKeyException"/> when it cannot.
/// </summary>
public class LicenseKey {
    public LicenseKey(string rawKey) {
        var record = SignedRecord.Open(rawKey, reason => new BadKeyException(reason));
        T read<T>(string field, Func<JsonElement, T> value) => SignedRecord.Read(record, field, value, reason => new BadKeyException(reason));
        RawKey = rawKey;
        Products = read("products", value => value.EnumerateArray().Select(product => Enum.Parse<Products>(product.GetString()!)).ToList());
        Expiration = read("expiration", SignedRecord.ReadDate);
        IsTrial = read("trial", value => value.GetBoolean());
        IsSubscription = read("subscription", value => value.GetBoolean());
        IsActivated = read("activated", value => value.GetBoolean());
        NumUsers = read("users", value => value.GetInt32());
        CanOverwriteKey = read("canOverwrite", value => value.GetBoolean());
        LicenseType = read("type", value => Enum.Parse<LicenseTypes>(value.GetString()!));
        Name = read("name", value => value.GetString()!);
    }
    public string RawKey { get; }
    public IReadOnlyList<Products> Products { get; }
    /// <summary>
    /// In UTC; null when the key never expires.
    /// </summary>
    public DateTime? Expiration { get; }
    public bool IsTrial { get; }
    public bool IsSubscription { get; }
    public bool IsActivated { get; }
    public int NumUsers { get; }
    public bool CanOverwriteKey { get; }
    public LicenseTypes LicenseType { get; }
    /// <summary>
    /// The licensee.
    /// </summary>
    public string Name { get; }
}

public class BadKeyException : Exception {
    public BadKeyException(string reason) : base("not a license key: " + reason) {
        Reason = reason;
    }
    public string Reason { get; }
}
