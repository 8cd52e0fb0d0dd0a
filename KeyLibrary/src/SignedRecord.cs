using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace KeyLibrary;

/// <summary>
/// The envelope of license keys and activation codes: a JSON record and the vendor's ECDSA P-256
/// signature over it, each base64url-encoded and joined by a dot. Only the vendor's public key is
/// held here, so a record can be checked but not made.
/// </summary>
static class SignedRecord {
    const string VendorPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEajTxvNLNorch6/CF1Rr6f245OA3ip4x1nXqDzmds6Tjji6Sd5L3dF9ja/WL9qHTMjwV+P5Xv/E+3wlP775P4eA==";

    /// <summary>
    /// The signature is checked before the record is read, so a field of a tampered record is never
    /// looked at.
    /// </summary>
    internal static JsonElement Open(string? text, Func<string, Exception> refuse) {
        if (string.IsNullOrWhiteSpace(text)) {
            throw refuse("empty");
        }
        var parts = text.Split('.');
        if (parts.Length != 2) {
            throw refuse("not two dot-separated parts");
        }
        byte[] record, signature;
        try {
            record = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        } catch (FormatException) {
            throw refuse("not base64url");
        }
        using (var ecdsa = ECDsa.Create()) {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            if (!ecdsa.VerifyData(record, signature, HashAlgorithmName.SHA256)) {
                throw refuse("bad signature");
            }
        }
        try {
            using var document = JsonDocument.Parse(record);
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                throw refuse("record is not an object");
            }
            return document.RootElement.Clone();
        } catch (JsonException) {
            throw refuse("record is not JSON");
        }
    }

    internal static T Read<T>(JsonElement record, string field, Func<JsonElement, T> read, Func<string, Exception> refuse) {
        try {
            return read(record.GetProperty(field));
        } catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException) {
            throw refuse("bad field " + field);
        }
    }

    internal static DateTime? ReadDate(JsonElement value) => value.ValueKind == JsonValueKind.Null ? null : value.GetDateTime().ToUniversalTime();
}
