namespace Framework.Core;

/// <summary>
/// The user's telemetry choice, kept as "on" or "off" in the file at the folders' telemetry switch
/// path and on when there is none, and the developer name that marks a developer's own sessions.
/// </summary>
public sealed class UsageDataSettings
{
	/// <summary>The environment variable that holds the developer name.</summary>
	public const string DevNameVariable = "BELROVEL_DEVNAME";
	private const string Off = "off";

	private UsageDataSettings(bool transmit, string? devName)
	{
		Transmit = transmit;
		DevName = devName;
	}

	public bool Transmit { get; }

	/// <summary>Null when unset.</summary>
	public string? DevName { get; }

	public static UsageDataSettings Load(BelrovelFolders folders)
	{
		if (folders == null) throw new ArgumentNullException(nameof(folders));
		var devName = Environment.GetEnvironmentVariable(DevNameVariable);
		return new UsageDataSettings(ReadTransmit(folders.TelemetrySwitchPath), string.IsNullOrWhiteSpace(devName) ? null : devName);
	}

	/// <summary>A switch file that is absent or can't be read leaves telemetry on.</summary>
	internal static bool ReadTransmit(string path)
	{
		try   { return File.ReadAllText(path).Trim() != Off; }
		catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException ) { return true; }
	}

	internal static void WriteTransmit(string path, bool transmit) => File.WriteAllText(path, transmit ? "on" : Off);
}
