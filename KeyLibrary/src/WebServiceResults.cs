using System.Text.Json.Serialization;

namespace KeyLibrary.WebService;

/// <summary>
/// The license web service's answer about a key's renewal. A request that did not reach the
/// service has ReturnCode 500 and RequestError set.
/// </summary>
public class WasKeyRenewedResult {
    public int ReturnCode { get; set; }
    [JsonIgnore]
    public Exception? RequestError { get; set; }
    /// <summary>
    /// "yes" or "no".
    /// </summary>
    public string? AutoRenew { get; set; }
    public string? NewLicenseKey { get; set; }
    public string? StripeUrl { get; set; }
    public string? MyBelrovelUrl { get; set; }
}

/// <summary>
/// The license web service's answer to an activation. A request that did not reach the service has
/// ReturnCode 500 and RequestError set.
/// </summary>
public class ActivationKeysResult {
    public int ReturnCode { get; set; }
    [JsonIgnore]
    public Exception? RequestError { get; set; }
    public string? ActivationId { get; set; }
    public string? APIErrorMessage { get; set; }
}
