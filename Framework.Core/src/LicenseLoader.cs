using System.Runtime.CompilerServices;
using KeyLibrary;
using static KeyLibrary.FlexValidator;
using KeyLibrary.New;
using Serilog;

namespace Framework.Core;

/// <summary>
/// Turns the product folder's stored license key into a <see cref="LicenseState"/>, renews an
/// expired subscription, and verifies a floating (Flex) license. Each app builds one instance
/// with its product identity, folder locations, renewal service and Flex verifier.
/// </summary>
public sealed class LicenseLoader
{
	// The Flex verifier's return code for a request that failed on the service side.
	private const int FlexRequestFailedCode = 500;

	private readonly ProductInfo productInfo;
	private readonly BelrovelFolders folders;
	private readonly ILicenseService service;
	private readonly IFlexVerifier flexVerifier;

	/// <param name="product">the app's license product, for eligibility checks on the stored key.</param>
	/// <param name="productDisplayName">the name shown to the user, for renewal responses.</param>
	/// <param name="folders">the app's folder locations.</param>
	/// <param name="service">the app's renewal service.</param>
	/// <param name="flexVerifier">the app's Flex (concurrency) verifier.</param>
	public LicenseLoader(Products product, string productDisplayName, BelrovelFolders folders,
		ILicenseService service, IFlexVerifier flexVerifier)
	{
		// productDisplayName is not null-checked here, unlike the other dependencies.
		productInfo = new ProductInfo(product, productDisplayName);
		this.folders = folders ?? throw new ArgumentNullException(nameof(folders));
		this.service = service ?? throw new ArgumentNullException(nameof(service));
		this.flexVerifier = flexVerifier ?? throw new ArgumentNullException(nameof(flexVerifier));
	}

	/// <summary>
	/// Reads and classifies the product folder's stored license key, applying the product rules.
	/// Logged via <paramref name="logger"/>; no network.
	/// </summary>
	public LicenseState Load(ILogger logger)
	{
		if (logger == null) throw new ArgumentNullException(nameof(logger));

		// A null FileContents with a null ReadError means the file is absent; with an error, it
		// exists but could not be read.
		var readResult = new FileLicenseStore(folders.LicenseFilePath, logger).ReadLicenseFile();
		if (readResult.FileContents == null)
		{
			if (readResult.ReadError == null)
			{
				logger.Verbose("key file does not exist");
				return new LicenseState(StoredLicenseStatus.NotFound, null);
			}

			// Only the exception type and HResult are logged, not its message.
			logger.Error("error reading the key file: {errorType} (HResult {hresult})", readResult.ReadError.GetType().Name, readResult.ReadError.HResult);
			return new LicenseState(StoredLicenseStatus.Unusable, null);
		}

		var parsed = StoredLicense.Parse(readResult.FileContents);
		if (parsed.License == null)
		{
			if (parsed.Error is BadKeyException bad)
				logger.Error("first line of key file is not a license key because {badKeyReason}", bad.Reason);
			else
				logger.Error("the key file could not be used: {problem} ({errorType})", parsed.Problem, parsed.Error?.GetType().Name);
			return new LicenseState(StoredLicenseStatus.Unusable, null);
		}

		var stored = parsed.License;
		// Expiry is judged against the renewal service's clock rather than the local one.
		var status = StoredLicenseRules.Evaluate(stored, productInfo.Product, service.NowUtc);
		// Statuses not listed below are returned without a log entry.
		switch (status)
		{
			case StoredLicenseStatus.WrongProduct:
				logger.Error("the stored license key is for the wrong product");
				break;
			case StoredLicenseStatus.Expired:
				logger.Debug("license key expired on {expiration}", stored.Key.Expiration);
				break;
			case StoredLicenseStatus.NotActivated:
				logger.Debug("stored key is not a trial and also not activated");
				break;
		}

		return new LicenseState(status, stored);
	}

	/// <summary>
	/// If <paramref name="state"/> is a stored subscription that has expired, renews the key
	/// (<see cref="LicenseRenewer"/> with <c>forceDeactivate</c>) and returns the new state.
	/// Otherwise returns <paramref name="state"/> unchanged.
	/// Only subscriptions renew — a standard expired key stays expired.
	/// </summary>
	public async Task<LicenseState> RenewIfExpiredAsync(LicenseState state, ILogger logger, CancellationToken token)
	{
		if (state == null) throw new ArgumentNullException(nameof(state));
		if (logger == null) throw new ArgumentNullException(nameof(logger));

		var stored = state.Stored;
		// Only an Expired status with a stored subscription key renews; every other state is
		// returned as the same instance.
		if (state.Status != StoredLicenseStatus.Expired || stored == null || !stored.Key.IsSubscription)
			return state;

		var store = new FileLicenseStore(folders.LicenseFilePath, logger);
		var renewal = await new LicenseRenewer(productInfo, service, store, logger)
			.RenewAsync(stored.Key, stored.Name, stored.Email, wasKeyRenewed: null,
				forceDeactivate: true, token);

		// A NotNeeded outcome that still carries a key is treated like Renewed, and both become
		// StoredLicenseStatus.Renewed.
		if ((renewal.Outcome == RenewalOutcome.Renewed || renewal.Outcome == RenewalOutcome.NotNeeded)
			&& renewal.NewKey != null)
		{
			// The new key is encoded and parsed back rather than built directly, so the state
			// holds a license from the same parser Load uses. The old name and email are kept.
			var reload = StoredLicense.Parse(StoredLicense.Encode(renewal.NewKey, renewal.ActivationId, stored.Name, stored.Email));
			return new LicenseState(StoredLicenseStatus.Renewed, reload.License, renewal);
		}

		// A failed renewal keeps the original status and key but attaches the renewal result for
		// the caller.
		return new LicenseState(state.Status, stored, renewal);
	}

	/// <summary>
	/// If the active key is a <b>floating</b> license (Flex), verifies the user's Flex ID with
	/// the Flex verifier. Standard keys (and no key at all) skip the call.
	/// </summary>
	public async Task<(FlexCheck check, FlexSubResult? result)> VerifyFlexAsync(
		LicenseState state, Guid machineId, CancellationToken token)
	{
		if (state == null) throw new ArgumentNullException(nameof(state));

		var key = state.ActiveKey;
		if (key == null || key.LicenseType != LicenseTypes.FlexSubscription)
			return (FlexCheck.NotFlex, null);

		// VerifyAsync takes no token, so cancellation is only checked before and after the call.
		token.ThrowIfCancellationRequested();
		FlexSubResult result;
		try
		{
			// A missing stored name or email is sent as an empty string.
			result = await flexVerifier.VerifyAsync(
				key.RawKey, state.Stored?.Name ?? "", state.Stored?.Email ?? "", machineId,
				productInfo.Product);
		}
		catch (Exception)
		{
			// A failed call reports the service as unreachable, unless the caller canceled.
			token.ThrowIfCancellationRequested();
			return (FlexCheck.Unreachable, null);
		}

		// A cancellation that arrives during the call takes precedence over its result.
		token.ThrowIfCancellationRequested();
		if (result.returnCode == 200)
			return (FlexCheck.Verified, result);

		// 200 means verified and 500 means the service failed. Any other code, e.g. 403, means the
		// ID was not verified.
		return (result.returnCode == FlexRequestFailedCode
			? FlexCheck.ServiceProblem
			: FlexCheck.IdNotVerified, result);
	}
}
