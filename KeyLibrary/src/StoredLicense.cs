namespace KeyLibrary;

/// <summary>
/// The license file's contents: one field a line, the key first, then the activation id, the name
/// and the email. An empty line stands for a missing value.
/// </summary>
public class StoredLicense {
    const int FieldCount = 4;
    public StoredLicense(LicenseKey key, string? name, string? email, string? activationId) {
        Key = key;
        Name = name;
        Email = email;
        ActivationId = activationId;
    }
    public LicenseKey Key { get; }
    public string? Name { get; }
    public string? Email { get; }
    public string? ActivationId { get; }

    public static StoredLicenseParse Parse(string contents) {
        var lines = contents.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        if (lines.Length < FieldCount) {
            return new StoredLicenseParse { Problem = $"the file has {lines.Length} of its {FieldCount} lines" };
        }
        var name = orNull(lines[2]);
        var email = orNull(lines[3]);
        try {
            return new StoredLicenseParse { License = new StoredLicense(new LicenseKey(lines[0].Trim()), name, email, orNull(lines[1])), FieldsWereRead = true };
        } catch (BadKeyException ex) {
            return new StoredLicenseParse { FieldsWereRead = true, NameWhenKeyUnusable = name, EmailWhenKeyUnusable = email, Problem = "the key is unusable", Error = ex };
        }
    }

    public static string Encode(LicenseKey key, string? activationId, string? name, string? email) {
        return string.Join("\n", key.RawKey, activationId ?? "", name ?? "", email ?? "") + "\n";
    }

    static string? orNull(string line) => line == "" ? null : line;
}

/// <summary>
/// License is null when the file cannot be used; the name and email are still given when their
/// lines were read.
/// </summary>
public class StoredLicenseParse {
    public StoredLicense? License { get; init; }
    public bool FieldsWereRead { get; init; }
    public string? NameWhenKeyUnusable { get; init; }
    public string? EmailWhenKeyUnusable { get; init; }
    public string? Problem { get; init; }
    public Exception? Error { get; init; }
}

public enum StoredLicenseStatus {
    NotFound,
    Unusable,
    WrongProduct,
    Expired,
    NotActivated,
    Valid,
    Renewed,
}

public static class StoredLicenseRules {
    /// <summary>
    /// A key that is not a trial and is for users must carry an activation id to be valid.
    /// </summary>
    public static StoredLicenseStatus Evaluate(StoredLicense stored, Products product, DateTime nowUtc) {
        if (!stored.Key.Products.Contains(product)) {
            return StoredLicenseStatus.WrongProduct;
        }
        if (stored.Key.Expiration < nowUtc) {
            return StoredLicenseStatus.Expired;
        }
        if (NeedsActivation(stored.Key) && string.IsNullOrEmpty(stored.ActivationId)) {
            return StoredLicenseStatus.NotActivated;
        }
        return StoredLicenseStatus.Valid;
    }

    internal static bool NeedsActivation(LicenseKey key) => !key.IsTrial && key.NumUsers > 0;
}
