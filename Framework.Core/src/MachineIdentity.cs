using System;
using System.IO;
using System.Threading;

namespace Framework.Core;

/// <summary>
/// The per-machine identifier: one random UUID per machine, stored in the folder's machine-id
/// file and reused by every caller. An OS-level lock file serializes the first write, and every
/// caller returns the value read back from the file.
/// </summary>
public static class MachineIdentity
{
	// Total budget for acquiring the lock; a caller that can't get it within this window throws.
	private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
	/// <summary>
	/// Bounds both the write passes under the lock and the read retries in TryRead.
	/// </summary>
	private const int MaxAttempts = 20;

	/// <summary>
	/// Returns the folder's machine ID, creating the folder and the ID if missing. Throws
	/// <see cref="IOException"/> if the ID can't be read or written.
	/// </summary>
	public static Guid LoadOrCreate(BelrovelFolders folders)
	{
		if (folders == null) throw new ArgumentNullException(nameof(folders));

		var directory = folders.BelrovelDirectory;
		var path = folders.MachineIdPath;
		Directory.CreateDirectory(directory);

		// Fast path: an existing readable ID is returned without taking the lock.
		if (TryRead(path, out var id)) return id;

		// The deadline limits only the wait for the lock, not the writes after it.
		var deadline = DateTime.UtcNow + LockTimeout;
		using (AcquireLock(path + ".lock", deadline))
		{
			// Whoever held the lock may have just written the ID.
			for (var attempt = 0; attempt < MaxAttempts; attempt++)
			{
				// Re-read under the lock, because another process may have written the ID while
				// this one waited.
				if (TryRead(path, out id)) return id;

				// No readable ID here: remove whatever is there and write it from scratch.
				TryDelete(path);

				// Per-attempt temp name, so concurrent writers never overwrite each other's bytes.
				var newId = Guid.NewGuid();
				// The temp file sits in the target's directory, so the move is a rename within one
				// folder.
				var temp = Path.Combine(directory, "m." + Guid.NewGuid().ToString("N") + ".tmp");
				try
				{
					File.WriteAllText(temp, newId.ToString());
					// File.Move does not overwrite, so it throws if another writer got there
					// first. The filter catches only that case; other I/O errors propagate after
					// the temp file is removed.
					File.Move(temp, path);
					return newId;
				}
				catch (IOException) when (File.Exists(path))
				{
					// Another writer won; the next pass reads its value.
					continue;
				}
				finally
				{
					// Runs on every path. After a successful move the temp file is gone, and
					// deleting a missing file does not throw.
					TryDelete(temp);
				}
			}
		}

		throw new IOException("Could not read or create the machine ID at " + path);
	}

	/// <summary>
	/// True when the file holds a parseable GUID. Transient I/O errors are retried a bounded
	/// number of times.
	/// </summary>
	private static bool TryRead(string path, out Guid id)
	{
		for (int attempt = 1; ; attempt++)
		{
			// A file holding text that is not a GUID returns false at once without retrying. On
			// the last attempt an I/O error propagates, because the filter no longer matches.
			try   { return Guid.TryParse(File.ReadAllText(path), out id); }
			catch ( FileNotFoundException )      { id = Guid.Empty; return false; } // absent: the common case, no sleep
			catch ( DirectoryNotFoundException ) { id = Guid.Empty; return false; } // ditto
			catch ( Exception e ) when ( ( e is IOException or UnauthorizedAccessException ) && attempt < MaxAttempts )
				{ Thread.Sleep(10); }
		}
	}

	/// <summary>Throws once <paramref name="deadline"/> passes — the caller's can't-resolve path.</summary>
	private static FileStream AcquireLock(string lockPath, DateTime deadline)
	{
		while ( true )
		{
			try
			{
				// FileShare.None makes the open handle the lock, and disposing it releases the
				// lock. Once the deadline passes, the exception filter lets the open failure
				// propagate.
				return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			}
			catch ( Exception e ) when ( ( e is IOException or UnauthorizedAccessException ) && DateTime.UtcNow < deadline )
			{ Thread.Sleep(10); }
		}
	}

	private static void TryDelete(string path)
	{
		// Delete failures are ignored; the next pass handles a leftover file.
		try { File.Delete(path); }
		catch ( IOException ) { }
		catch ( UnauthorizedAccessException ) { }
	}
}
