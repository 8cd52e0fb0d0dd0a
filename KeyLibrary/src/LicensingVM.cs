/*
 * Drives a licensing dialog as a screen-by-screen state machine, exposing bindable properties and
 * commands for a WPF-style view. Init reads and parses the stored license file to set
 * ActiveLicenseKey. EnterWorkflow reads the file again and picks the first screen: enter a key,
 * auto-renew, activate, or view the current license. The Submit and Cancel commands switch on
 * Screen and move to the next screen through the goTo methods, each of which fills its screen's
 * properties before setting Screen. The async steps (subscription lookup, renewal, activation)
 * keep their CancellationTokenSource in activeCTS so Cancel can stop them. Successful paths write
 * the license file, set ActiveLicenseKey and finish in goToEndOfWorkflow, while getSubInfoResult
 * caches the subscription lookup between screens.
 */
using KeyLibrary.CBv2;
using KeyLibrary.WebService;
using Serilog;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace KeyLibrary.New;

/// <summary>
/// Nearly all state is mutable and shared by the goTo methods, so the meaning of most fields
/// depends on which Screen is showing when they are read.
/// </summary>
public class LicensingVM : INotifyPropertyChanged {
    readonly ProductInfo productInfo;
    readonly ILicensingDependencies dependencies;
    readonly ILogger logger;
    readonly Action<bool> onWorkflowCompleted; // arg: true if new activation (as opposed to renewal or reactivation)
    readonly string machineId;
    readonly LicenseRenewer renewer;
    public LicensingVM(ProductInfo productInfo, ILicensingDependencies dependencies, ILogger logger, Action<bool> onWorkflowCompleted, string machineId) {
        this.productInfo = productInfo;
        this.dependencies = dependencies;
        this.logger = logger;
        this.onWorkflowCompleted = onWorkflowCompleted;
        this.machineId = machineId;
        // The same dependencies object fills two of LicenseRenewer's constructor parameters.
        renewer = new(productInfo, dependencies, dependencies, logger);
        // A null or non-string command argument becomes an empty string before it reaches the
        // clipboard.
        CopyTextCommand = Command(arg => dependencies.WriteClipboard(arg as string ?? ""));
        OpenUrlCommand = Command(arg => dependencies.OpenUrl(arg as string ?? ""));
        // Only SubmitCommand has a CanExecute handler; the others report executable at all times
        // because DelegateCommand falls back to true.
        SubmitCommand = Command(canSubmit, submit);
        CancelCommand = Command(cancel);
        // The code-entry screen starts with no error and may be prefilled from the clipboard.
        GoToEnterACodeCommand = Command(() => goToEnterACode("License Activation", "Please enter the activation code you received:", null, true));
    }
    /// <summary>
    /// Computed from ActiveLicenseKey, so its change notification is raised by hand in that
    /// property's setter.
    /// </summary>
    public bool IsActiveLicense => ActiveLicenseKey != null;
    /// <summary>
    /// Adds the old key's raw text as an id query parameter when oldKey is known; otherwise the
    /// bare page is returned.
    /// </summary>
    public string RenewLicenseUrl => "https://belrovel.com/my_belrovel.php" + (oldKey == null ? "" : ("?id=" + oldKey.RawKey));
    LicenseKey? activeLicenseKey;
    public LicenseKey? ActiveLicenseKey {
        get => activeLicenseKey;
        private set {
            SetField(ref activeLicenseKey, value);
            // SetField only announces ActiveLicenseKey, so the computed IsActiveLicense needs its
            // own notification.
            SignalDerivedPropertyChanged(nameof(IsActiveLicense));
        }
    }
    LicensingScreens screen;
    public LicensingScreens Screen {
        get => screen;
        set {
            SetField(ref screen, value);
            // canSubmit depends on Screen, so every screen change must refresh the commands'
            // enabled state.
            updateCanExecuteCommands();
        }
    }
    /// <summary>
    /// Token source of the async step that is currently running, or null. The using block that
    /// created it disposes it, and that block clears this field only if it still points to its own
    /// source.
    /// </summary>
    CancellationTokenSource? activeCTS = null;
    /// <summary>
    /// Set just before an external key or code is submitted. If that submission lands back in
    /// goToEnterAKey, the flag is cleared and the external source is not consulted again, which
    /// stops a resubmit loop.
    /// </summary>
    bool attemptingToEnterExternalKeyOrCode = false;
    /// <summary>
    /// buildLicenseExpirationText writes several of these backing fields directly, without
    /// notification; goToViewCurrentLicense later publishes them through the properties.
    /// </summary>
    string? currentLicenseKey, currentLicenseExpiration, currentLicenseExpirationText, currentLicenseRenewUrl, currentLicenseRenewLinkText, currentLicenseActivationId, currentLicenseActivatedUser;
    bool currentLicenseIsTrial, showSubscriptionLink;
    /// <summary>
    /// Cached subscription lookup result; null means not fetched yet. goToEnterAKey clears it,
    /// goToViewCurrentLicense reads it, and renewAsync both passes it to the renewer and replaces
    /// it.
    /// </summary>
    WasKeyRenewedResult? getSubInfoResult = null;
    public string? CurrentLicenseKey { get => currentLicenseKey; private set => SetField(ref currentLicenseKey, value); }

    public bool CurrentLicenseIsTrial { get => currentLicenseIsTrial; private set => SetField(ref currentLicenseIsTrial, value); }
    public bool ShowSubscriptionLink { get => showSubscriptionLink; set => SetField(ref showSubscriptionLink, value); }
    public string? CurrentLicenseExpiration { get => currentLicenseExpiration; private set => SetField(ref currentLicenseExpiration, value); }
    public string? CurrentLicenseExpirationText { get => currentLicenseExpirationText; private set => SetField(ref currentLicenseExpirationText, value); }
    public string? CurrentLicenseRenewUrl { get => currentLicenseRenewUrl; private set => SetField(ref currentLicenseRenewUrl, value); }
    public string? CurrentLicenseRenewLinkText { get => currentLicenseRenewLinkText; private set => SetField(ref currentLicenseRenewLinkText, value); }
    public string? CurrentLicenseActivationId { get => currentLicenseActivationId; private set => SetField(ref currentLicenseActivationId, value); }
    public string? CurrentLicenseActivatedUser { get => currentLicenseActivatedUser; private set => SetField(ref currentLicenseActivatedUser, value); }
    string? enterAKeyHeader = null, enterAKeyInstructions = null, enterAKeyError = null;
    LicenseKey? oldKey = null;
    public string? EnterAKeyHeader { get => enterAKeyHeader; private set => SetField(ref enterAKeyHeader, value); }
    public string? EnterAKeyInstructions { get => enterAKeyInstructions; private set => SetField(ref enterAKeyInstructions, value); }
    public string? EnterAKeyError { get => enterAKeyError; private set => SetField(ref enterAKeyError, value); }
    string? keyOrCodeEntry = null;
    /// <summary>
    /// Changing the entry can enable or disable Submit on the EnterAKey screen.
    /// </summary>
    public string? KeyOrCodeEntry { get => keyOrCodeEntry; set {
        SetField(ref keyOrCodeEntry, value);
        updateCanExecuteCommands();
    } }

    string? nameEntry = null;
    public string? NameEntry {
        get => nameEntry;
        set {
            SetField(ref nameEntry, value);
            updateCanExecuteCommands();
        }
    }
    string? emailEntry = null;
    public string? EmailEntry {
        get => emailEntry;
        set {
            SetField(ref emailEntry, value);
            updateCanExecuteCommands();
        }
    }
    string? enterNameAndEmailError = null;
    public string? EnterNameAndEmailError { get => enterNameAndEmailError; private set => SetField(ref enterNameAndEmailError, value); }

    string? webActivationUrl = null;
    public string? WebActivationUrl { get => webActivationUrl; private set => SetField(ref webActivationUrl, value); }

    string? enterACodeHeader = null, enterACodeInstructions = null, enterACodeError = null;
    public string? EnterACodeHeader { get => enterACodeHeader; private set => SetField(ref enterACodeHeader, value); }
    public string? EnterACodeInstructions { get => enterACodeInstructions; private set => SetField(ref enterACodeInstructions, value); }

    public string? EnterACodeError { get => enterACodeError; private set => SetField(ref enterACodeError, value); }
    string? codeEntry = null;
    public string? CodeEntry { get => codeEntry; set {
        SetField(ref codeEntry, value);
        updateCanExecuteCommands();
    } }

    string? validateActivatedEmailEntry = null, validateActivatedEmailError = null;
    public string? ValidateActivatedEmailEntry { get => validateActivatedEmailEntry; set {
        SetField(ref validateActivatedEmailEntry, value);
        updateCanExecuteCommands();
    } }
    public string? ValidateActivatedEmailError { get => validateActivatedEmailError; private set => SetField(ref validateActivatedEmailError, value); }

    string? pleaseContactBelrovelInstructions = null, flexInstructions = null;
    public string? PleaseContactBelrovelInstructions { get => pleaseContactBelrovelInstructions; set => SetField(ref pleaseContactBelrovelInstructions, value); }
    public string? FlexInstructions { get => flexInstructions; set => SetField(ref flexInstructions, value); }
    LicenseKey? keyToAutoRenew = null; // set when automatic renewal screen is displayed, used when renewal screen is displayed
    /// <summary>
    /// Name and email remembered from the last renewal or activation attempt, reused to prefill the
    /// name/email screen and to retry renewal.
    /// </summary>
    string? storedName, storedEmail;
    /// <summary>
    /// Records whether the key being auto-renewed came from the license file (true) or from the
    /// entry box (false), so a retry passes the same flag.
    /// </summary>
    bool autoRenewKeyIsStored;

    LicenseKey? keyToActivate = null; // set when activation screen is displayed, used when activation failed screen is displayed
    /// <summary>
    /// Activation code waiting for email confirmation; set with the ValidateActivatedEmail screen
    /// and read by validateEmail.
    /// </summary>
    ActivationCode? codeToValidate = null;

    public DelegateCommand CopyTextCommand { get; }
    public DelegateCommand OpenUrlCommand { get; }
    public DelegateCommand SubmitCommand { get; }
    public DelegateCommand CancelCommand { get; }
    public DelegateCommand GoToEnterACodeCommand { get; }

    /// <summary>
    /// Loads the stored license into the properties without choosing a screen.
    /// </summary>
    public void Init() {
        refreshActiveLicenseKeyFromFile();
    }

    public void EnterWorkflow() {
        enterWorkflow();
    }
    /// <summary>
    /// Only cancels and forgets the source; disposal is left to the using block that created it.
    /// </summary>
    void cancelPendingOperations() {
        if (activeCTS != null) {
            activeCTS.Cancel();
            activeCTS = null;
        }
    }
    /// <summary>
    /// A missing file is logged at Verbose level, while a read error is logged as an error; both
    /// leave ActiveLicenseKey unset. An unparsable license still prefills name and email when the
    /// fields were read. Expired and not-activated keys are remembered in oldKey, so
    /// RenewLicenseUrl can use them, but they do not become active.
    /// </summary>
    void refreshActiveLicenseKeyFromFile() {
        var read = dependencies.ReadLicenseFile();
        if (read.FileContents == null) {
            if (read.ReadError == null) {
                logger.Verbose("key file does not exist");
            } else {
                logKeyFileReadError(read.ReadError);
            }
            return;
        }
        var parse = StoredLicense.Parse(read.FileContents);
        if (parse.License == null) {
            if (parse.FieldsWereRead) {
                NameEntry = parse.NameWhenKeyUnusable;
                EmailEntry = parse.EmailWhenKeyUnusable;
            }
            logUnusableStoredLicense(parse);
            return;
        }
        var license = parse.License;
        var key = license.Key;
        NameEntry = license.Name;
        EmailEntry = license.Email;
        // Any status not listed in this switch falls through, and the stored key is then treated
        // as active.
        switch (StoredLicenseRules.Evaluate(license, productInfo.Product, dependencies.NowUtc)) {
        case StoredLicenseStatus.WrongProduct:
            logger.Error("the stored license key is for the wrong product");
            return;
        case StoredLicenseStatus.Expired:
            oldKey = key;
            logger.Debug($"license key expired on {key.Expiration}");
            return;
        case StoredLicenseStatus.NotActivated:
            oldKey = key;
            logger.Debug("stored key is not a trial and also not activated");
            return;
        }
        oldKey = key;
        ActiveLicenseKey = key;
        // Nullable ToString gives an empty string when there is no expiration, so in that case the
        // N/A fallback in buildLicenseExpirationText is not used.
        buildLicenseExpirationText(key.RawKey, key.IsTrial, key.Expiration.ToString(), license.ActivationId, license.Name, false, "");
    }
    void logKeyFileReadError(Exception error) {
        // Only the exception type and HResult are logged, not the message.
        logger.Error("error reading the key file: {errorType} (HResult {hresult})", error.GetType().Name, error.HResult);
    }
    void logUnusableStoredLicense(StoredLicenseParse parse) {
        // A BadKeyException carries a specific reason; any other failure logs the parser's problem
        // text and the error type, if any.
        switch (parse.Error) {
        case BadKeyException badKeyException:
            logger.Error("first line of key file is not a license key because {badKeyReason}", badKeyException.Reason);
            break;
        default:
            logger.Error("the key file could not be used: {problem} ({errorType})", parse.Problem, parse.Error?.GetType().Name);
            break;
        }
    }
    /// <summary>
    /// Repeats the file read and evaluation from refreshActiveLicenseKeyFromFile, but here each
    /// result picks a screen. Any read or parse failure, and a wrong product, lead to the welcome
    /// enter-a-key screen. Not activated leads to activation with the stored name and email, and a
    /// usable key leads to the current-license view.
    /// </summary>
    void enterWorkflow() {
        // Each new workflow starts with the external-source guard cleared, so an external key is
        // offered again.
        attemptingToEnterExternalKeyOrCode = false;
        var displayHeader = "Welcome to " + productInfo.ProductDisplayName + "!";
        string displayInstructions = "Please enter your license key (or activation code):";
        string? displayError = null;
        var read = dependencies.ReadLicenseFile();
        if (read.FileContents == null) {
            if (read.ReadError == null) {
                logger.Verbose("key file does not exist");
            } else {
                logKeyFileReadError(read.ReadError);
            }
            goToEnterAKey(displayHeader, displayInstructions, displayError, true);
            return;
        }
        var parse = StoredLicense.Parse(read.FileContents);
        if (parse.License == null) {
            logUnusableStoredLicense(parse);
            goToEnterAKey(displayHeader, displayInstructions, displayError, true);
            return;
        }
        var license = parse.License;
        var key = license.Key;
        switch (StoredLicenseRules.Evaluate(license, productInfo.Product, dependencies.NowUtc)) {
        case StoredLicenseStatus.WrongProduct:
            logger.Error("the stored license key is for the wrong product");
            goToEnterAKey(displayHeader, displayInstructions, displayError, true);
            return;
        case StoredLicenseStatus.Expired:
            oldKey = key;
            logger.Debug($"license key expired on {key.Expiration}");
            // An expired key's text depends on its kind: a trial gets the purchase message with
            // its expiry date, a subscription goes to auto-renewal, and anything else gets the
            // generic expired message.
            if (key.IsTrial) {
                goToEnterAKey("Please Purchase " + productInfo.ProductDisplayName + ".", "We're sorry, your trial expired on " + key.Expiration!.Value.ToShortDateString() + ". Please enter your new license key (or activation code):", displayError, true);
            } else if (key.IsSubscription) {
                goToAutoRenewing(key, license.Name, license.Email, true);
            } else {
                goToEnterAKey("Please Purchase " + productInfo.ProductDisplayName + ".", "We're sorry, your license has expired. Please enter your new license key (or activation code):", displayError, true);
            }
            return;
        case StoredLicenseStatus.NotActivated:
            oldKey = key;
            logger.Debug("stored key is not a trial and also not activated");
            goToActivating(key, license.Name, license.Email);
            return;
        }
        oldKey = key;
        ActiveLicenseKey = key;
        // currentLicenseRenewUrl is still null on a first entry, so an empty URL is passed;
        // goToViewCurrentLicense may replace it with a URL from the server.
        goToViewCurrentLicense(key.RawKey, key.IsTrial, key.Expiration?.ToString(), currentLicenseRenewUrl ?? "", license.ActivationId, license.Email);
    }
    /// <summary>
    /// Shows the AutoRenewing screen during the lookup so that Cancel cancels the token. A
    /// cancellation is only logged, leaving getSubInfoResult as it was.
    /// </summary>
    async Task goToGetSubscriptionInfo(string key) {
        logger.Verbose("attempting to get subscription info");
        Screen = LicensingScreens.AutoRenewing;
        using (var cts = new CancellationTokenSource()) {
            activeCTS = cts;
            try {
                await getSubscriptionInfo(cts.Token, key);
            } catch (OperationCanceledException) {
                logger.Verbose("the auto-renew process was canceled");
                // ignore - we are done
            }
            // A newer operation may have replaced activeCTS meanwhile; only this operation's own
            // source is cleared.
            if (cts == activeCTS) {
                activeCTS = null;
            }
        }
    }
    /// <summary>
    /// Key, trial flag and renew URL go through their properties, but expiration, texts, activation
    /// id and user are written to the backing fields without notification, so the caller must
    /// publish them. A parseable expiration is shortened to the short date format. For example,
    /// autoRenew true with a null expiration gives the texts "auto-renews on " and "manage
    /// subscription".
    /// </summary>
    void buildLicenseExpirationText(string key, bool isTrial, string? expiration, string? activationId, string? activatedUser, bool autoRenew, string link) {
        CurrentLicenseKey = key;
        CurrentLicenseIsTrial = isTrial;
        CurrentLicenseRenewUrl = link ?? "";
        // The stored expiration falls back to N/A before parsing, but the text below uses the raw
        // parameter.
        currentLicenseExpiration = expiration ?? "N/A";
        if (autoRenew) {
            currentLicenseExpirationText = "auto-renews";
            currentLicenseRenewLinkText = "manage subscription";
        } else {
            currentLicenseExpirationText = "expires";
            currentLicenseRenewLinkText = "renew subscription";
        }
        if (DateTime.TryParse(expiration, out var date)) {
            expiration = date.ToShortDateString();
        }
        currentLicenseExpirationText += " on " + expiration;
        currentLicenseActivationId = activationId ?? "N/A";
        currentLicenseActivatedUser = activatedUser ?? "N/A";
    }
    /// <summary>
    /// Runs as async void, so callers do not wait for it. It fetches subscription info if none is
    /// cached, then shows the subscription link only when a result exists, its code is neither 500
    /// nor 404, and the key is not a trial. When the link is shown and the server reports a
    /// different key, that key's data replaces the values passed in. All fields are then published
    /// and the screen switches to ViewCurrentLicense.
    /// </summary>
    async void goToViewCurrentLicense(string licenseKey, bool isTrial, string? expiration, string renewUrl, string? activationId, string? activatedUser) {
        try {
            if (getSubInfoResult == null)
                await goToGetSubscriptionInfo(licenseKey);
            // A missing result or one of these two return codes hides the subscription link
            // whatever the license type.
            if (getSubInfoResult == null || getSubInfoResult.ReturnCode == 500 || getSubInfoResult.ReturnCode == 404) {
                showSubscriptionLink = false;
            } else {
                showSubscriptionLink = !isTrial;
            }
            if (getSubInfoResult != null) {
                string link = "";
                if (showSubscriptionLink) {
                    bool autoRenew = getSubInfoResult.AutoRenew == "yes";
                    var newKey = getSubInfoResult.NewLicenseKey;
                    // The server returned a different key than the one shown, so the display and
                    // oldKey switch to it, and RenewLicenseUrl follows the new key.
                    if (licenseKey != newKey) {
                        LicenseKey? newLicenseKey;
                        try {
                            newLicenseKey = new LicenseKey(newKey);
                        } catch (Exception ex) {
                            newLicenseKey = null;
                            logger.Error(ex, "new key from belrovel.com is not a license key because {badKeyReason}", ex.ToString());
                        }
                        // A product mismatch is only logged; the new key is still taken over
                        // below.
                        if (newLicenseKey != null && !newLicenseKey.Products.Contains(productInfo.Product)) {
                            logger.Error("the stored license key is for the wrong product");
                        }
                        oldKey = newLicenseKey;
                        licenseKey = newKey;
                        isTrial = newLicenseKey!.IsTrial;
                        expiration = newLicenseKey.Expiration.ToString();
                    }
                    // The link depends on the renewal mode: StripeUrl when AutoRenew is "yes",
                    // MyBelrovelUrl otherwise. It replaces the renewUrl passed in by the caller.
                    renewUrl = autoRenew ? getSubInfoResult.StripeUrl : getSubInfoResult.MyBelrovelUrl;
                    buildLicenseExpirationText(licenseKey, isTrial, expiration, activationId, activatedUser, autoRenew, link);
                } else if (getSubInfoResult.ReturnCode == 500) {
                    currentLicenseExpirationText = "Could not connect to belrovel.com for subscription information.";
                } else {
                    bool autoRenew = getSubInfoResult.AutoRenew == "yes";
                    buildLicenseExpirationText(licenseKey, isTrial, expiration, activationId, activatedUser, autoRenew, link);
                }
            } else { // error 
                currentLicenseExpirationText = "Could not connect to belrovel.com for subscription information.";
            }
            // Republishing through the properties raises PropertyChanged for the values that
            // buildLicenseExpirationText wrote silently.
            CurrentLicenseKey = licenseKey;
            CurrentLicenseIsTrial = isTrial;
            CurrentLicenseExpiration = expiration ?? "N/A";
            CurrentLicenseExpirationText = currentLicenseExpirationText;
            CurrentLicenseRenewUrl = renewUrl;
            CurrentLicenseRenewLinkText = currentLicenseRenewLinkText;
            CurrentLicenseActivationId = activationId ?? "N/A";
            CurrentLicenseActivatedUser = activatedUser ?? "N/A";
            ShowSubscriptionLink = showSubscriptionLink;
            // Screen is set last so the view switches only after every displayed value is in
            // place.
            Screen = LicensingScreens.ViewCurrentLicense;
        } catch (Exception) {
            currentLicenseExpirationText = "Could not get current license information.";
        }
    }
    /// <summary>
    /// Clipboard text is tried first as an activation code and then as a license key; text that
    /// passes neither leaves KeyOrCodeEntry unchanged. The cached subscription result is cleared,
    /// so a later current-license view fetches it again. Unless a submission from the external
    /// source is already in progress, an external key or code is asked for and submitted at once.
    /// </summary>
    public void goToEnterAKey(string header, string instructions, string? error, bool pullFromClipboard) {
        EnterAKeyHeader = header;
        EnterAKeyInstructions = instructions;
        EnterAKeyError = error;
        if (pullFromClipboard) {
            var clipText = dependencies.ReadClipboard()?.Trim();
            if (clipText != null) {
                var now = dependencies.NowUtc;
                try {
                    var activationCode = new ActivationCode(clipText);
                    // An expired code is thrown on purpose so the same clipboard text drops into
                    // the license-key attempt.
                    if (activationCode.LicenseKey.Expiration != null && activationCode.LicenseKey.Expiration < now) {
                        throw new Exception("activation code on clipboard is expired");
                    }
                    KeyOrCodeEntry = activationCode.RawCode;
                } catch {
                    try {
                        var licenseKey = new LicenseKey(clipText);
                        // A clipboard key is used only if it covers this product and has not
                        // expired; a null expiration counts as not expired.
                        if (licenseKey.Products.Contains(productInfo.Product)) {
                            if (licenseKey.Expiration == null || licenseKey.Expiration >= now) {
                                KeyOrCodeEntry = licenseKey.RawKey;
                            }
                        }
                    } catch {
                    }
                }
            }
        }
        getSubInfoResult = null;
        Screen = LicensingScreens.EnterAKey;

        // We got here from a submission that started from the external source, so the guard is
        // reset and that source is not asked again.
        if (attemptingToEnterExternalKeyOrCode) {
            attemptingToEnterExternalKeyOrCode = false;
            return;
        }
        string? externalKeyOrCode = null;
        try {
            // A failure in the external source is logged and treated like having no external
            // value.
            externalKeyOrCode = dependencies.GetExternalLicenseKeyOrActivationCode();
        } catch (Exception ex) {
            logger.Error(ex, "GetExternalLicenseKeyOrActivationCode failed");
        }
        if (externalKeyOrCode != null) {
            // The guard is set before submitting, so a failed submission that comes back here does
            // not fetch and resubmit the same value endlessly.
            attemptingToEnterExternalKeyOrCode = true;
            KeyOrCodeEntry = externalKeyOrCode;
            submitKeyOrCode();
            return;
        }
    }
    /// <summary>
    /// Remembers the key, name, email and stored flag so AutoRenewalFailed can retry with the same
    /// inputs and its cancel path can show the key's expiry date. Being async void, it returns to
    /// the caller at the first await. Cancelling sends the user to the enter-a-key screen with the
    /// renewal message.
    /// </summary>
    async void goToAutoRenewing(LicenseKey expiredKey, string storedName, string storedEmail, bool expiredKeyIsStored) {
        keyToAutoRenew = expiredKey;
        autoRenewKeyIsStored = expiredKeyIsStored;
        this.storedName = storedName;
        this.storedEmail = storedEmail;
        logger.Verbose("attempting to auto-renew license which expired on {expiration}", expiredKey.Expiration);
        Screen = LicensingScreens.AutoRenewing;
        using (var cts = new CancellationTokenSource()) {
            activeCTS = cts;
            try {
                await renewAsync(expiredKey, storedName, storedEmail, expiredKeyIsStored, cts.Token);
            } catch (OperationCanceledException) {
                logger.Verbose("the auto-renew process was canceled");
                goToEnterAKey("Please Renew " + productInfo.ProductDisplayName, "We're sorry, your subscription expired on " + expiredKey.Expiration!.Value.ToShortDateString() + ". Please re-attempt auto-renewal by restarting the application, or enter your new license key (or activation code):", null, true);
                // ignore - we are done
            }
            if (cts == activeCTS) {
                activeCTS = null;
            }
        }
    }
    // only fails when an issue with the belrovel.com website is reported and we can't continue
    void goToAutoRenewalFailed() {
        Screen = LicensingScreens.AutoRenewalFailed;
    }

    /// <summary>
    /// Remembers the key for the later Submit, and both keeps and prefills the given name and
    /// email; a null error clears any earlier message.
    /// </summary>
    void goToEnterNameAndEmail(LicenseKey unactivatedKey, string? storedName, string? storedEmail, string? error) {
        keyToActivate = unactivatedKey;
        this.storedName = storedName;
        this.storedEmail = storedEmail;
        NameEntry = storedName;
        EmailEntry = storedEmail;
        EnterNameAndEmailError = error;
        Screen = LicensingScreens.EnterNameAndEmail;
    }
    /// <summary>
    /// Checks run in order: name, then email, then an '@' in the email. For example, a name with an
    /// email lacking '@' gets the valid-address error. Only when all pass does the activation
    /// request start under a new token source; a cancellation returns to the name/email screen with
    /// no error.
    /// </summary>
    async void goToActivating(LicenseKey unactivatedKey, string? name, string? email) {
        if (name == null || name == "") {
            goToEnterNameAndEmail(unactivatedKey, name, email, "Please enter your name.");
        } else if (email == null || email == "") {
            goToEnterNameAndEmail(unactivatedKey, name, email, "Please enter your email.");
        } else if (!email.Contains('@')) {
            goToEnterNameAndEmail(unactivatedKey, name, email, "Please enter a valid email address.");
        } else {
            keyToActivate = unactivatedKey;
            NameEntry = name;
            EmailEntry = email;
            logger.Verbose("attempting to activate license");
            Screen = LicensingScreens.Activating;
            using (var cts = new CancellationTokenSource()) {
                activeCTS = cts;
                try {
                    await activatingAsync(unactivatedKey, name, email, cts.Token);
                } catch (OperationCanceledException) {
                    logger.Verbose("the activation process was canceled");
                    goToEnterNameAndEmail(unactivatedKey, name, email, null);
                    // ignore - we are done
                }
                // Unlike the other async steps, this clears activeCTS without checking whether it
                // still holds this source.
                activeCTS = null;
            }
        }
    }
    /// <summary>
    /// Each value is URL-encoded so spaces or '&amp;' in a name cannot break the query; for example
    /// a space becomes '+'.
    /// </summary>
    void goToAutomaticActivationFailed(LicenseKey keyToActivate, string name, string email) {
        string encodedKey = WebUtility.UrlEncode(keyToActivate.RawKey);
        string encodedName = WebUtility.UrlEncode(name);
        string encodedEmail = WebUtility.UrlEncode(email);
        WebActivationUrl = $"https://www.belrovel.com/activation.php?licenseKey={encodedKey}&name={encodedName}&email={encodedEmail}";
        Screen = LicensingScreens.AutomaticActivationFailed;
    }
    /// <summary>
    /// Unlike goToEnterAKey, this takes only unexpired activation codes from the clipboard, does
    /// not check the product there, and neither clears getSubInfoResult nor asks the external
    /// source.
    /// </summary>
    void goToEnterACode(string header, string instructions, string? error, bool pullFromClipboard) {
        EnterACodeHeader = header;
        EnterACodeInstructions = instructions;
        EnterACodeError = error;
        if (pullFromClipboard) {
            var clipText = dependencies.ReadClipboard()?.Trim();
            if (clipText != null) {
                var now = dependencies.NowUtc;
                try {
                    var activationCode = new ActivationCode(clipText);
                    if (activationCode.LicenseKey.Expiration == null || activationCode.LicenseKey.Expiration >= now) {
                        CodeEntry = activationCode.RawCode;
                    }
                } catch {
                }
            }
        }
        Screen = LicensingScreens.EnterACode;
    }
    /// <summary>
    /// The code is held until the user confirms the email it contains.
    /// </summary>
    void goToValidateActivatedEmail(ActivationCode code, string? error) {
        codeToValidate = code;
        ValidateActivatedEmailError = error;
        Screen = LicensingScreens.ValidateActivatedEmail;
    }
    public void goToPleaseContactBelrovel(string? instructions, string? flexInstructions) {
        PleaseContactBelrovelInstructions = instructions;
        FlexInstructions = flexInstructions;
        Screen = LicensingScreens.PleaseContactBelrovel;
    }
    void goToEndOfWorkflow(LicenseKey key, string? activationId, string? email) {
        // call to onWorkflowCompleted happens here, not in callers
        onWorkflowCompleted.Invoke(oldKey == null);
        // This URL may be replaced in goToViewCurrentLicense when the server supplies a
        // subscription link.
        var renewUrl = "https://belrovel.com/my_belrovel.php?id=" + key.RawKey;
        goToViewCurrentLicense(key.RawKey, key.IsTrial, key.Expiration?.ToString(), renewUrl, activationId, email);
    }
    #region Commands
    /// <summary>
    /// Every command's enabled state is refreshed together, even for commands without a CanExecute
    /// handler.
    /// </summary>
    void updateCanExecuteCommands() {
        SubmitCommand.SignalCanExecuteChanged();
        CancelCommand.SignalCanExecuteChanged();
        GoToEnterACodeCommand.SignalCanExecuteChanged();
    }

    /// <summary>
    /// Screens not listed here, namely AutoRenewing and Activating, return false, so Submit is
    /// disabled while async work runs. Input screens require their fields to be non-empty.
    /// </summary>
    bool canSubmit(object? param) {
        switch (Screen) {
        case LicensingScreens.ViewCurrentLicense:
            return true;
        case LicensingScreens.EnterAKey:
            return !string.IsNullOrEmpty(KeyOrCodeEntry);
        case LicensingScreens.AutoRenewalFailed:
            return true;
        case LicensingScreens.EnterNameAndEmail:
            return !string.IsNullOrEmpty(NameEntry) && !string.IsNullOrEmpty(EmailEntry);
        case LicensingScreens.AutomaticActivationFailed:
            return true;
        case LicensingScreens.EnterACode:
            return !string.IsNullOrEmpty(CodeEntry);
        case LicensingScreens.ValidateActivatedEmail:
            return !string.IsNullOrEmpty(ValidateActivatedEmailEntry);
        case LicensingScreens.PleaseContactBelrovel:
            return true;
        }
        return false;
    }
    /// <summary>
    /// Dispatches on the current screen. Confirmation screens go back to key entry, input screens
    /// validate and submit, and failure screens retry with the remembered context.
    /// </summary>
    void submit(object? param) {
        switch (Screen) {
        case LicensingScreens.ViewCurrentLicense:
            goToEnterAKey("Welcome back to " + productInfo.ProductDisplayName + "!", "Please enter your new license key (or activation code):", null, true);
            break;
        case LicensingScreens.EnterAKey:
            submitKeyOrCode();
            break;
        case LicensingScreens.AutoRenewalFailed:
            // Retries renewal with exactly the inputs remembered by the last goToAutoRenewing
            // call; a missing key throws.
            goToAutoRenewing(keyToAutoRenew ?? throw new Exception("keyToAutoRenew null"), storedName!, storedEmail!, autoRenewKeyIsStored);
            break;
        case LicensingScreens.EnterNameAndEmail:
            // goToActivating does its own name and email checks, so nulls are passed through here.
            goToActivating(keyToActivate ?? throw new Exception("keyToActivate null"), NameEntry, EmailEntry);
            break;
        case LicensingScreens.AutomaticActivationFailed:
            // Retries the automatic activation with the current entries; each must be present or
            // an exception is thrown.
            goToActivating(keyToActivate ?? throw new Exception("keyToActivate null"), NameEntry ?? throw new Exception("NameEntry null"), EmailEntry ?? throw new Exception("EmailEntry null"));
            break;
        case LicensingScreens.EnterACode:
            submitCode();
            break;
        case LicensingScreens.ValidateActivatedEmail:
            validateEmail();
            break;
        case LicensingScreens.PleaseContactBelrovel:
            goToEnterAKey("Welcome back to " + productInfo.ProductDisplayName + "!", "Please enter your new license key (or activation code):", null, true);
            break;
        case LicensingScreens.AutoRenewing:
        case LicensingScreens.Activating:
            break;
        }
    }
    /// <summary>
    /// Cancel has no CanExecute handler, so it is always enabled; screens not listed here ignore
    /// it.
    /// </summary>
    void cancel() {
        switch (Screen) {
        case LicensingScreens.AutoRenewing:
            // Cancelling the token makes the awaiting goTo method catch OperationCanceledException
            // and choose the next screen.
            cancelPendingOperations();
            break;
        case LicensingScreens.AutoRenewalFailed:
            goToEnterAKey("Please Renew " + productInfo.ProductDisplayName + ".", "We're sorry, your subscription expired on " + (keyToAutoRenew ?? throw new Exception("keyToAutoRenew null")).Expiration!.Value.ToShortDateString() + ", and could not be auto-renewed. Please enter your new license key (or activation code):", null, true);
            break;
        case LicensingScreens.Activating:
            cancelPendingOperations();
            break;
        case LicensingScreens.AutomaticActivationFailed:
            // Goes back from the web-activation fallback to the name/email form with the current
            // entries and no error.
            goToEnterNameAndEmail(keyToActivate ?? throw new Exception("keyToActivate null"), NameEntry ?? throw new Exception("NameEntry null"), EmailEntry ?? throw new Exception("EmailEntry null"), null);
            break;
        case LicensingScreens.EnterNameAndEmail:
            break;
        }
    }

    #endregion

    /// <summary>
    /// Input is first tried as an activation code. The code's expiry, product, trial status and
    /// inner key expiry are checked, and a good code goes to email confirmation. If the input is
    /// not a code, it is treated as a license key: re-entering the displayed key just shows it
    /// again. An activated, wrong-product or expired-trial key is rejected. A trial or a zero-user
    /// key is stored directly, an expired key goes to auto-renewal, and any other key needs a name
    /// and email.
    /// </summary>
    void submitKeyOrCode() {
        if (KeyOrCodeEntry == null || KeyOrCodeEntry == "") {
            EnterAKeyError = "Please enter a license key or activation code.";
            return;
        }
        try {
            var activationCode = new ActivationCode(KeyOrCodeEntry!.Trim());
            if (activationCode.Expiration < dependencies.NowUtc) {
                logger.Debug("user attempted to enter an activation code after it expired on {expiration}", activationCode.Expiration);
                EnterAKeyError = "We're sorry, that activation code has expired. Please get a new activation code from Belrovel.";
                return;
            }
            if (!activationCode.LicenseKey.Products.Contains(productInfo.Product)) {
                logger.Error("user entered activation code for wrong product");
                EnterAKeyError = "We're sorry, that code is for a different Belrovel product. Please try another key.";
                return;
            }
            if (activationCode.LicenseKey.IsTrial) {
                logger.Error("user entered activation code containing a trial key");
                EnterAKeyError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                return;
            }
            if (activationCode.LicenseKey.Expiration != null && activationCode.LicenseKey.Expiration < dependencies.NowUtc) {
                logger.Error("user entered activation code containing an expired key");
                EnterAKeyError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                return;
            }
            goToValidateActivatedEmail(activationCode, null);
            return;
        } catch {
        }
        // following finds out whether it's a license key without an activation code
        LicenseKey? entryAsKey = null;
        // Re-entering the key already on display shows it again, except for flex subscriptions,
        // which go through the full key checks.
        if (ActiveLicenseKey != null && CurrentLicenseKey == KeyOrCodeEntry && ActiveLicenseKey.LicenseType != LicenseTypes.FlexSubscription) {
            goToViewCurrentLicense(ActiveLicenseKey.RawKey, ActiveLicenseKey.IsTrial, ActiveLicenseKey.Expiration?.ToString(), RenewLicenseUrl, CurrentLicenseActivationId, CurrentLicenseActivatedUser);
            return;
        }
        try {
            entryAsKey = new LicenseKey(KeyOrCodeEntry!.Trim());
        } catch (BadKeyException ex) {
            logger.Error(ex, "key or code entry is not an activation code, and is not a license key because {badKeyReason}", ex.Reason);
        } catch (Exception ex) {
            logger.Error(ex, "key or code entry is neither a key nor a code");
        }
        if (entryAsKey == null) {
            EnterAKeyError = "We're sorry, that is not a valid license key or activation code. Please double check that you pasted the entire key into the box.";
            return;
        }
        if (entryAsKey.IsActivated) {
            logger.Error("user entered an already-activated license key");
            EnterAKeyError = "We're sorry, that is not a valid license key or activation code. Please contact Belrovel.";
            return;
        }
        if (!entryAsKey.Products.Contains(productInfo.Product)) {
            logger.Error("user entered license key for wrong product");
            EnterAKeyError = "We're sorry, that license key is for a different Belrovel product. Please try another key.";
            return;
        }
        if (entryAsKey.IsTrial) {
            if (entryAsKey.Expiration != null && entryAsKey.Expiration < dependencies.NowUtc) {
                logger.Error("user entered expired trial license key");
                EnterAKeyError = "We're sorry, that trial key is expired. Please purchase a license, or visit belrovel.com for subscription pricing.";
                return;
            }
            // Once any earlier key is known, a trial may replace it only if the trial key allows
            // overwriting.
            if (oldKey != null && !entryAsKey.CanOverwriteKey) {
                logger.Error("user entered trial key that cannot overwrite existing key");
                EnterAKeyError = "We're sorry, you cannot begin a new trial. Please purchase a license, or visit belrovel.com for subscription pricing.";
                return;
            }
            overwriteLicenseFile(entryAsKey, null, null, null); // we can store and enable a trial key even if it fails to activate
            ActiveLicenseKey = entryAsKey;
            goToEndOfWorkflow(entryAsKey, null, null);
            return;
        }
        // An expired non-trial key is treated as a renewal request; false marks that it came from
        // the entry box, not the file.
        if (entryAsKey.Expiration != null && entryAsKey.Expiration < dependencies.NowUtc) {
            logger.Error("user entered expired key - attempting auto-renew");
            goToAutoRenewing(entryAsKey, storedName!, storedEmail!, false);
            return;
        }
        // A key with zero users is stored and enabled without a name, email or activation request.
        if (entryAsKey.NumUsers == 0) {
            overwriteLicenseFile(entryAsKey, null, null, null);
            logger.Verbose("automatic activation of EasyLicense succeeded after auto-renewal");
            ActiveLicenseKey = entryAsKey;
            goToEndOfWorkflow(entryAsKey, null, null);
            return;
        }
        // otherwise, we need name and email
        goToEnterNameAndEmail(entryAsKey, storedName, storedEmail, null);
    }
    /// <summary>
    /// Applies the same checks as the code branch of submitKeyOrCode. Parse failures are logged
    /// with the BadCodeException reason when there is one, but both kinds show the same message.
    /// </summary>
    void submitCode() {
        if (CodeEntry == null || CodeEntry == "") {
            EnterACodeError = "Please enter an activation code.";
            return;
        }
        try {
            var activationCode = new ActivationCode(CodeEntry!.Trim());
            if (activationCode.Expiration < dependencies.NowUtc) {
                logger.Debug("user attempted to enter an activation code after it expired on {expiration}", activationCode.Expiration);
                EnterACodeError = "We're sorry, that activation code has expired. Please get a new activation code from Belrovel.";
                return;
            }
            if (!activationCode.LicenseKey.Products.Contains(productInfo.Product)) {
                logger.Error("user entered activation code for wrong product");
                EnterACodeError = "We're sorry, that code is for a different Belrovel product. Please try another key.";
                return;
            }
            if (activationCode.LicenseKey.IsTrial) {
                logger.Error("user entered activation code containing a trial key");
                EnterACodeError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                return;
            }
            if (activationCode.LicenseKey.Expiration != null && activationCode.LicenseKey.Expiration < dependencies.NowUtc) {
                logger.Error("user entered activation code containing an expired key");
                EnterACodeError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                return;
            }
            goToValidateActivatedEmail(activationCode, null);
        } catch (BadCodeException ex) {
            logger.Error(ex, "user entered an invalid activation code for reason {reason}", ex.Reason);
            EnterACodeError = "We're sorry, that is not a valid activation code. Please double check that you pasted the entire code into the box.";
        } catch (Exception ex) {
            logger.Error(ex, "user entered an invalid activation code");
            EnterACodeError = "We're sorry, that is not a valid activation code. Please double check that you pasted the entire code into the box.";
        }
    }
    /// <summary>
    /// The entry must match the email inside the code, ignoring case under the current culture. On
    /// a match the code's key is stored with its activation id and the current name entry, then
    /// becomes active, and the workflow ends.
    /// </summary>
    void validateEmail() {
        if (string.IsNullOrEmpty(ValidateActivatedEmailEntry)) {
            ValidateActivatedEmailError = "Please enter a valid email address.";
            return;
        }
        if (!string.Equals(ValidateActivatedEmailEntry, codeToValidate?.Email, StringComparison.CurrentCultureIgnoreCase)) {
            logger.Error("email entered by user does not match the email in the activation code");
            ValidateActivatedEmailError = "The entered email does not match the email in the activation code.";
            return;
        }
        if (codeToValidate == null) {
            throw new Exception("codeToValidate null");
        }
        overwriteLicenseFile(codeToValidate.LicenseKey, codeToValidate.Id, NameEntry ?? "", codeToValidate.Email);
        logger.Verbose("manual activation succeeded");
        ActiveLicenseKey = codeToValidate.LicenseKey;
        goToEndOfWorkflow(codeToValidate.LicenseKey, codeToValidate.Id, codeToValidate.Email);
    }

    /// <summary>
    /// Replaces the whole file with the encoded key, activation id, name and email; null values are
    /// passed straight to the encoder.
    /// </summary>
    void overwriteLicenseFile(LicenseKey key, string? activationId, string? storedName, string? storedEmail) {
        dependencies.WriteLicenseFile(StoredLicense.Encode(key, activationId, storedName, storedEmail));
    }
    /// <summary>
    /// The response is cached even when the request failed; the error is only logged, and the
    /// readers of getSubInfoResult check its contents.
    /// </summary>
    async Task getSubscriptionInfo(CancellationToken token, string key) {
        getSubInfoResult = await dependencies.PostToWasKeyRenewed(key, token);
        if (getSubInfoResult.RequestError != null) {
            logger.Error(getSubInfoResult.RequestError, "request to wasKeyRenewed failed");
        }
    }

    /// <summary>
    /// Passes the cached subscription result to the renewer, caches the response it returns, then
    /// maps each outcome to a screen. Renewed keys finish the workflow, unreachable service or lock
    /// timeout allows a retry, and activation problems go to the name/email, web-activation or
    /// contact screens.
    /// </summary>
    async Task renewAsync(LicenseKey expiredKey, string storedName, string storedEmail, bool expiredKeyIsStored, CancellationToken token) {
        var outcome = await renewer.RenewAsync(expiredKey, storedName, storedEmail, getSubInfoResult, expiredKeyIsStored, token);
        getSubInfoResult = outcome.RenewalResponse;

        switch (outcome.Outcome) {
        case RenewalOutcome.Renewed:
        case RenewalOutcome.AlreadyRenewedElsewhere:
            var newKey = outcome.NewKey!;
            ActiveLicenseKey = newKey;
            // The email is passed on only when the renewal produced an activation id.
            goToEndOfWorkflow(newKey, outcome.ActivationId, outcome.ActivationId == null ? null : storedEmail);
            break;
        case RenewalOutcome.ServiceUnreachable:
        case RenewalOutcome.LockTimedOut:
            goToAutoRenewalFailed();
            break;
        case RenewalOutcome.NotRenewed:
            goToEnterAKey("Please Renew " + productInfo.ProductDisplayName, "We're sorry, your subscription expired on " + expiredKey.Expiration!.Value.ToShortDateString() + ", and could not be auto-renewed. Please enter your new license key (or activation code):", null, true);
            break;
        case RenewalOutcome.InvalidKeyReturned:
            goToPleaseContactBelrovel("There was an unexpected error when attempting to auto-renew your license.", null);
            break;
        case RenewalOutcome.NeedsNameAndEmail:
            goToEnterNameAndEmail(outcome.NewKey!, storedName, storedEmail, null);
            break;
        case RenewalOutcome.ActivationRejected:
            goToEnterNameAndEmail(outcome.NewKey!, storedName, storedEmail, "The license could not be activated due to a problem with the entered name or email: " + outcome.ActivationResponse?.APIErrorMessage);
            break;
        case RenewalOutcome.ActivationFailed:
            // A request error means the server could not be reached, so the web activation
            // fallback is offered; any other failure goes to the contact screen.
            if (outcome.ActivationResponse?.RequestError != null) {
                goToAutomaticActivationFailed(outcome.NewKey!, storedName, storedEmail);
            } else {
                goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your auto-renewed license.", null);
            }
            break;
        default:
            throw new InvalidOperationException($"unknown renewal outcome {outcome.Outcome}");
        }
    }

    /// <summary>
    /// A null result or a request error offers web activation. An empty activation id is sorted by
    /// return code: 400 reports a bad name or email, 404 means the key is unknown and goes back to
    /// key entry without reading the clipboard, and 200, 403 and other codes go to the contact
    /// screen. On success the key is stored with its activation id, made active, and the workflow
    /// ends.
    /// </summary>
    async Task activatingAsync(LicenseKey unactivatedKey, string name, string email, CancellationToken token) {
        var activationResult = await dependencies.PostToActivationKeys(name, email, unactivatedKey.RawKey, token);
        if (activationResult == null) {
            logger.Error(new Exception("request to activationKeys failed"), "request to activationKeys failed");
            goToAutomaticActivationFailed(unactivatedKey, name, email);
            return;
        }
        if (string.IsNullOrWhiteSpace(activationResult.ActivationId)) {
            if (activationResult.RequestError != null) {
                logger.Error(activationResult.RequestError, "request to activationKeys failed");
                goToAutomaticActivationFailed(unactivatedKey, name, email);
            } else if (activationResult.ReturnCode == 400) { // bad name or email
                // The logged service message is redacted of the submitted name and email, while
                // the screen below shows it unredacted.
                logger.Error("activationKeys service claims that there is an error in submitted name or email (return code {returnCode}): {redactedErrorMsg}", activationResult.ReturnCode, LicenseLog.RedactServiceMessage(activationResult.APIErrorMessage, name, email));
                // The form is prefilled from storedName and storedEmail rather than from the
                // values just submitted.
                goToEnterNameAndEmail(unactivatedKey, this.storedName, this.storedEmail, "The license could not be activated due to a problem with the entered name or email: " + activationResult.APIErrorMessage);
            } else if (activationResult.ReturnCode == 200) { // this should not happen
                logger.Error("activation of license returned 200 (success), but the activation id is missing (or empty) in the response");
                goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your license.", null);
            } else if (activationResult.ReturnCode == 403) {
                logger.Error("activation of license denied due to killswitch");
                goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your license.", null);
            } else if (activationResult.ReturnCode == 404) {
                logger.Error("activation failed because the license key is not in the remote system");
                // The clipboard is not read here, so it cannot put back the key that was just
                // rejected.
                goToEnterAKey("There was a problem activating...", "We couldn't find the license key you entered in our system. Please enter a new key (or contact Belrovel if you need assistance):", null, false);
            } else { // unknown error
                logger.Error("activation failed with unknown return code {returnCode}", activationResult.ReturnCode);
                goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your license.", null);
            }
            return;
        }
        overwriteLicenseFile(unactivatedKey, activationResult.ActivationId, name, email);
        ActiveLicenseKey = unactivatedKey;
        logger.Verbose("automatic activation succeeded");
        goToEndOfWorkflow(unactivatedKey, activationResult.ActivationId, email);
    }

    #region INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The field is assigned and the event raised every time, even if the value is unchanged.
    /// </summary>
    void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    void SignalDerivedPropertyChanged(string propertyName) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
    /// <summary>
    /// Wraps a parameterless action by ignoring the command parameter.
    /// </summary>
    DelegateCommand Command(Action execute) => new() { ExecuteHandler = _ => execute() };
    DelegateCommand Command(Action<object?> execute) => new() { ExecuteHandler = execute };
    DelegateCommand Command(Func<object?, bool> canExecute, Action<object?> execute) => new() { CanExecuteHandler = canExecute, ExecuteHandler = execute };

    /// <summary>
    /// Minimal ICommand. CanExecute is true when no handler is set, Execute does nothing without a
    /// handler, and listeners only learn of changes through SignalCanExecuteChanged.
    /// </summary>
    public class DelegateCommand : ICommand {
        public Func<object?, bool>? CanExecuteHandler { get; set; }
        public Action<object?>? ExecuteHandler { get; set; }
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) {
            return CanExecuteHandler?.Invoke(parameter) ?? true;
        }
        public void Execute(object? parameter) {
            ExecuteHandler?.Invoke(parameter);
        }
        public void SignalCanExecuteChanged() {
            CanExecuteChanged?.Invoke(this, new());
        }
    }
}
