/*
 * Drives the licensing view model through its screens and checks the screen shown, the header, the
 * error texts and the prefilled fields. The app side is a license file in a temporary folder and
 * the web service client pointed at the stub server. Each view model is built fresh, so no state
 * carries over between helpers or tests.
 */
using KeyLibrary;
using KeyLibrary.CBv2;
using KeyLibrary.New;
using KeyLibrary.WebService;
using Serilog;

namespace Framework.Tests;

public class LicensingTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes that folder recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("licensing").FullName;
    readonly ProductInfo product = new(Products.Planner, "Planner");

    public void Dispose() {
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The app's side of the licensing screens: the real license file and web service client, no
    /// clipboard and no external key.
    /// </summary>
    class Dependencies : ILicensingDependencies {
        readonly FileLicenseStore store;
        /// <summary>
        /// Points at the stub server, so NowUtc and both posts go to it.
        /// </summary>
        readonly BelrovelLicenseService service = new(Stub.Server.Address);
        public Dependencies(string path) {
            store = new FileLicenseStore(path);
        }
        public DateTime NowUtc => service.NowUtc;
        public Task<WasKeyRenewedResult> PostToWasKeyRenewed(string key, CancellationToken token) => service.PostToWasKeyRenewed(key, token);
        public Task<ActivationKeysResult?> PostToActivationKeys(string name, string email, string key, CancellationToken token) => service.PostToActivationKeys(name, email, key, token);
        public LicenseFileRead ReadLicenseFile() => store.ReadLicenseFile();
        public void WriteLicenseFile(string contents) => store.WriteLicenseFile(contents);
        public string? ReadClipboard() => null;
        public void WriteClipboard(string text) { }
        public void OpenUrl(string url) { }
        public string? GetExternalLicenseKeyOrActivationCode() => null;
    }

    /// <summary>
    /// The logger has no sinks configured, so it writes nothing.
    /// </summary>
    LicensingVM licensing() => new(product, new Dependencies(Path.Combine(folder, "license.key")), new LoggerConfiguration().CreateLogger(), _ => { }, Guid.NewGuid().ToString());

    LicensingVM enteredWorkflow() {
        var vm = licensing();
        vm.EnterWorkflow();
        return vm;
    }

    /// <summary>
    /// Asserts that the screen is still EnterAKey after submitting, because a rejected entry must
    /// not move the workflow on.
    /// </summary>
    string? keyOrCodeError(string entry) {
        var vm = enteredWorkflow();
        vm.KeyOrCodeEntry = entry;
        vm.SubmitCommand.Execute(null);
        Assert.Equal(LicensingScreens.EnterAKey, vm.Screen);
        return vm.EnterAKeyError;
    }

    /// <summary>
    /// Switches to the code screen before submitting, so the entry is checked only as an activation
    /// code.
    /// </summary>
    string? codeError(string entry) {
        var vm = enteredWorkflow();
        vm.GoToEnterACodeCommand.Execute(null);
        Assert.Equal(LicensingScreens.EnterACode, vm.Screen);
        vm.CodeEntry = entry;
        vm.SubmitCommand.Execute(null);
        return vm.EnterACodeError;
    }

    [Fact]
    public void WithNoLicenseFileTheWorkflowAsksForAKey() {
        var vm = enteredWorkflow();
        Assert.Equal(LicensingScreens.EnterAKey, vm.Screen);
        Assert.Equal("Welcome to Planner!", vm.EnterAKeyHeader);
        // Submit is disabled while the entry is empty, although the helpers call Execute directly
        // so that the empty-entry message is still produced.
        Assert.False(vm.SubmitCommand.CanExecute(null));
        Assert.Null(vm.ActiveLicenseKey);
    }

    [Fact]
    public void EachBadKeyEntryGetsItsError() {
        Assert.Equal("Please enter a license key or activation code.", keyOrCodeError(""));
        const string notValid = "We're sorry, that is not a valid license key or activation code. Please double check that you pasted the entire key into the box.";
        Assert.Equal(notValid, keyOrCodeError("not a key"));
        // A well-formed but forged key gets the same message as plain text.
        Assert.Equal(notValid, keyOrCodeError(Stub.Forged(Stub.KeyRecord)));
    }

    [Fact]
    public void EachBadCodeEntryGetsItsError() {
        Assert.Equal("Please enter an activation code.", codeError(""));
        // An empty JSON record with a random signature fails as a code.
        Assert.Equal("We're sorry, that is not a valid activation code. Please double check that you pasted the entire code into the box.", codeError(Stub.Forged("{}")));
    }

    [Fact]
    public void AnUnusableStoredKeyStillPrefillsNameAndEmail() {
        // The first line is not a key, so no license becomes active, but the name and email lines
        // are still used.
        File.WriteAllText(Path.Combine(folder, "license.key"), "not a key\nA-1\nAnn Lee\nann@example.com\n");
        var vm = licensing();
        // Init reads the license file without entering the workflow.
        vm.Init();
        Assert.Equal("Ann Lee", vm.NameEntry);
        Assert.Equal("ann@example.com", vm.EmailEntry);
        Assert.Null(vm.ActiveLicenseKey);
    }
}
