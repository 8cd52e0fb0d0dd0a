namespace Framework.Core;

/// <summary>
/// Where the vendor's apps keep their files for one user: a vendor folder shared by the apps, with
/// one folder per app inside it.
/// </summary>
public sealed class BelrovelFolders
{
	/// <param name="root">the folder the vendor folder goes in.</param>
	/// <param name="appName">the app's name, its folder's name.</param>
	public BelrovelFolders(string root, string appName)
	{
		BelrovelDirectory = Path.Combine(root, "Belrovel");
		AppDirectory = Path.Combine(BelrovelDirectory, appName);
	}

	/// <summary>The folders under the user's local application data folder.</summary>
	public static BelrovelFolders ForCurrentUser(string appName) =>
		new(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);

	/// <summary>Per user, shared by the vendor's apps.</summary>
	public string BelrovelDirectory { get; }

	/// <summary>Per app, inside <see cref="BelrovelDirectory"/>.</summary>
	public string AppDirectory { get; }

	public string LicenseFilePath => Path.Combine(AppDirectory, "license.key");

	/// <summary>The user's telemetry choice, for every app.</summary>
	public string TelemetrySwitchPath => Path.Combine(BelrovelDirectory, "telemetry.txt");

	public string MachineIdPath => Path.Combine(BelrovelDirectory, "machine-id.txt");

	public string LogDirectory => Path.Combine(AppDirectory, "Logs");

	public void EnsureCreated()
	{
		Directory.CreateDirectory(BelrovelDirectory);
		Directory.CreateDirectory(AppDirectory);
	}
}
