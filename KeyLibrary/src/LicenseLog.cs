namespace KeyLibrary;

public static class LicenseLog {
    /// <summary>
    /// The service's message with the user's name and email replaced by placeholders, for the log.
    /// The email goes first, so a name inside it does not break it up.
    /// </summary>
    public static string RedactServiceMessage(string? message, string? name, string? email) {
        var redacted = message ?? "";
        if (!string.IsNullOrEmpty(email)) {
            redacted = redacted.Replace(email, "[email]", StringComparison.OrdinalIgnoreCase);
        }
        if (!string.IsNullOrEmpty(name)) {
            redacted = redacted.Replace(name, "[name]", StringComparison.OrdinalIgnoreCase);
        }
        return redacted;
    }
}
