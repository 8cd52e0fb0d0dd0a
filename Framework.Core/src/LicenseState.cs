using KeyLibrary;

namespace Framework.Core;

/// <summary>
/// The stored license as <see cref="LicenseLoader"/> classified it, with the renewal result when
/// it tried one.
/// </summary>
public sealed class LicenseState
{
	public LicenseState(StoredLicenseStatus status, StoredLicense? stored, RenewalResult? renewal = null)
	{
		Status = status;
		Stored = stored;
		Renewal = renewal;
	}

	public StoredLicenseStatus Status { get; }

	public StoredLicense? Stored { get; }

	public RenewalResult? Renewal { get; }

	/// <summary>The stored key when it is valid or was renewed, else null.</summary>
	public LicenseKey? ActiveKey =>
		Status == StoredLicenseStatus.Valid || Status == StoredLicenseStatus.Renewed ? Stored?.Key : null;
}

/// <summary>What verifying a floating (Flex) license came to.</summary>
public enum FlexCheck
{
	NotFlex,
	Verified,
	Unreachable,
	ServiceProblem,
	IdNotVerified,
}
