namespace KeyLibrary.New;

/// <summary>
/// What the licensing screens need from the app: the license service and store, the clipboard, a
/// browser, and a key or code handed in from outside (null when there is none).
/// </summary>
public interface ILicensingDependencies : ILicenseService, ILicenseStore {
    string? ReadClipboard();
    void WriteClipboard(string text);
    void OpenUrl(string url);
    string? GetExternalLicenseKeyOrActivationCode();
}

public enum LicensingScreens {
    ViewCurrentLicense,
    EnterAKey,
    EnterACode,
    ValidateActivatedEmail,
    EnterNameAndEmail,
    Activating,
    AutomaticActivationFailed,
    AutoRenewing,
    AutoRenewalFailed,
    PleaseContactBelrovel,
}
