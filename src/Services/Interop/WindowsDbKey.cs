using System.Security.Cryptography;

namespace GarmeTo.POS.Services.Interop;

// A random 32-byte database key, kept DPAPI-protected in a db.key file
// inside the given data directory.
public static class WindowsDbKey
{
    private const string FileName = "db.key";
    private const int KeyLength = 32;

    // File magic that marks a key file, and the DPAPI entropy.
    private static readonly byte[] Magic = "CSW1"u8.ToArray();
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes. Changing them makes existing key
    /// files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "com.garmeto.pos/db-key/windows/v1"u8.ToArray();

    // Setting GARMETO_POS_ENCRYPT=0 switches encryption off. Default — unset
    // or anything but "0" — encrypts.
    public static bool Enabled
        => Environment.GetEnvironmentVariable("GARMETO_POS_ENCRYPT") != "0";

    // Human-readable reason for the last failure.
    public static string? LastError { get; private set; }

    // True when the key could not be obtained through a fault of this PC
    // (file unreadable, or missing while the database is encrypted) rather
    // than an ordinary first run.
    public static bool KeyUnavailable { get; private set; }

    public static string KeyPath(string directory) => Path.Combine(directory, FileName);

    // Returns the key to open the database with, or null when the key cannot
    // be obtained. databaseEncrypted tells a first run (create and store a
    // key) apart from a lost key file against an already-encrypted database:
    // missing key + encrypted file is KeyUnavailable, not a fresh database.
    public static byte[]? GetOrCreate(string directory, bool databaseEncrypted)
    {
        // Both status properties are reset on every call, so they only ever describe the latest
        // attempt.
        LastError = null;
        KeyUnavailable = false;
        string path = KeyPath(directory);

        if (File.Exists(path))
        {
            try
            {
                return Unprotect(File.ReadAllBytes(path));
            }
            catch (Exception ex)
            {
                // DPAPI-bound to this PC: a copied data folder cannot
                // unprotect it. No automatic recovery.
                KeyUnavailable = true;
                // Any read or unprotect failure ends up here, and the stored file is left in place
                // so the key can still be recovered.
                LastError = "The stored database key could not be unprotected on this PC: " + ex.Message;
                return null;
            }
        }

        // File missing. If the database is already encrypted, the key is
        // gone — a new random key opens nothing.
        if (databaseEncrypted)
        {
            KeyUnavailable = true;
            LastError = "The database is encrypted but its key file (" + path + ") is missing.";
            return null;
        }

        // First run: create and store a key.
        byte[] key = RandomNumberGenerator.GetBytes(KeyLength);
        try
        {
            byte[] blob = Protect(key);
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            // The key is first written to a .tmp file and then moved, so an interrupted write
            // never leaves a partial db.key that would later fail to unprotect. With overwrite
            // false, the move throws if db.key already exists, and the new key is zeroed rather
            // than replacing the stored one.
            File.Move(tmp, path, false);
            return key;
        }
        catch (Exception ex)
        {
            // The key never left this method, so it is wiped before the failure is reported.
            CryptographicOperations.ZeroMemory(key);
            LastError = "A database key could not be created: " + ex.Message;
            return null;
        }
    }

    // Moves the key file aside under a stamped name. Set-aside, never deleted.
    public static void SetAside(string directory, string stamp)
    {
        string path = KeyPath(directory);
        if (File.Exists(path))
            File.Move(path, path + ".locked-" + stamp);
    }

    // Machine-scope DPAPI protection: the key file can only be unprotected
    // on this PC.
    private static byte[] Protect(byte[] key)
    {
        byte[] blob = ProtectedData.Protect(key, Entropy, DataProtectionScope.LocalMachine);
        byte[] file = new byte[Magic.Length + blob.Length];
        Magic.CopyTo(file, 0);
        blob.CopyTo(file, Magic.Length);
        return file;
    }

    private static byte[] Unprotect(byte[] blob)
    {
        // The file must hold more than the 4 magic bytes and start with them, so an empty,
        // truncated or foreign file fails here before DPAPI is called.
        if (blob.Length <= Magic.Length || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("db.key is not a GarmeTo Windows key file");

        byte[] key = ProtectedData.Unprotect(blob[Magic.Length..], Entropy, DataProtectionScope.LocalMachine);
        // Unprotect succeeding only proves DPAPI accepted the blob. Anything other than exactly 32
        // bytes cannot be the stored key, so it is wiped and rejected.
        if (key.Length != KeyLength)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("db.key holds a key of the wrong length");
        }
        return key;
    }
}
