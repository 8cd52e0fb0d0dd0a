using Serilog;

namespace KeyLibrary;

/// <summary>
/// Where the license file is kept.
/// </summary>
public interface ILicenseStore {
    LicenseFileRead ReadLicenseFile();
    void WriteLicenseFile(string contents);
}

/// <summary>
/// FileContents is null when the file is absent or unreadable; ReadError holds the exception when
/// it is unreadable.
/// </summary>
public class LicenseFileRead {
    public LicenseFileRead(string? fileContents, Exception? readError) {
        FileContents = fileContents;
        ReadError = readError;
    }
    public string? FileContents { get; }
    public Exception? ReadError { get; }
}

/// <summary>
/// The license file at a path on disk.
/// </summary>
public class FileLicenseStore : ILicenseStore {
    readonly string path;
    readonly ILogger? logger;
    public FileLicenseStore(string path, ILogger? logger = null) {
        this.path = path;
        this.logger = logger;
    }
    public LicenseFileRead ReadLicenseFile() {
        try {
            return new(File.ReadAllText(path), null);
        } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
            return new(null, null);
        } catch (Exception ex) {
            return new(null, ex);
        }
    }
    public void WriteLicenseFile(string contents) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, contents);
        logger?.Verbose("license file written");
    }
}
