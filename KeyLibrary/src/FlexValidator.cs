using System.Net.Http.Json;
using System.Text.Json;

namespace KeyLibrary;

/// <summary>
/// Verifies a floating (Flex) license. Throws when the service cannot be reached.
/// </summary>
public interface IFlexVerifier {
    Task<FlexValidator.FlexSubResult> VerifyAsync(string key, string name, string email, Guid machineId, Products product);
}

/// <summary>
/// The HTTP client of the vendor's Flex verification service. The answer's status code is its
/// returnCode: 200 is verified, 410 carries secondary instructions, 500 is a service failure, and
/// any other (403) is not verified.
/// </summary>
public class FlexValidator : IFlexVerifier {
    public static readonly Uri DefaultBaseAddress = new("https://belrovel.com/");
    static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web) { IncludeFields = true };
    readonly HttpClient client;
    public FlexValidator(Uri? baseAddress = null) {
        client = new HttpClient { BaseAddress = baseAddress ?? DefaultBaseAddress };
    }

    public class FlexSubResult {
        public int returnCode;
        public ResponseStrings responseStrings = new();
        public ExceptionStrings exceptionStrings = new();
        public class ResponseStrings {
            public string instructions = "";
            public string secondaryInstructions = "";
        }
        public class ExceptionStrings {
            public string message = "";
            public string warning = "";
        }
    }

    /// <summary>
    /// Never throws: a request that fails in transport gives 500 with exceptionStrings set.
    /// </summary>
    public FlexSubResult VerifyFlexLicense(string? key, string? name, string? email, string? machineId, string? product) {
        try {
            return post(key, name, email, machineId, product).GetAwaiter().GetResult();
        } catch (Exception ex) {
            return new FlexSubResult { returnCode = 500, exceptionStrings = { message = ex.Message, warning = "could not reach the flex verification service" } };
        }
    }

    public Task<FlexSubResult> VerifyAsync(string key, string name, string email, Guid machineId, Products product) {
        return post(key, name, email, machineId.ToString(), product.ToString());
    }

    async Task<FlexSubResult> post(string? key, string? name, string? email, string? machineId, string? product) {
        using var response = await client.PostAsJsonAsync("verifyFlex", new { key, name, email, machineId, product });
        FlexSubResult? result;
        try {
            result = await response.Content.ReadFromJsonAsync<FlexSubResult>(jsonOptions);
        } catch (Exception ex) when (ex is JsonException or NotSupportedException) {
            result = null;
        }
        result ??= new FlexSubResult();
        result.returnCode = (int)response.StatusCode;
        return result;
    }
}
