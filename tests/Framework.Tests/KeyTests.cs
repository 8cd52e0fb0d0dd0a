/*
 * Checks that the key library rejects malformed or forged text with a reason string for both
 * license keys and activation codes. It also checks that a stored license file reports how far it
 * could be read, and that a service message has the name and email redacted.
 */
using KeyLibrary;
using KeyLibrary.CBv2;

namespace Framework.Tests;

public class KeyTests {
    [Theory]
    [InlineData("", "empty")]
    [InlineData("one part", "not two dot-separated parts")]
    [InlineData("a.b.c", "not two dot-separated parts")]
    [InlineData("e30.not*base64", "not base64url")]
    public void MalformedTextIsNoKeyAndNoCode(string text, string reason) {
        // Both constructors must give the same reason for each malformed input.
        Assert.Equal(reason, Assert.Throws<BadKeyException>(() => new LicenseKey(text)).Reason);
        Assert.Equal(reason, Assert.Throws<BadCodeException>(() => new ActivationCode(text)).Reason);
    }

    [Fact]
    public void ATamperedRecordFailsItsSignature() {
        // The record is valid JSON inside a well-formed envelope, so only the signature check can
        // reject it.
        var forged = Stub.Forged(Stub.KeyRecord);
        Assert.Equal("bad signature", Assert.Throws<BadKeyException>(() => new LicenseKey(forged)).Reason);
        Assert.Equal("bad signature", Assert.Throws<BadCodeException>(() => new ActivationCode(forged)).Reason);
    }

    [Fact]
    public void AShortLicenseFileIsUnusableWithNoFields() {
        // With only two lines, the name and email are never reached, so no fields count as read.
        var parse = StoredLicense.Parse("key\nA-1");
        Assert.Null(parse.License);
        Assert.False(parse.FieldsWereRead);
        Assert.NotNull(parse.Problem);
    }

    [Fact]
    public void ALicenseFileWithABadKeyKeepsItsNameAndEmail() {
        // With CRLF line endings, "bad" has no dot, so the key fails on its shape, but the name
        // and email lines after it are still kept.
        var parse = StoredLicense.Parse("bad\r\nA-1\r\nAnn Lee\r\nann@example.com\r\n");
        Assert.Null(parse.License);
        Assert.True(parse.FieldsWereRead);
        Assert.Equal("Ann Lee", parse.NameWhenKeyUnusable);
        Assert.Equal("ann@example.com", parse.EmailWhenKeyUnusable);
        Assert.Equal("not two dot-separated parts", Assert.IsType<BadKeyException>(parse.Error).Reason);
    }

    [Fact]
    public void TheNameAndEmailAreRedactedFromAServiceMessage() {
        Assert.Equal("[name] <[email]> is not valid", LicenseLog.RedactServiceMessage("ann <ANN@example.com> is not valid", "Ann", "ann@example.com"));
        // A null message becomes an empty string, not null.
        Assert.Equal("", LicenseLog.RedactServiceMessage(null, "Ann", "ann@example.com"));
    }
}
