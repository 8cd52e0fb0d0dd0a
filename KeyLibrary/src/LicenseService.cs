using System.Net.Http.Json;
using System.Text.Json;
using KeyLibrary.WebService;

namespace KeyLibrary;

/// <summary>
/// The license web service and its clock.
/// </summary>
public interface ILicenseService {
    DateTime NowUtc { get; }
    Task<WasKeyRenewedResult> PostToWasKeyRenewed(string key, CancellationToken token);
    Task<ActivationKeysResult?> PostToActivationKeys(string name, string email, string key, CancellationToken token);
}

/// <summary>
/// The HTTP client of the vendor's license web service: JSON requests, each answer read with its
/// status code. A request that fails in transport gives 500 with RequestError set.
/// </summary>
public class BelrovelLicenseService : ILicenseService {
    public static readonly Uri DefaultBaseAddress = new("https://belrovel.com/");
    readonly HttpClient client;
    public BelrovelLicenseService(Uri? baseAddress = null) {
        client = new HttpClient { BaseAddress = baseAddress ?? DefaultBaseAddress };
    }
    public DateTime NowUtc => DateTime.UtcNow;

    public async Task<WasKeyRenewedResult> PostToWasKeyRenewed(string key, CancellationToken token) {
        var (returnCode, result, requestError) = await post<WasKeyRenewedResult>("wasKeyRenewed", new { key }, token);
        result.ReturnCode = returnCode;
        result.RequestError = requestError;
        return result;
    }
    public async Task<ActivationKeysResult?> PostToActivationKeys(string name, string email, string key, CancellationToken token) {
        var (returnCode, result, requestError) = await post<ActivationKeysResult>("activationKeys", new { name, email, key }, token);
        result.ReturnCode = returnCode;
        result.RequestError = requestError;
        return result;
    }

    /// <summary>
    /// An answer whose body is not the expected JSON is read as empty, keeping its status code.
    /// Cancelling through the token throws; a timeout is a transport failure.
    /// </summary>
    async Task<(int returnCode, T result, Exception? requestError)> post<T>(string path, object request, CancellationToken token) where T : new() {
        try {
            using var response = await client.PostAsJsonAsync(path, request, token);
            T? result;
            try {
                result = await response.Content.ReadFromJsonAsync<T>(token);
            } catch (Exception ex) when (ex is JsonException or NotSupportedException) {
                result = default;
            }
            return ((int)response.StatusCode, result ?? new T(), null);
        } catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !token.IsCancellationRequested)) {
            return (500, new T(), ex);
        }
    }
}
