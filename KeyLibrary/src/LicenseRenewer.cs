/*
 * Renews an expired key in steps, each ending in one RenewalResult. A key that has not expired
 * returns at once, and with forceDeactivate a different, valid key already in the license file is
 * taken instead. Otherwise the wasKeyRenewed answer is used, from the caller or the service. The
 * new key is checked, and is stored directly when it needs no activation. When it does, it is
 * first activated with the name and email and stored with its activation id. A static semaphore
 * lets one renewal run at a time across all instances in the process.
 */
using KeyLibrary.WebService;
using Serilog;

namespace KeyLibrary;

/// <summary>
/// NewKey is also set for NotNeeded, where it is the passed key, and for NeedsNameAndEmail,
/// ActivationRejected and ActivationFailed, where the new key was not written to the store.
/// </summary>
public enum RenewalOutcome {
    NotNeeded,
    LockTimedOut,
    AlreadyRenewedElsewhere,
    ServiceUnreachable,
    NotRenewed,
    InvalidKeyReturned,
    Renewed,
    NeedsNameAndEmail,
    ActivationRejected,
    ActivationFailed,
}

/// <summary>
/// RenewalResponse is the wasKeyRenewed answer the renewal went by, when it got that far.
/// </summary>
public class RenewalResult {
    public RenewalOutcome Outcome { get; init; }
    public LicenseKey? NewKey { get; init; }
    public string? ActivationId { get; init; }
    public WasKeyRenewedResult? RenewalResponse { get; init; }
    public ActivationKeysResult? ActivationResponse { get; init; }
}

/// <summary>
/// Renews an expired key through the license service, activates the new key when it needs it, and
/// stores it. One renewal runs at a time in the process.
/// </summary>
public class LicenseRenewer {
    /// <summary>
    /// Static, so it serializes renewals within the process only; another process can still write
    /// the license file, which is why forceDeactivate rereads it.
    /// </summary>
    static readonly SemaphoreSlim renewalLock = new(1, 1);
    static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);
    readonly ProductInfo productInfo;
    readonly ILicenseService service;
    readonly ILicenseStore store;
    readonly ILogger logger;
    public LicenseRenewer(ProductInfo productInfo, ILicenseService service, ILicenseStore store, ILogger logger) {
        this.productInfo = productInfo;
        this.service = service;
        this.store = store;
        this.logger = logger;
    }

    /// <summary>
    /// A wasKeyRenewed answer the caller already has is used instead of asking the service again.
    /// forceDeactivate means the expired key is the stored one, so a usable key that another
    /// process stored in the meantime is taken instead.
    /// </summary>
    public async Task<RenewalResult> RenewAsync(LicenseKey expiredKey, string? name, string? email, WasKeyRenewedResult? wasKeyRenewed, bool forceDeactivate, CancellationToken token) {
        // WaitAsync returns false only on the timeout and throws on cancellation; the try starts
        // after it, so Release runs only when the lock was taken.
        if (!await renewalLock.WaitAsync(LockTimeout, token)) {
            logger.Error("timed out waiting for another license renewal");
            return new RenewalResult { Outcome = RenewalOutcome.LockTimedOut, RenewalResponse = wasKeyRenewed };
        }
        try {
            return await renewAsync(expiredKey, name, email, wasKeyRenewed, forceDeactivate, token);
        } finally {
            renewalLock.Release();
        }
    }

    async Task<RenewalResult> renewAsync(LicenseKey expiredKey, string? name, string? email, WasKeyRenewedResult? wasKeyRenewed, bool forceDeactivate, CancellationToken token) {
        // A null Expiration makes the comparison false, so a key that never expires is NotNeeded;
        // so is one expiring exactly at the service's NowUtc.
        if (!(expiredKey.Expiration < service.NowUtc)) {
            return new RenewalResult { Outcome = RenewalOutcome.NotNeeded, NewKey = expiredKey, RenewalResponse = wasKeyRenewed };
        }
        if (forceDeactivate) {
            var read = store.ReadLicenseFile();
            var stored = read.FileContents == null ? null : StoredLicense.Parse(read.FileContents).License;
            // Only a Valid status for this product counts, and the stored key must differ from the
            // expired one.
            if (stored != null && stored.Key.RawKey != expiredKey.RawKey && StoredLicenseRules.Evaluate(stored, productInfo.Product, service.NowUtc) == StoredLicenseStatus.Valid) {
                logger.Information("the license file already holds another usable key");
                return new RenewalResult { Outcome = RenewalOutcome.AlreadyRenewedElsewhere, NewKey = stored.Key, ActivationId = stored.ActivationId, RenewalResponse = wasKeyRenewed };
            }
        }
        var response = wasKeyRenewed ?? await service.PostToWasKeyRenewed(expiredKey.RawKey, token);
        RenewalResult result(RenewalOutcome outcome, LicenseKey? newKey = null, string? activationId = null, ActivationKeysResult? activation = null) =>
            new() { Outcome = outcome, NewKey = newKey, ActivationId = activationId, RenewalResponse = response, ActivationResponse = activation };
        if (response.RequestError != null) {
            logger.Error(response.RequestError, "request to wasKeyRenewed failed");
            return result(RenewalOutcome.ServiceUnreachable);
        }
        // The service handing back the same key counts as no renewal.
        if (string.IsNullOrEmpty(response.NewLicenseKey) || response.NewLicenseKey == expiredKey.RawKey) {
            logger.Information("the license service has no new key (return code {returnCode})", response.ReturnCode);
            return result(RenewalOutcome.NotRenewed);
        }
        LicenseKey newKey;
        try {
            newKey = new LicenseKey(response.NewLicenseKey);
        } catch (BadKeyException ex) {
            logger.Error("new key from the license service is not a license key because {badKeyReason}", ex.Reason);
            return result(RenewalOutcome.InvalidKeyReturned);
        }
        // A key for another product is rejected before anything is written.
        if (!newKey.Products.Contains(productInfo.Product)) {
            logger.Error("new key from the license service is for the wrong product");
            return result(RenewalOutcome.InvalidKeyReturned);
        }
        if (!StoredLicenseRules.NeedsActivation(newKey)) {
            store.WriteLicenseFile(StoredLicense.Encode(newKey, null, name, email));
            return result(RenewalOutcome.Renewed, newKey);
        }
        // Nothing is stored; the result's RenewalResponse can be passed back with a name and email
        // so the service is not asked again.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email)) {
            return result(RenewalOutcome.NeedsNameAndEmail, newKey);
        }
        var activation = await service.PostToActivationKeys(name, email, newKey.RawKey, token);
        // Success needs a non-blank activation id; only then is the key written, together with
        // that id.
        if (activation != null && !string.IsNullOrWhiteSpace(activation.ActivationId)) {
            store.WriteLicenseFile(StoredLicense.Encode(newKey, activation.ActivationId, name, email));
            return result(RenewalOutcome.Renewed, newKey, activation.ActivationId, activation);
        }
        // A 400 with no transport error is the service refusing the activation; its message is
        // logged with the name and email replaced.
        if (activation != null && activation.RequestError == null && activation.ReturnCode == 400) {
            logger.Error("activation of the renewed key was rejected: {redactedErrorMsg}", LicenseLog.RedactServiceMessage(activation.APIErrorMessage, name, email));
            return result(RenewalOutcome.ActivationRejected, newKey, null, activation);
        }
        // Reached on a null answer, a transport error, or any other return code.
        logger.Error(activation?.RequestError, "activation of the renewed key failed (return code {returnCode})", activation?.ReturnCode);
        return result(RenewalOutcome.ActivationFailed, newKey, null, activation);
    }
}
