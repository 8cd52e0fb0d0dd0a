// Stand-in for the vendor's license web service and Flex verification service. They are license
// servers, so they always refuse: no new key, no activation, no Flex seat. Each answer is built
// from the request it got.
using System.Text.Json;

namespace Stubs;

static class LicenseServices {
    static string field(JsonElement request, string name) {
        return request.ValueKind == JsonValueKind.Object && request.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
    }

    /// <summary>
    /// The key it was asked about is its answer: no new key.
    /// </summary>
    internal static (int, object?) WasKeyRenewed(JsonElement request, Uri address) {
        var key = field(request, "key");
        return (200, new { autoRenew = "no", newLicenseKey = key, myBelrovelUrl = $"{address}my_belrovel.php?id={Uri.EscapeDataString(key)}" });
    }

    internal static (int, object?) ActivationKeys(JsonElement request) {
        return (404, new { apiErrorMessage = $"the license key {field(request, "key")} is not in this system" });
    }

    internal static (int, object?) VerifyFlex(JsonElement request) {
        return (403, new {
            responseStrings = new { instructions = $"No Flex seat of {field(request, "product")} is free for {field(request, "email")} on machine {field(request, "machineId")}.", secondaryInstructions = "" },
            exceptionStrings = new { message = $"Flex verification refused for {field(request, "key")}", warning = "flex license not verified" },
        });
    }
}
