/*
 * Calls the Flex validator and the license service against the stub server and against a port with
 * no listener. For each, it checks the status code, the message fields and how a connection
 * failure is surfaced.
 */
using KeyLibrary;

namespace Framework.Tests;

public class ServiceTests {
    [Fact]
    public void AFlexRefusalComesBackWithItsInstructions() {
        // The stub refuses this request with 403, and the refusal's instructions and message come
        // back in the result.
        var result = new FlexValidator(Stub.Server.Address).VerifyFlexLicense("KEY", "Ann", "ann@example.com", "M-1", "Planner");
        Assert.Equal(403, result.returnCode);
        Assert.Equal("No Flex seat of Planner is free for ann@example.com on machine M-1.", result.responseStrings.instructions);
        Assert.Equal("Flex verification refused for KEY", result.exceptionStrings.message);
    }

    [Fact]
    public async Task AnUnreachableFlexServiceThrowsOrGives500() {
        var validator = new FlexValidator(Stub.Unreachable);
        // VerifyAsync lets the connection failure escape as an exception, while VerifyFlexLicense
        // turns it into a 500 result with a non-empty message.
        await Assert.ThrowsAsync<HttpRequestException>(() => validator.VerifyAsync("KEY", "Ann", "ann@example.com", Guid.NewGuid(), Products.Planner));
        var result = validator.VerifyFlexLicense("KEY", "Ann", "ann@example.com", "M-1", "Planner");
        Assert.Equal(500, result.returnCode);
        Assert.NotEqual("", result.exceptionStrings.message);
    }

    [Fact]
    public async Task TheLicenseServiceRefusalIsRead() {
        var service = new BelrovelLicenseService(Stub.Server.Address);
        var renewed = await service.PostToWasKeyRenewed("KEY", CancellationToken.None);
        // The stub answers the renewal check with 200, echoing the same key with auto-renew set to
        // "no".
        Assert.Equal(200, renewed.ReturnCode);
        Assert.Equal("KEY", renewed.NewLicenseKey);
        Assert.Equal("no", renewed.AutoRenew);
        var activation = await service.PostToActivationKeys("Ann", "ann@example.com", "KEY", CancellationToken.None);
        // A 404 still yields a result object, with no activation id and the service's error text.
        Assert.Equal(404, activation!.ReturnCode);
        Assert.Null(activation.ActivationId);
        Assert.Equal("the license key KEY is not in this system", activation.APIErrorMessage);
    }

    [Fact]
    public async Task AnUnreachableLicenseServiceGives500WithTheError() {
        var service = new BelrovelLicenseService(Stub.Unreachable);
        // Neither post throws when the connection fails; each returns ReturnCode 500 with
        // RequestError set.
        var renewed = await service.PostToWasKeyRenewed("KEY", CancellationToken.None);
        Assert.Equal(500, renewed.ReturnCode);
        Assert.NotNull(renewed.RequestError);
        var activation = await service.PostToActivationKeys("Ann", "ann@example.com", "KEY", CancellationToken.None);
        Assert.Equal(500, activation!.ReturnCode);
        Assert.NotNull(activation.RequestError);
    }
}
