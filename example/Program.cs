// The library's example: an app creates AppManager for its product, reads its license, counts
// something in its session log, and closes the session.
//
// So that a try touches neither the user's own folders nor the network, the user data folder is a
// temporary one (XDG_DATA_HOME, as on this machine), and the user's telemetry choice there is off.
using Framework;
using Framework.Core;
using KeyLibrary;

const string appName = "Example";
Environment.SetEnvironmentVariable( "XDG_DATA_HOME", Directory.CreateTempSubdirectory( "example" ).FullName );
var folders = BelrovelFolders.ForCurrentUser( appName );
folders.EnsureCreated();
File.WriteAllText( folders.TelemetrySwitchPath, "off" );

var app = new AppManager( Products.Planner, "1.0.0", appName, "https://belrovel.com/support" );

var license = app.GetLicenseInfo()!;
Console.WriteLine( $"license key: '{license.LicenseKey}', trial: {license.IsTrial}, expires: {license.ExpirationDate ?? "-"}" );

app.IncrementCounter( "exampleRuns" );
app.FlushLogs();
await app.Close();

Console.WriteLine( "log file: " + Directory.GetFiles( folders.LogDirectory, "*.clef" ).Single() );
