using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GarmeTo.POS.Services.Payments;

namespace GarmeTo.POS.Services.Interop;

/// <summary>
/// Thin layer over the native engine. Nearly every call first checks _nativeAvailable and returns a
/// neutral value (null, false, 0, -1, "" or an empty list) when the engine is not open, so callers
/// never reach a native entry point on a till whose database failed to open.
/// </summary>
public class PosEngine
{
    private bool _initialized;
    private bool _nativeAvailable;
    private readonly string _dbPath;
    /// <summary>
    /// Set just before the first native call in InitializeAsync. It stays true after pos_initialize
    /// fails, so machine settings, the encryption probe and import keep working on a locked or
    /// unopened database.
    /// </summary>
    private bool _libraryLoaded;               // native module loaded + calls usable
    /// <summary>
    /// Kept so IsLocked can tell a database whose key does not fit from any other failure.
    /// ReopenAsync and SetAsideLockedDatabaseAsync reset it to 0 before initializing again.
    /// </summary>
    private int _initResult;                   // 0 ok, -3 locked, -1 other failure
    private string? _initError;

    /// Where the native engine looks for its native library, before falling back to
    /// the bare name (which the loader resolves by its own rules). On macOS the app
    /// bundle is sealed at build time, so anything the app writes into it must go in
    /// ~/… (see PosHome).
    static PosEngine()
    {
        // The resolver is registered once per assembly, in the static constructor, so it is in
        // place before any PosInteropNative call can bind its library.
        System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(
            typeof(PosInteropNative).Assembly,
            (name, _, _) =>
            {
                // Returning IntPtr.Zero hands the name back to the runtime's default probing.
                // Other libraries are unaffected, and if neither candidate loads, "PosInterop" is
                // resolved by the loader's own rules.
                if (name != "PosInterop") return IntPtr.Zero;
                foreach (var candidate in EngineCandidates())
                {
                    // The file is checked before TryLoad. A missing candidate falls through to the
                    // next one, and a present file that fails to load does too.
                    if (System.IO.File.Exists(candidate)
                        && System.Runtime.InteropServices.NativeLibrary.TryLoad(candidate, out var handle))
                    {
                        return handle;
                    }
                }
                return IntPtr.Zero;
            });
    }

    private static IEnumerable<string> EngineCandidates()
    {
        // The file name follows each platform's native library convention. Any platform that is
        // neither Windows nor macOS/iOS is given the .so name.
        var file = OperatingSystem.IsWindows() ? "PosInterop.dll"
                 : OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() ? "libPosInterop.dylib"
                 : "libPosInterop.so";
        // The data folder is tried before the install folder, so a library placed under PosHome
        // takes precedence over the one shipped beside the app.
        yield return System.IO.Path.Combine(PosHome.Directory, file);
        yield return System.IO.Path.Combine(AppContext.BaseDirectory, file);
    }

    /// <summary>
    /// True once InitializeAsync has run, whether or not the database opened. Use IsNativeMode to
    /// know whether calls will reach the engine.
    /// </summary>
    public bool IsAvailable => _initialized;
    public bool IsNativeMode => _nativeAvailable;
    public string DbPath => _dbPath;

    /// The database file is there and opened, but its key does not fit this PC
    /// or protected-storage entry is missing.
    public bool IsLocked => _initialized && _initResult == PosInteropNative.POS_INIT_DB_LOCKED;
    public string? InitError => _initError;

    /// 1 if the open database is encrypted, 0 if plain, -1 unknown.
    public int DatabaseEncrypted
    {
        get
        {
            // Without the library loaded, -1 (unknown) is returned rather than 0, so an unloaded
            // engine is never reported as a plain database.
            if (!_libraryLoaded) return -1;
            // Any exception from the native call, such as a missing entry point, is also reported
            // as unknown.
            try { return PosInteropNative.pos_db_is_encrypted(); }
            catch { return -1; }
        }
    }

    /// Text of the last native call's detail (see pos_get_last_error).
    public string GetLastError()
    {
        // The engine writes a NUL-terminated ASCII string into a fixed 1024-byte buffer. A message
        // with no terminator within the buffer is taken whole, so at most 1024 characters come
        // back.
        var buf = new byte[1024];
        PosInteropNative.pos_get_last_error(buf, buf.Length);
        var end = Array.IndexOf(buf, (byte)0);
        if (end < 0) end = buf.Length;
        return System.Text.Encoding.ASCII.GetString(buf, 0, end);
    }

    public PosEngine(string dbPath)
    {
        _dbPath = dbPath;
    }

    public Task InitializeAsync()
    {
        // Repeat calls do nothing once initialized. Reopening only happens through ReopenAsync or
        // SetAsideLockedDatabaseAsync, which clear _initialized first.
        if (_initialized) return Task.CompletedTask;
        _initError = null;

        try
        {
            // PosHome.Prepare has to run before anything reads PosHome.Directory or ConfigPath,
            // because the key lookup and the engine configuration both use that folder.
            PosHome.Prepare();   // 1.0.2 and earlier wrote into the bundle; move the data out
            if (PosHome.MovedFrom is not null)
                TillLog.Write("db", $"data moved from {PosHome.MovedFrom} to {PosHome.Directory}");
            if (PosHome.PrepareError is not null)
                TillLog.Write("db", $"data folder {PosHome.Directory}: {PosHome.PrepareError}");
            // Outside Windows the engine is told where its configuration lives.
            if (!OperatingSystem.IsWindows()) PosInteropNative.pos_set_config_path(PosHome.ConfigPath);
            // Set here rather than after pos_initialize, because ApplyDatabaseKey and the error
            // text both need the library even when the open fails.
            _libraryLoaded = true;
            // The key must reach the engine before pos_initialize opens the file. An encrypted
            // file opened without it is not readable.
            ApplyDatabaseKey();
            _initResult = PosInteropNative.pos_initialize(_dbPath);
            _nativeAvailable = _initResult == PosInteropNative.RcOk;
            // ApplyDatabaseKey may already have left a key-store error in _initError. The engine's
            // own detail is appended to it rather than replacing it, so both causes are reported.
            if (!_nativeAvailable) _initError = _initError is null ? GetLastError() : _initError + " " + GetLastError();
        }
        catch (Exception ex)
        {
            // An exception anywhere here, including a library that cannot be found, leaves the
            // engine marked as not open with a general failure (-1) rather than locked. The first
            // error already recorded is kept.
            _nativeAvailable = false;
            _initResult = -1;
            _initError ??= ex.Message;
        }

        // Set even after a failure, so IsAvailable reports that initialization was attempted and
        // IsLocked can be evaluated.
        _initialized = true;
        return Task.CompletedTask;
    }

    /// Give the engine the database key before opening, and make sure the
    /// database file is encrypted so nothing else can read it.
    private void ApplyDatabaseKey()
    {
        // With the key store disabled, the key is cleared explicitly, so a key left in the engine
        // from an earlier open is not reused.
        if (!WindowsDbKey.Enabled)
        {
            PosInteropNative.pos_set_db_key(null, 0);
            return;
        }

        // The header has to be read before GetOrCreate, which is told whether the file is already
        // encrypted.
        bool wasEncrypted = FileIsEncrypted(_dbPath);
        // A null key means none could be obtained. The database is then opened with no key, and
        // the reason goes into InitError.
        var key = WindowsDbKey.GetOrCreate(PosHome.Directory, wasEncrypted);
        if (key is null)
        {
            _initError = WindowsDbKey.LastError;
            PosInteropNative.pos_set_db_key(null, 0);
            return;
        }
        // The key bytes are wiped as soon as the engine has them, and also when the call throws,
        // so no copy remains in managed memory.
        try { PosInteropNative.pos_set_db_key(key, key.Length); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }

        // A file is only ever encrypted once; a plain one is converted now, before
        // anything reads it with a different key. If the conversion cannot run,
        // the key is cleared again and the file is opened plain.
        if (File.Exists(_dbPath) && !wasEncrypted)
        {
            // Only a file that exists and still begins with the plain SQLite header is converted.
            // A new database is created by the engine under the key already set, and a file
            // already encrypted is never converted twice.
            if (PosInteropNative.pos_encrypt_database(_dbPath) < 0)
            {
                var reason = GetLastError();
                TillLog.Write("db", $"encryption skipped, opening plain: {reason}");
                EncryptionError = reason;
                // After a failed conversion the file is still plain. The key is cleared so
                // pos_initialize opens it without one rather than failing to read it.
                // EncryptionError records why for this start.
                PosInteropNative.pos_set_db_key(null, 0);
                return;
            }
            TillLog.Write("db", "database encrypted with this PC's key");
        }
    }

    /// Why the database could not be encrypted this start, if it could not.
    public string? EncryptionError { get; private set; }

    /// A SQLite file begins with the plain text "SQLite format 3"; an encrypted
    /// one does not. The distinction is decided here so the conversion is only
    /// ever run once per file.
    private static bool FileIsEncrypted(string path)
    {
        try
        {
            // A missing, short or unreadable file counts as not encrypted. With no file, no
            // conversion runs. With a short file, the conversion is attempted.
            if (!File.Exists(path)) return false;
            using var fs = File.OpenRead(path);
            var head = new byte[16];
            // A single Read may return fewer bytes than asked even on a longer file. Such a file
            // is then treated as plain.
            if (fs.Read(head, 0, 16) < 16) return false;
            // The 16 bytes compared are the SQLite header text followed by its NUL terminator. Any
            // other start, including a file that is not SQLite at all, counts as encrypted.
            return !head.AsSpan().SequenceEqual("SQLite format 3\0"u8);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The passphrase is handed to the engine as NUL-terminated UTF-8 bytes rather than a
    /// marshalled string, so the caller can wipe the array after the call.
    /// </summary>
    private static byte[] Utf8Z(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>
    /// Public minimum passphrase length for exports. ExportDatabase itself does not check it.
    /// </summary>
    public const int MinExportPassphrase = 8;

    /// Copies the till's entire database to destPath under a passphrase.
    public (bool Ok, string Detail) ExportDatabase(string destPath, string passphrase)
    {
        // Export requires an open database. A locked one cannot be exported, because its rows
        // could not be read.
        if (!_nativeAvailable) return (false, "The till's database is not open.");
        var pass = Utf8Z(passphrase);
        try
        {
            // On success the detail is the destination path. On failure it is the engine's last
            // error text.
            return PosInteropNative.pos_export_database(destPath, pass) == PosInteropNative.RcOk
                ? (true, destPath)
                : (false, GetLastError());
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pass); }
    }

    /// Replaces the till's database with the contents of srcPath, opened with the
    /// passphrase (or, if it is unencrypted, taken as-is). Returns 0 or a negative
    /// error; on success the engine is reopened over the new file.
    public async Task<(bool Ok, int Result, string Detail)> ImportDatabaseAsync(string srcPath, string passphrase)
    {
        // Only the loaded library is required, not an open database, so a till whose database
        // would not open can still be restored.
        if (!_libraryLoaded) return (false, -1, "The engine is not loaded.");

        // A till that could not open the data it has has nothing of itself to keep:
        // the rows it would "put back" are unreadable. Its files are moved aside at
        // once and the engine reopened with them set aside, before the import runs.
        if (IsLocked && !await SetAsideLockedDatabaseAsync())
            return (false, -1, "The locked data could not be set aside. " + InitError);

        // The import is written to a sibling temporary file first. The live database is not
        // touched until the engine has accepted the source file.
        var tmp = _dbPath + ".import";
        var pass = Utf8Z(passphrase);
        int rc;
        try { rc = PosInteropNative.pos_import_database(srcPath, pass, tmp); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pass); }
        // Up to here nothing has been moved. A failed import leaves the current database in place
        // and open.
        if (rc != PosInteropNative.RcOk) return (false, rc, GetLastError());

        // Put the file in place only after it has been read back as a good database.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The companions have to move with the main file. A -wal or -journal left beside the
        // restored file would be replayed into it by SQLite.
        var swaps = new[] { "", "-wal", "-shm", "-journal" };
        var moved = new List<(string From, string To)>();
        // Marked closed before any file moves, so no call in this class reaches the engine while
        // the files are being swapped.
        _nativeAvailable = false;
        try
        {
            foreach (var s in swaps)
            {
                var p = _dbPath + s;
                if (!File.Exists(p)) continue;
                var aside = _dbPath + ".replaced-" + stamp + s;
                // Each move is recorded as it happens, so the rollback below undoes only the moves
                // that actually took place.
                File.Move(p, aside);
                moved.Add((p, aside));
            }
            // If this final move fails, the temporary .import file stays behind and the originals
            // are moved back.
            File.Move(tmp, _dbPath);
        }
        catch (Exception e)
        {
            // Rolls back in recording order. A file is moved back only if its set-aside copy
            // exists and nothing has since taken the original name.
            foreach (var (from, to) in moved) if (File.Exists(to) && !File.Exists(from)) File.Move(to, from);
            // The engine is reopened on whatever is now in place, normally the original data, so
            // the till is not left closed after a failed swap.
            await ReopenAsync();
            return (false, -1, "The backup could not be put in place: " + e.Message);
        }

        // Opening the restored file is the final check. Success is reported only if the engine
        // accepts the new database.
        await ReopenAsync();
        if (_nativeAvailable) return (true, PosInteropNative.RcOk, "Restored.");

        // It put in place, but would not open. That is not where a till's sales go,
        // so the previous data is put back rather than left in its place.
        var why = InitError ?? "unknown";
        // The restored file that would not open is kept under a .failed-import name rather than
        // deleted.
        if (File.Exists(_dbPath)) File.Move(_dbPath, _dbPath + ".failed-import-" + stamp);
        // Puts back the original files so the till reopens on its own data.
        foreach (var (from, to) in moved) if (File.Exists(to)) File.Move(to, from);
        await ReopenAsync();
        return (false, -1, "The restored data would not open, so the till's own data was put back. " + why);
    }

    /// <summary>
    /// Clears the open state so InitializeAsync runs again in full, including PosHome.Prepare, the
    /// key step and pos_initialize, on whatever files are now in place.
    /// </summary>
    private Task ReopenAsync()
    {
        _initialized = false;
        // Resetting the result to 0 keeps a stale -3 from reporting IsLocked while the reopen is
        // under way.
        _initResult = PosInteropNative.RcOk;
        _initError = null;
        return InitializeAsync();
    }

    /// Moves a locked database's files (and an unusable key entry) aside, where an
    /// administrator can still read them, and reopens the engine over fresh ones,
    /// so new sales are not written into files that cannot be opened. False when
    /// the database is not locked, or still does not open afterwards.
    public async Task<bool> SetAsideLockedDatabaseAsync()
    {
        // Only a database locked by its key is moved. Other open failures keep their files in
        // place.
        if (!IsLocked) return false;
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The same four names as the import swap, set aside under a .locked name with a shared
        // timestamp, so the files can still be opened later with the right key.
        foreach (var s in new[] { "", "-wal", "-shm", "-journal" })
        {
            var p = _dbPath + s;
            if (File.Exists(p)) File.Move(p, _dbPath + ".locked-" + stamp + s);
        }
        // The key entry is set aside only when the key store reports it unusable, under the same
        // stamp so it can be matched to the files it belongs to.
        if (WindowsDbKey.KeyUnavailable)
            WindowsDbKey.SetAside(PosHome.Directory, stamp); // the unusable entry, one dot from those above
        _initialized = false;
        _initResult = PosInteropNative.RcOk;
        _initError = null;
        // With no database file left, the engine creates a new one at _dbPath. ApplyDatabaseKey
        // then finds no file to convert.
        await InitializeAsync();
        // The result is whether the new, empty database opened.
        return _nativeAvailable;
    }

    // ---- machine settings -----------------------------------------------

    /// Settings kept for this machine only, apart from the shared database.
    /// An empty value reads as unset.
    private const int MachineValueMax = 16384;

    public string? MachineGet(string name)
    {
        // Only the loaded library is required. Machine settings are readable while the database is
        // locked or unopened.
        if (!_libraryLoaded) return null;
        var buf = new byte[MachineValueMax];
        var n = PosInteropNative.pos_machine_get(name, buf, buf.Length);
        // A zero or negative length returns null, so an empty stored value and a missing one look
        // the same to callers.
        return n > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, n) : null;
    }

    public bool MachineSet(string name, string value) =>
        _libraryLoaded && PosInteropNative.pos_machine_set(name, value) == PosInteropNative.RcOk;

    // A secret the till remembers for itself: it is protected by the
    // operating system and never read out of the application's own file.
    public string? MachineGetSecret(string name)
    {
        if (!_libraryLoaded) return null;
        var buf = new byte[MachineValueMax];
        var n = PosInteropNative.pos_machine_get_secret(name, buf, buf.Length);
        return n > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, n) : null;
    }

    public bool MachineSetSecret(string name, string secret) =>
        _libraryLoaded && PosInteropNative.pos_machine_set_secret(name, secret) == PosInteropNative.RcOk;

    public bool MachineDelete(string name) =>
        _libraryLoaded && PosInteropNative.pos_machine_delete(name) == PosInteropNative.RcOk;

    /// This till's register number; 0 until set.
    public int RegisterNumber => _nativeAvailable
        ? PosInteropNative.pos_get_register_number() : 0;

    /// True when this till is the business's back office.
    public bool IsBackOffice => _nativeAvailable && PosInteropNative.pos_is_back_office() != 0;

    /// Register 0 is reserved and a till must be given its own.
    public bool RegisterNumberUnknown => RegisterNumber == 0;

    public bool SetRegisterNumber(int registerNumber) =>
        _nativeAvailable && PosInteropNative.pos_set_register_number(registerNumber) == PosInteropNative.RcOk;

    /// Which kind of database, per the configured backend.
    public string StoreDatabase => IsMultiRegister ? "postgres" : "sqlite";

    /// Re-bases this till's ticket series at the given block boundary; -1
    /// without an engine.
    public int SetTicketSeries(int seriesBase, int block, int next) =>
        _nativeAvailable ? PosInteropNative.pos_set_ticket_series(seriesBase, block, next) : -1;

    /// The register that sold a ticket, so receipts show the right one.
    public int GetTicketRegister(int ticketId) =>
        _nativeAvailable ? Math.Max(0, PosInteropNative.pos_get_ticket_register(ticketId)) : 0;

    /// True when a backend other than sqlite is configured (a multi-till setup);
    /// an unset backend counts as sqlite.
    public bool IsMultiRegister
    {
        get
        {
            if (!_nativeAvailable) return false;
            // The backend name is trimmed and lower-cased, so " SQLite " still counts as
            // single-till. A null or empty name also counts as sqlite.
            var b = (GetDbConfig().Backend ?? "").Trim().ToLowerInvariant();
            return b.Length > 0 && b != "sqlite";
        }
    }

    public InteropDbConfig GetDbConfig()
    {
        // Returns the default struct, with all fields empty, both without an engine and when the
        // read fails. Callers cannot tell the two apart.
        if (!_nativeAvailable) return default;
        return PosInteropNative.pos_get_db_config(out var c) == PosInteropNative.RcOk ? c : default;
    }

    public bool SetDbConfig(InteropDbConfig config) =>
        _nativeAvailable && PosInteropNative.pos_set_db_config(ref config) == PosInteropNative.RcOk;

    /// Saves the db password in the OS secret store and refreshes the engine.
    public bool SetDbPassword(string password) =>
        _nativeAvailable && PosInteropNative.pos_set_db_password(password ?? "") == PosInteropNative.RcOk;

    public bool CheckDatabase() =>
        _nativeAvailable && PosInteropNative.pos_check_database() == PosInteropNative.RcOk;

    /// The configured target's identity, eg "sqlite:C:\…" or
    /// "mysql:tcp://db.example:3306/GarmeTo".
    public string DescribeDatabase()
    {
        if (!_nativeAvailable) return "(native engine unavailable)";
        // Truncated at 512 bytes, with the same NUL-or-whole-buffer rule as GetLastError.
        var buf = new byte[512];
        PosInteropNative.pos_describe_database(buf, buf.Length);
        var end = Array.IndexOf(buf, (byte)0);
        return System.Text.Encoding.ASCII.GetString(buf, 0, end < 0 ? buf.Length : end);
    }

    /// What the data is at now, and what this build expects (or -1 without an
    /// engine).
    public int SchemaVersion =>
        _nativeAvailable ? PosInteropNative.pos_get_schema_version() : -1;

    public int ExpectedSchemaVersion =>
        _nativeAvailable ? PosInteropNative.pos_get_expected_schema_version() : -1;

    /// <summary>
    /// The default occasion is 10. Null on any engine failure.
    /// </summary>
    public InteropTicketInfo? CreateTicket(int occasion = 10)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_create_ticket(occasion, out var t);
        return rc == PosInteropNative.RcOk ? t : null;
    }

    public InteropTicketInfo? GetTicket(int ticketId)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_ticket(ticketId, out var t);
        return rc == PosInteropNative.RcOk ? t : null;
    }

    public Task<InteropItemInfo?> AddItemAsync(int ticketId, int itemNumber, double quantity = 1.0)
    {
        if (!_nativeAvailable) return Task.FromResult<InteropItemInfo?>(null);
        var rc = PosInteropNative.pos_add_item(ticketId, itemNumber, quantity, out var i);
        return Task.FromResult(rc == PosInteropNative.RcOk ? (InteropItemInfo?)i : null);
    }

    public bool RemoveItem(int ticketId, int itemSequence)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_remove_item(ticketId, itemSequence) == PosInteropNative.RcOk;
    }

    public List<InteropItemInfo> GetTicketItems(int ticketId)
    {
        if (!_nativeAvailable) return new();
        // At most 200 lines are returned. The engine reports how many it filled through count.
        var buf = new InteropItemInfo[200];
        var rc = PosInteropNative.pos_get_ticket_items(ticketId, buf, buf.Length, out var count);
        // Take(count) drops the unused tail of the preallocated buffer. The same pattern recurs in
        // every list call below.
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// Saves a ticket: first save allocates the real sequential number and records
    /// its date/time, prices it, and marks it saved. The POS calls this when it moves
    /// off a ticket (new ticket / park).
    public bool SaveTicket(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_save_ticket(ticketId) == PosInteropNative.RcOk;
    }

    public bool UpdateTicket(int ticketId, InteropTicketInfo ticketData)
    {
        if (!_nativeAvailable) return false;
        var rc = PosInteropNative.pos_update_ticket(ticketId, ref ticketData);
        return rc == PosInteropNative.RcOk;
    }

    public bool VoidTicket(int ticketId, int employeeId = 1, string reason = "Voided from POS")
    {
        if (!_nativeAvailable) return false;
        var rc = PosInteropNative.pos_void_ticket(ticketId, employeeId, reason);
        return rc == PosInteropNative.RcOk;
    }

    public List<InteropTicketInfo> GetTicketsByDate(int date)
    {
        if (!_nativeAvailable) return new();
        // Capped at 500 tickets for a date.
        var buf = new InteropTicketInfo[500];
        var rc = PosInteropNative.pos_get_tickets_by_date(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropTicketInfo> GetTicketsByOccasion(int occasion, int date)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTicketInfo[500];
        var rc = PosInteropNative.pos_get_tickets_by_occasion(occasion, date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropPaymentInfo> GetTicketPayments(int ticketId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPaymentInfo[100];
        var rc = PosInteropNative.pos_get_ticket_payments(ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// Payer: 1 = all / whole check, 2-20 = a specific seat/person (the engine's
    /// 2..20 seat clamp — do NOT renumber the payer cycle to 0-based) — 1.0.9.
    public InteropPaymentInfo? AddPayment(int ticketId, int payType, double amount, double tips = 0, int payer = 1)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_payment(ticketId, payType, amount, tips, payer, out var p);
        return rc == PosInteropNative.RcOk ? p : null;
    }

    /// Records a payment made elsewhere (an online order already paid through
    /// the storefront), at the real charge, as non-cash so EOD does not count
    /// what was not in the drawer.
    public InteropPaymentInfo? AddOnlinePayment(int ticketId, int payType, double amount, double tips = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_online_payment(ticketId, payType, amount, tips, out var p);
        return rc == PosInteropNative.RcOk ? p : null;
    }

    /// A card payment through the terminal, at the amount it was actually taken
    /// for — which for a surcharge card is the subtotal plus the surcharge and
    /// tax on that surcharge (quote the amount first).
    public InteropPaymentInfo? AddTerminalPayment(int ticketId, int payType, double amount,
        double tips, double adjustment, string label)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_terminal_payment(ticketId, payType, amount, tips,
            adjustment, label ?? "", out var p);
        return rc == PosInteropNative.RcOk ? p : null;
    }

    /// Keeps what a terminal reported about a taken card against its payment.
    public bool RecordCardDetails(int ticketId, int paymentId, double amount,
        CardChargeResult card)
    {
        // A payment id of 0 or less is rejected before reaching the engine, so details are only
        // attached to a payment that was actually created.
        if (!_nativeAvailable || paymentId <= 0) return false;
        return PosInteropNative.pos_record_card_details(ticketId, paymentId, amount,
            card.Processor, card.CardBrand, card.CardType, card.LastFour,
            card.EntryMode, card.AuthCode, card.Reference, card.EmvAid,
            card.EmvTvr, card.EmvTsi, card.TerminalId, card.BatchNo,
            card.TransNo, card.Token) == PosInteropNative.RcOk;
    }

    /// true when the ticket has no card payment that has not already been voided.
    public bool CanVoidTicket(int ticketId)
    {
        if (!_nativeAvailable || ticketId <= 0) return false;
        return PosInteropNative.pos_can_void_ticket(ticketId) == PosInteropNative.RcOk;
    }

    /// Everything known about a card payment. null on an engine build that predates
    /// card details, and for a payment taken in cash or before 1.0.139.
    public InteropCardDetails? GetCardDetails(int paymentId)
    {
        if (!_nativeAvailable || paymentId <= 0) return null;
        // Found == 0 means the engine answered but holds no card record for the payment, which is
        // treated the same as a failed call.
        if (PosInteropNative.pos_get_card_details(paymentId, out var c) != PosInteropNative.RcOk
            || c.Found == 0) return null;
        return c;
    }

    public bool RecordCardVoid(int paymentId, string reference)
    {
        if (!_nativeAvailable || paymentId <= 0) return false;
        return PosInteropNative.pos_record_card_void(paymentId, reference ?? "")
            == PosInteropNative.RcOk;
    }

    /// The batch number of the newest confirmed charge on a terminal. Empty when
    /// none is recorded.
    public string NewestCardBatch(string terminalId)
    {
        if (!_nativeAvailable) return "";
        // The batch number comes back in a 32-character buffer and is trimmed of padding.
        var buf = new System.Text.StringBuilder(32);
        if (PosInteropNative.pos_get_newest_card_batch(terminalId ?? "", buf, buf.Capacity)
            != PosInteropNative.RcOk) return "";
        return buf.ToString().Trim();
    }

    /// What has already been refunded against each ticket, keyed by ticket.
    public Dictionary<int, (double Amount, double Tips)> GetTicketRefunds(
        int dateFrom, int dateTo)
    {
        var map = new Dictionary<int, (double, double)>();
        // A zero date or a reversed range returns an empty map without calling the engine.
        if (!_nativeAvailable || dateFrom <= 0 || dateTo < dateFrom) return map;
        // The three arrays are parallel, with entry i of each describing one ticket. Refunds for
        // at most 5000 tickets in the range are read.
        var ids = new int[5000];
        var amounts = new double[5000];
        var tips = new double[5000];
        int count;
        if (PosInteropNative.pos_get_ticket_refunds(
            dateFrom, dateTo, ids, amounts, tips, ids.Length, out count)
            != PosInteropNative.RcOk) return map;
        for (var i = 0; i < count; i++)
            map[ids[i]] = (amounts[i], tips[i]);
        return map;
    }

    /// The payment a particular card charge was taken on (its terminal, batch and
    /// transaction number together), so a card refund can be traced to the sale it
    /// returns. Null when it cannot be found.
    public (int TicketId, int PaymentId)? FindCardPayment(string terminalId,
        string batchNo, string transNo)
    {
        if (!_nativeAvailable) return null;
        if (PosInteropNative.pos_find_card_payment(terminalId ?? "", batchNo ?? "",
            transNo ?? "", out var ticketId, out var paymentId) != PosInteropNative.RcOk
            || ticketId <= 0) return null;
        return (ticketId, paymentId);
    }

    /// A refund taken back through an attached card terminal, as its own row.
    /// A sale left as it only ever was would still read as paid once the money
    /// has gone back out.
    public bool RecordCardRefund(int ticketId, int paymentId, double amount,
        CardChargeResult card)
    {
        // A zero or negative amount or ticket is refused here. The engine only ever sees positive
        // refunds from this path.
        if (!_nativeAvailable || ticketId <= 0 || amount <= 0) return false;
        return PosInteropNative.pos_record_card_refund(
            ticketId, paymentId, amount, card.Processor, card.CardBrand,
            card.CardType, card.LastFour, card.EntryMode,
            card.AuthCode, card.Reference, card.TerminalId, card.BatchNo,
            card.TransNo) == PosInteropNative.RcOk;
    }

    /// Refunds against the payment made in cash (a card refund goes through
    /// the terminal instead).
    public InteropPaymentInfo? RefundPayment(int ticketId, int paymentId, double amount,
        string reason, int employeeId)
    {
        // Same guards as RecordCardRefund: positive ticket id and amount only.
        if (!_nativeAvailable || ticketId <= 0 || amount <= 0) return null;
        var rc = PosInteropNative.pos_refund_payment(ticketId, paymentId, amount,
            reason ?? "", employeeId, out var p);
        return rc == PosInteropNative.RcOk ? p : null;
    }

    public bool RemovePayment(int paymentId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_remove_payment(paymentId) == PosInteropNative.RcOk;
    }

    // ---- Configuration ---------------------------------------------------

    public InteropTenderPrice? PriceForTender(int ticketId, int payType)
    {
        if (!_nativeAvailable) return null;
        return PosInteropNative.pos_price_for_tender(ticketId, payType, out var p) == PosInteropNative.RcOk
            ? p : null;
    }

    public List<InteropConfigEntry> GetConfigEntries()
    {
        var list = new List<InteropConfigEntry>();
        if (!_nativeAvailable) return list;
        // At most 128 entries are read. The list is filled by hand, but the result is the same as
        // the Take pattern.
        var buf = new InteropConfigEntry[128];
        if (PosInteropNative.pos_get_config_entries(buf, buf.Length, out var count) == PosInteropNative.RcOk)
            for (int i = 0; i < count; i++) list.Add(buf[i]);
        return list;
    }

    // ---- Pay types / tenders ---------------------------------------------

    public List<InteropPayTypeInfo> GetPayTypes()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPayTypeInfo[50];
        var rc = PosInteropNative.pos_get_pay_types(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropPayCodeInfo> GetPayCodes()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPayCodeInfo[50];
        var rc = PosInteropNative.pos_get_pay_codes(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Closing ---------------------------------------------------------

    /// Drawer events for a till: its whole history when date is 0 (for the
    /// running balance), or just one business day.
    public List<InteropDrawerEventInfo> GetRegisterDrawer(int registerId, int date = 0)
    {
        if (!_nativeAvailable) return new();
        // Whole-history reads (date 0) are capped at 200 events like a single day, so a
        // long-running till sees at most 200.
        var buf = new InteropDrawerEventInfo[200];
        var rc = PosInteropNative.pos_get_register_drawer(registerId, date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- EOD (Validate / Close the Day / History) ------------------------

    /// Running banked total; deposits do not count toward any day's sales.
    public InteropCashDepositInfo? AddCashDeposit(double amount, string reference)
    {
        // Only positive deposits are sent to the engine.
        if (!_nativeAvailable || amount <= 0) return null;
        var rc = PosInteropNative.pos_add_cash_deposit(
            amount, reference ?? "", 0, out var d);
        return rc == PosInteropNative.RcOk ? d : null;
    }

    public List<InteropCashDepositInfo> GetCashDeposits(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropCashDepositInfo[200];
        var rc = PosInteropNative.pos_get_cash_deposits(
            date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool VoidCashDeposit(int date, int detailNo) => _nativeAvailable &&
        PosInteropNative.pos_void_cash_deposit(date, detailNo, 0)
        == PosInteropNative.RcOk;

    /// Cashin/cashout is real money moving in or out of the drawer — counted
    /// against what is actually there at end of day, not against today's sales.
    public bool AddPaidInOut(int cashLine, double amount, string note) =>
        _nativeAvailable && amount > 0
        && PosInteropNative.pos_add_paid_in_out(cashLine, amount, note ?? "", 0)
        == PosInteropNative.RcOk;

    /// The float recorded when a till's drawer was first opened that day.
    public double GetOpeningFloat(int date, int registerId)
    {
        if (!_nativeAvailable) return 0;
        var rc = PosInteropNative.pos_get_opening_float(date, registerId, out var f);
        // 0 both without an engine and on failure, so a missing float reads as a zero float.
        return rc == PosInteropNative.RcOk ? f : 0;
    }

    public InteropDrawerExpected? GetDrawerExpected(int date, int registerId = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_drawer_expected(date, registerId, out var d);
        return rc == PosInteropNative.RcOk ? d : null;
    }

    /// Saves (or updates) a till's count of the float it holds for a new day.
    public bool SaveDrawerCount(int date, double counted, double changeFund) =>
        _nativeAvailable && PosInteropNative.pos_save_drawer_count(date, counted, changeFund, 0)
        == PosInteropNative.RcOk;

    public bool AddRegisterDrawerEvent(int registerId, int action, double amount, int employeeId = 1)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_register_drawer_event(registerId, action, amount, employeeId)
            == PosInteropNative.RcOk;
    }

    // ---- Ticket items (POS cart) -----------------------------------------

    public List<InteropCommentInfo> GetTicketComments(int ticketId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropCommentInfo[200];
        var rc = PosInteropNative.pos_get_ticket_comments(ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool AddComment(int ticketId, int itemId, string text)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_comment(ticketId, itemId, text) == PosInteropNative.RcOk;
    }

    public bool VoidItem(int ticketId, int itemSequence)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_void_item(ticketId, itemSequence) == PosInteropNative.RcOk;
    }

    public bool UpdateItem(int ticketId, int itemSequence, double quantity,
        int modifier = -1, int seatNumber = 1, int payer = 1)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_update_item(ticketId, itemSequence, quantity, modifier, seatNumber, payer)
            == PosInteropNative.RcOk;
    }

    public InteropItemInfo? AddSubItem(int ticketId, int parentItemId, int itemNumber, double quantity = 1.0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_sub_item(ticketId, parentItemId, itemNumber, quantity, out var i);
        return rc == PosInteropNative.RcOk ? i : null;
    }

    public bool CombineTickets(int sourceTicketId, int destTicketId) =>
        _nativeAvailable && PosInteropNative.pos_combine_tickets(sourceTicketId, destTicketId) == PosInteropNative.RcOk;

    /// Re-assign a (non-voided, unpaid) line to another paying part — "give the
    /// Diet Coke to the other person" at the partition screen. 1.0.9.
    public bool SplitItemToPayer(int ticketId, int itemSequence, int newPayer) =>
        _nativeAvailable && PosInteropNative.pos_split_item_to_payer(ticketId, itemSequence, newPayer) == PosInteropNative.RcOk;

    /// Auto-split an unpaid ticket into one payer per seat (1.0.9 "Split by Seat").
    public bool SplitBySeat(int ticketId) =>
        _nativeAvailable && PosInteropNative.pos_split_by_seat(ticketId) == PosInteropNative.RcOk;

    public (double Gross, double Tax, double Amount)? GetPayerTotal(int ticketId, int payer)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_payer_total(ticketId, payer, out var g, out var t, out var a);
        return rc == PosInteropNative.RcOk ? (g, t, a) : null;
    }

    // ---- Menu -------------------------------------------------------------

    public InteropMenuInfo? GetRootMenu()
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_root_menu(out var m);
        return rc == PosInteropNative.RcOk ? m : null;
    }

    public List<InteropMenuInfo> GetParentMenus()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropMenuInfo[100];
        var rc = PosInteropNative.pos_get_parent_menus(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// The installation's identity (tenant, store, register).
    public InteropPosIdentity? GetIdentity()
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_identity(out var id);
        return rc == PosInteropNative.RcOk ? id : null;
    }

    /// Record this install's identity.
    public bool SetIdentity(int tenantId, string? tenantName, int storeId, string? storeNumber) =>
        _nativeAvailable && PosInteropNative.pos_set_identity(
            tenantId, tenantName ?? "", storeId, storeNumber ?? "") == PosInteropNative.RcOk;

    public InteropMenuHeader? GetMenuHeader(int menuNo)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_menu_header(menuNo, out var h);
        // This engine call reports "found" as 1, not as RcOk, so it is compared with 1 here.
        return rc == 1 ? h : null;   // 1 = found, 0 = none
    }

    public List<InteropMenuInfo> GetMenuButtons(int menuNo)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropMenuInfo[500];
        var rc = PosInteropNative.pos_get_menu_buttons(menuNo, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public InteropMenuItemInfo? GetMenuItem(int itemNo)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_menu_item(itemNo, out var m);
        return rc == PosInteropNative.RcOk ? m : null;
    }

    /// Adds an item with a MODIFIER FACTOR and a PARENT ITEM (1.0.3): the factor
    /// multiplies the menu price, and parentItemId > 0 keeps the item on its
    /// parent's bill.
    public InteropItemInfo? AddItemModified(int ticketId, int itemNo, double quantity, int modifier, int parentItemId = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_item_modified(ticketId, itemNo, quantity, modifier, parentItemId, out var it);
        return rc == PosInteropNative.RcOk ? it : null;
    }

    /// Map a pizza (classno, base, size) to the flat BASE menu item — see
    /// pos_resolve_pizza_base. Null when the engine call fails.
    public int? ResolvePizzaBase(int classNo, int baseNo, int sizeNo, out int matchCount)
    {
        // The out value is set before any early return, as C# requires, so it is 0 whenever null
        // comes back.
        matchCount = 0;
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_resolve_pizza_base(classNo, baseNo, sizeNo, out var itemNo, out matchCount);
        return rc == PosInteropNative.RcOk ? itemNo : null;
    }

    /// pos_get_modifier's values: the factor the engine applies to an item's
    /// price and the side code.
    public bool GetModifier(int modifier, out double factor, out int sideCode)
    {
        // Defaults to a factor of 1 and side code 0 when the engine is not open, so a price
        // multiplied by the factor is unchanged.
        factor = 1;
        sideCode = 0;
        if (!_nativeAvailable) return false;
        // The engine requires a description buffer. It is sized to the 32 passed alongside it.
        var desc = new System.Text.StringBuilder(32);   // the description is never read
        return PosInteropNative.pos_get_modifier(modifier, out factor, out sideCode, desc, 32)
            == PosInteropNative.RcOk;
    }

    public int? ResolveItem(int classNo, int baseNo, int sizeNo, int prodNo, out int matchCount)
    {
        matchCount = 0;
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_resolve_item(classNo, baseNo, sizeNo, prodNo, out var itemNo, out matchCount);
        return rc == PosInteropNative.RcOk ? itemNo : null;
    }

    public List<InteropOccasionInfo> GetOccasions()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropOccasionInfo[50];
        var rc = PosInteropNative.pos_get_occasions(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Deductions (coupons / discounts) --------------------------------

    public List<InteropDeductionInfo> GetDeductions()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropDeductionInfo[500];
        var rc = PosInteropNative.pos_get_deductions(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropAppliedDiscountInfo> GetAppliedDiscounts(int ticketId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropAppliedDiscountInfo[100];
        var rc = PosInteropNative.pos_get_applied_discounts(ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public InteropAppliedDiscountInfo? AddDiscount(int ticketId, int deductionId, double amount, int payer = 1)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_discount(ticketId, deductionId, amount, payer, out var d);
        return rc == PosInteropNative.RcOk ? d : null;
    }

    public bool RemoveDiscount(int ticketId, int sequence)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_remove_discount(ticketId, sequence) == PosInteropNative.RcOk;
    }

    /// Discount ids linked to a coupon code (empty if none).
    public List<int> GetCouponDiscounts(int couponCode)
    {
        if (!_nativeAvailable) return new();
        var buf = new int[20];
        var rc = PosInteropNative.pos_get_coupon_discounts(couponCode, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropItemDeductionInfo> GetItemDeductions(int ticketId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropItemDeductionInfo[500];
        var rc = PosInteropNative.pos_get_item_deductions(ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Future orders ---------------------------------------------------

    public InteropTicketInfo? CreateFutureOrder(int occasion, int futureDate, int futureTime, int extraTime = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_create_future_order(occasion, futureDate, futureTime, extraTime, out var t);
        return rc == PosInteropNative.RcOk ? t : null;
    }

    public bool MakeFutureOrder(int ticketId, int futureDate, int futureTime, int extraTime = 0)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_make_future_order(ticketId, futureDate, futureTime, extraTime)
            == PosInteropNative.RcOk;
    }

    public bool RescheduleFutureOrder(int ticketId, int futureDate, int futureTime, int extraTime, string note)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_reschedule_future_order(ticketId, futureDate, futureTime, extraTime, note ?? "")
            == PosInteropNative.RcOk;
    }

    public bool CancelFutureOrder(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_cancel_future_order(ticketId) == PosInteropNative.RcOk;
    }

    /// On success sets released = true if the order's time was up and it is now
    /// an active ticket waiting to be taken; false for a future order not yet due.
    public bool ReleaseFutureOrder(int ticketId, out bool released)
    {
        released = false;
        if (!_nativeAvailable) return false;
        var rc = PosInteropNative.pos_release_future_order(ticketId, out var r);
        if (rc != PosInteropNative.RcOk) return false;
        released = r != 0;
        return true;
    }

    /// Whether the ticket is a not-yet-released future order.
    public bool IsFutureOrder(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_is_future_order(ticketId, out var r) == PosInteropNative.RcOk && r != 0;
    }

    public List<InteropFutureOrderInfo> GetFutureOrders()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropFutureOrderInfo[500];
        var rc = PosInteropNative.pos_get_future_orders(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Back-Office read surface (Dashboard / Reports) ------------------

    public InteropDashboardSummary? GetDashboardSummary(int date = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_dashboard_summary(date, out var s);
        return rc == PosInteropNative.RcOk ? s : null;
    }

    public List<InteropPaymentBreakdownInfo> GetPaymentBreakdown(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPaymentBreakdownInfo[50];
        var rc = PosInteropNative.pos_get_payment_breakdown(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropMenuItemInfo> GetAllMenuItems()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropMenuItemInfo[5000];
        var rc = PosInteropNative.pos_get_all_menu_items(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropPaymentInfo> GetRecentPayments(int limit = 100)
    {
        if (!_nativeAvailable) return new();
        // The buffer size is the limit itself, so the engine returns at most limit payments. A
        // negative limit throws when the array is created.
        var buf = new InteropPaymentInfo[limit];
        var rc = PosInteropNative.pos_get_recent_payments(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropCashFormulaInfo> GetCashFormulas()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropCashFormulaInfo[100];
        var rc = PosInteropNative.pos_get_cash_formulas(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// (1.0.11) A day's stored garmeto entries. cashDate is the Delphi day
    /// double.
    public List<InteropGarmeToEntryInfo> GetGarmeToEntries(double cashDate)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropGarmeToEntryInfo[500];
        var rc = PosInteropNative.pos_get_garmeto_entries(cashDate, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// The ENGINE-computed garmeto rows, so a print renders from here instead
    /// of the raw stored snapshot.
    public List<InteropGarmeToComputedInfo> GetGarmeToComputed(double cashDate)
    {
        if (!_nativeAvailable) return new();
        // Sized larger than the stored-entry read, at 2500 rows.
        var buf = new InteropGarmeToComputedInfo[2500];
        var rc = PosInteropNative.pos_get_garmeto_computed(cashDate, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// Save a single garmeto input (1.0.11) — sequence > 0 = a deposit/expense
    /// line, 0 = the cashline row (Starting Bank, …).
    public bool SaveGarmeToEntry(double cashDate, double cashLine, string cashCode,
        double amount, double parent = 0, double sequence = 0)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_save_garmeto_entry(cashDate, cashLine, cashCode,
            amount, parent, sequence) == PosInteropNative.RcOk;
    }

    /// Re-point keyed-Sales @Sales links at a day's actual sold items and set their
    /// amounts from the real sales.
    public bool RefreshGarmeToFromSales(double cashDate)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_refresh_garmeto_from_sales(cashDate) == PosInteropNative.RcOk;
    }

    /// Populate the cash formula table from the account-mapping table (see
    /// pos_sync_cash_formula_from_slsgrp).
    public bool SyncCashFormulaFromSlsgrp()
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_sync_cash_formula_from_slsgrp() == PosInteropNative.RcOk;
    }

    /// Manager-add a cash formula line into a spare slot (1.0.1). cash_calc
    /// overrides the formula text when non-empty.
    public bool AddCashFormulaEntry(string cashCode, double cashLine, string cashName,
        string description, string cashCalc = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_cash_formula_entry(cashCode, cashLine, cashName,
            description, cashCalc) == PosInteropNative.RcOk;
    }

    public List<InteropSlsgrpInfo> GetSlsgrpLines()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropSlsgrpInfo[200];
        var rc = PosInteropNative.pos_get_slsgrp_lines(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Transaction History ---------------------------------------------

    public List<InteropTicketInfo> GetRecentTickets(int limit = 100)
    {
        if (!_nativeAvailable) return new();
        // limit is passed to the engine separately, but no more than 500 rows fit in the buffer
        // whatever limit is.
        var buf = new InteropTicketInfo[500];
        var rc = PosInteropNative.pos_get_recent_tickets(limit, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Employees / Session (auth & shifts) ------------------------------

    public InteropEmployeeInfo? EmployeeLogin(int pin)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_employee_login(pin, out var e);
        return rc == PosInteropNative.RcOk ? e : null;
    }

    public InteropEmployeeInfo? BeginSelfCheckout()
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_begin_self_checkout(out var e);
        return rc == PosInteropNative.RcOk ? e : null;
    }

    public bool EmployeeLogout()
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_employee_logout() == PosInteropNative.RcOk;
    }

    public InteropEmployeeInfo? GetCurrentEmployee()
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_current_employee(out var e);
        return rc == PosInteropNative.RcOk ? e : null;
    }

    public List<InteropEmployeeInfo> GetEmployees()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropEmployeeInfo[100];
        var rc = PosInteropNative.pos_get_employees(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropRoleInfo> GetRoles()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropRoleInfo[20];
        var rc = PosInteropNative.pos_get_roles(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool CheckPermission(string permission)
    {
        if (!_nativeAvailable) return false;
        // The permission check reports a grant as 1, not RcOk.
        return PosInteropNative.pos_check_permission(permission) == 1;
    }

    /// 1.0.63: a one-shot, PIN-verified approval for a guarded action
    /// — checks <paramref name="permission"/>, records it for the next guarded call,
    /// and returns the authorizing employee's number. 0 = no employee/permission.
    public int Authorize(string permission, int pin, string action, int ticketId = 0,
        double amount = 0)
    {
        if (!_nativeAvailable) return 0;
        var rc = PosInteropNative.pos_authorize(permission, pin, action, ticketId, amount, out var id);
        // 0 doubles as "no approval". Callers check for a non-zero employee number.
        return rc == PosInteropNative.RcOk ? id : 0;
    }

    /// The cashier's security level meets <paramref name="level"/> — 1.0.63.
    public bool HasSecurityLevel(int level) =>
        _nativeAvailable && PosInteropNative.pos_check_security_level(level) == 1;

    /// Drop the one-shot approval once the guarded call it gated has consumed it.
    public void ClearApproval()
    {
        // Safe to call without an engine, where it does nothing.
        if (_nativeAvailable) PosInteropNative.pos_approval_clear();
    }

    public bool ChangePin(int employeeId, int oldPin, int newPin)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_change_pin(employeeId, oldPin, newPin) == PosInteropNative.RcOk;
    }

    /// Manager override: set a new PIN for an employee without the current one.
    public bool ResetPin(int employeeId, int newPin)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_reset_pin(employeeId, newPin) == PosInteropNative.RcOk;
    }

    /// The printable receipt as display lines, built by the native engine from
    /// the live ticket.
    public List<string> FormatReceipt(int ticketId)
    {
        if (!_nativeAvailable) return new();
        // The engine writes lines into fixed 128-byte slots, up to 100 of them. maxLines is passed
        // as the capacity, not the byte length.
        const int maxLines = 100, lineLen = 128;
        var buf = new byte[maxLines * lineLen];
        var rc = PosInteropNative.pos_format_receipt(ticketId, buf, maxLines, out var count);
        if (rc != PosInteropNative.RcOk) return new();
        var list = new List<string>();
        for (int i = 0; i < count; i++)
        {
            int off = i * lineLen;
            // The search for a terminator starts at the slot's offset. A slot with no NUL left
            // anywhere after it is taken at the full 128 bytes. A terminator in a later slot would
            // give a length past this slot, so each slot is expected to carry its own.
            int n = Array.IndexOf(buf, (byte)0, off) - off;
            if (n < 0) n = lineLen;
            list.Add(System.Text.Encoding.ASCII.GetString(buf, off, n));
        }
        return list;
    }

    // ---- Payment terminal -------------------------------------------------

    public bool PaymentInit(string processor, string ip, int port)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_payment_init(processor, ip, port) == PosInteropNative.RcOk;
    }

    public InteropCardResult? PaymentSale(double amount, int ticketId)
    {
        if (!_nativeAvailable) return null;
        PosInteropNative.pos_payment_sale(amount, ticketId, out var r);
        return r;
    }

    public InteropCardResult? PaymentVoid(string authCode)
    {
        if (!_nativeAvailable) return null;
        PosInteropNative.pos_payment_void(authCode, out var r);
        return r;
    }

    public InteropCardResult? PaymentRefund(double amount, string authCode)
    {
        if (!_nativeAvailable) return null;
        PosInteropNative.pos_payment_refund(amount, authCode, out var r);
        return r;
    }

    public InteropCardResult? PaymentTipAdjust(string authCode, double tipAmount)
    {
        if (!_nativeAvailable) return null;
        PosInteropNative.pos_payment_tip_adjust(authCode, tipAmount, out var r);
        return r;
    }

    public InteropDeviceStatus? PaymentStatus()
    {
        if (!_nativeAvailable) return null;
        PosInteropNative.pos_payment_status(out var s);
        return s;
    }
    
    // ---- Cook / delivery time (1.0.2) -----------------------------------

    public int GetCookTime() => _nativeAvailable ? PosInteropNative.pos_get_cook_time() : 0;
    public int GetDeliveryTime() => _nativeAvailable ? PosInteropNative.pos_get_delivery_time() : 0;
    public bool SetCookTime(int minutes) =>
        _nativeAvailable && PosInteropNative.pos_set_cook_time(minutes) == PosInteropNative.RcOk;
    public bool SetDeliveryTime(int minutes) =>
        _nativeAvailable && PosInteropNative.pos_set_delivery_time(minutes) == PosInteropNative.RcOk;

    /// The displayed order time for an occasion, as the engine quotes it (1.0.140).
    public int GetQuoteTime(int occasion) =>
        _nativeAvailable ? PosInteropNative.pos_get_quote_time(occasion) : 0;

    /// The business date as yyyyMMdd (1.0.7). 0 without an engine.
    public int GetBusinessDate()
    {
        if (!_nativeAvailable) return 0;
        // The result code is not checked. The date is taken from the out value as written.
        PosInteropNative.pos_get_business_date(out var businessDate);
        return businessDate;
    }

    /// The business date as a DateTime at midnight — the app's way of treating it.
    public DateTime GetBusinessDateAsDate()
    {
        // Example: 20240315 gives year 2024, month (202403 % 100) = 3 and day 15.
        int d = GetBusinessDate();
        // 0 means no engine or no date set. Today's date is used instead.
        if (d <= 0) return DateTime.Today;
        try
        {
            // yyyyMMdd: year = d/10000, month = (d/100)%100, day = d%100.
            return new DateTime(d / 10000, (d / 100) % 100, d % 100);
        }
        catch
        {
            // A value that is not a real date, such as month 13 or day 0, also falls back to
            // today.
            return DateTime.Today;
        }
    }

    /// Switch the date the POS opens on next (1.0.3).
    /// Pass 0 to clear the override and return to today.
    public bool SetBusinessDate(int date)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_set_business_date(date) == PosInteropNative.RcOk;
    }

    /// End-of-day validation (1.0.6; date 0 = current business date). Returns null
    /// without a native engine.
    public InteropEodValidation? EodValidate(int date = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_eod_validate(date, out var v);
        return rc == PosInteropNative.RcOk ? v : null;
    }

    /// Close the day (DAYCLOSE).
    public bool EodCloseDay(int date = 0, int employeeId = 1)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_eod_close_day(date, employeeId) == PosInteropNative.RcOk;
    }

    /// The day's sales snapshot, recomputed on each call.
    public InteropDailySummary? EodGetDailySummary(int date = 0)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_eod_get_daily_summary(date, out var s);
        return rc == PosInteropNative.RcOk ? s : null;
    }

    /// True once the day has been closed.
    public bool EodIsDayClosed(int date)
    {
        if (!_nativeAvailable) return false;
        // A closed day is reported as 1.
        return PosInteropNative.pos_eod_is_day_closed(date) == 1;
    }

    /// (1.0.7) Reopen a closed day, PIN-gated, to record late sales. The caller
    /// is responsible for closing it again.
    public bool EodUnlockDay(int date, int managerPin) =>
        _nativeAvailable
        && PosInteropNative.pos_eod_unlock_day(date, managerPin) == PosInteropNative.RcOk;

    /// The days a site has closed, at most <paramref name="max"/>.
    public List<InteropClosedDayInfo> EodGetClosedDays(int max = 30)
    {
        if (!_nativeAvailable) return new List<InteropClosedDayInfo>();
        // The buffer holds max entries, so the engine returns at most max days.
        var buf = new InteropClosedDayInfo[max];
        var rc = PosInteropNative.pos_eod_get_closed_days(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new List<InteropClosedDayInfo>();
    }

    // ---- Config settings (1.0.0 generalisation) ---------------------------

    public string GetConfig(string key)
    {
        if (!_nativeAvailable) return "";
        var buf = new byte[256];
        // Values are read as ASCII, up to 256 bytes. A missing key comes back as an empty string.
        PosInteropNative.pos_get_config(key, buf, buf.Length);
        var n = Array.IndexOf(buf, (byte)0);
        return System.Text.Encoding.ASCII.GetString(buf, 0, n < 0 ? buf.Length : n);
    }

    /// <summary>
    /// An empty or non-numeric value yields the fallback, and so does an unopened engine, which
    /// reads "".
    /// </summary>
    public int GetConfigInt(string key, int fallback) =>
        int.TryParse(GetConfig(key), out var v) ? v : fallback;

    public bool SetConfig(string key, string value) =>
        _nativeAvailable && PosInteropNative.pos_set_config(key, value) == PosInteropNative.RcOk;

    // ---- Management / reporting (1.0.1) ----------------------------------

    public List<InteropSalesByGroupInfo> GetSalesByGroup(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropSalesByGroupInfo[200];
        var rc = PosInteropNative.pos_get_sales_by_group(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropSalesByHourInfo> GetSalesByHour(int date = 0)
    {
        if (!_nativeAvailable) return new();
        // One slot per hour of the day.
        var buf = new InteropSalesByHourInfo[24];
        var rc = PosInteropNative.pos_get_sales_by_hour(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Floor plan / rooms (1.0.2) --------------------------------------

    public List<InteropRoomInfo> GetRooms()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropRoomInfo[20];
        var rc = PosInteropNative.pos_get_rooms(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropTableInfo> GetRoomTables(string roomName, int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTableInfo[100];
        var rc = PosInteropNative.pos_get_room_tables(roomName, date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool AssignTable(int ticketId, string tableName)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_assign_table(ticketId, tableName) == PosInteropNative.RcOk;
    }

    /// Move a ticket to another table, across rooms; the engine enforces single
    /// occupancy. Returns the engine's result code and the table's tenant.
    public (int Rc, int Tenant) MoveTicketToTable(int ticketId, string tableName)
    {
        if (!_nativeAvailable) return (-1, 0);
        var rc = PosInteropNative.pos_move_ticket_to_table(ticketId, tableName ?? "", out var tenant);
        // The raw result code comes back rather than a bool, so callers can tell why a move was
        // refused.
        return (rc, tenant);
    }

    public bool AssignTableServer(string tableName, int employeeId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_assign_table_server(tableName ?? "", employeeId)
            == PosInteropNative.RcOk;
    }

    /// Clear every configured table's server.
    public bool ClearTableServers() =>
        _nativeAvailable && PosInteropNative.pos_clear_table_servers() == PosInteropNative.RcOk;

    /// The server covering each configured table (pos_get_table_servers).
    /// Keyed by table name; a table nobody covers has no entry.
    public Dictionary<string, InteropTableServer> GetTableServers()
    {
        // Table names are matched case-sensitively. A null name is stored under "", so two unnamed
        // tables collapse into one entry.
        var map = new Dictionary<string, InteropTableServer>(StringComparer.Ordinal);
        if (!_nativeAvailable) return map;
        var buf = new InteropTableServer[300];
        var rc = PosInteropNative.pos_get_table_servers(buf, buf.Length, out var count);
        if (rc != PosInteropNative.RcOk) return map;
        for (int i = 0; i < count; i++)
            map[buf[i].TableName ?? ""] = buf[i];
        return map;
    }

    public bool SetTicketServer(int ticketId, int employeeId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_set_ticket_server(ticketId, employeeId) == PosInteropNative.RcOk;
    }

    public bool SetItemCourse(int itemId, int course)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_set_item_course(itemId, course) == PosInteropNative.RcOk;
    }

    /// Itemno -> course for everything on a ticket.
    public Dictionary<int, int> GetTicketCourses(int ticketId)
    {
        var map = new Dictionary<int, int>();
        if (!_nativeAvailable || ticketId <= 0) return map;
        var buf = new InteropItemCourse[400];
        var rc = PosInteropNative.pos_get_ticket_courses(ticketId, buf, buf.Length, out var count);
        if (rc != PosInteropNative.RcOk) return map;
        // Keyed by the item id, so an id seen twice keeps its last course.
        for (int i = 0; i < count; i++) map[buf[i].ItemId] = buf[i].Course;
        return map;
    }

    /// What each course holds and whether it has been fired (pos_get_course_summary).
    public List<InteropCourseSummary> GetCourseSummary(int ticketId)
    {
        if (!_nativeAvailable || ticketId <= 0) return new();
        var buf = new InteropCourseSummary[16];
        var rc = PosInteropNative.pos_get_course_summary(ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// <summary>
    /// Sentinels passed as the course to mean every course, or those due, instead of a single
    /// course number.
    /// </summary>
    public const int CourseAll = -1;
    public const int CourseDue = -2;

    /// Fire one course (1.0.140). Returns what the engine reports as printed, or
    /// -1 on failure.
    public int FireCourse(int ticketId, int course)
    {
        if (!_nativeAvailable) return -1;
        var rc = PosInteropNative.pos_fire_course(ticketId, course, out var printed);
        // A result of 0 or more is the engine's printed figure, and -1 means the call failed.
        return rc == PosInteropNative.RcOk ? printed : -1;
    }

    public List<string> FormatKitchenTicketCourse(int ticketId, int course)
    {
        if (!_nativeAvailable) return new();
        const int maxLines = 100, lineLen = 128;
        var buf = new byte[maxLines * lineLen];
        var rc = PosInteropNative.pos_format_kitchen_ticket_course(ticketId, course, buf, maxLines, out var count);
        if (rc != PosInteropNative.RcOk) return new();
        var list = new List<string>();
        for (int i = 0; i < count; i++)
        {
            int off = i * lineLen;
            int n = Array.IndexOf(buf, (byte)0, off) - off;
            if (n < 0) n = lineLen;
            list.Add(System.Text.Encoding.ASCII.GetString(buf, off, n));
        }
        return list;
    }

    // ---- Bar tabs (1.0.25) ------------------------------------------------

    public int OpenTab(int ticketId, string name) =>
        _nativeAvailable ? PosInteropNative.pos_open_tab(ticketId, name ?? "", out var id) == PosInteropNative.RcOk ? id : 0 : 0;

    public bool RenameTab(int tabId, string name) =>
        _nativeAvailable && PosInteropNative.pos_tab_rename(tabId, name ?? "") == PosInteropNative.RcOk;

    /// true when the ticket can be held on the tab.
    public bool TabCanHold(int ticketId, int tabId) =>
        _nativeAvailable && PosInteropNative.pos_tab_can_hold(ticketId, tabId) == PosInteropNative.RcOk;

    /// (1.0.144) Writes the authorisation hold's own detail onto its tab row, so a hold
    /// that never settles can be found and released long after its voucher has gone.
    public bool TabSetHold(int tabId, double holdAmount, Payments.CardChargeResult card)
    {
        if (!_nativeAvailable || tabId <= 0) return false;
        return PosInteropNative.pos_tab_set_hold(tabId, holdAmount,
            card.Processor, card.CardBrand, card.CardType,
            card.LastFour, card.EntryMode, card.AuthCode,
            card.Reference, card.TerminalId, card.BatchNo, card.TransNo,
            card.Token) == PosInteropNative.RcOk;
    }

    public InteropTabInfo? GetTicketTab(int ticketId)
    {
        if (!_nativeAvailable || ticketId <= 0) return null;
        // A TabId of 0 means the ticket has no tab, which is reported the same as a failure.
        return PosInteropNative.pos_get_ticket_tab(ticketId, out var t) == PosInteropNative.RcOk && t.TabId != 0 ? t : null;
    }

    public List<InteropTabInfo> GetTabs()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTabInfo[300];
        var rc = PosInteropNative.pos_get_tabs(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// Charge cash or card against a tab — posts a real payment under the bar
    /// sale type, with the card's adjustment and details. Null on failure.
    public InteropPaymentInfo? TabCharge(int tabId, int payType, double amount, double tips,
        Payments.CardChargeResult card)
    {
        if (!_nativeAvailable || tabId <= 0) return null;
        // The surcharge adjustment and its label come from the card result. A cash charge passes
        // whatever that result holds.
        var rc = PosInteropNative.pos_tab_charge(tabId, payType, amount, tips, card.Adjustment, card.AdjustmentLabel ?? "",
            card.Processor, card.CardBrand, card.CardType, card.LastFour, card.EntryMode,
            card.AuthCode, card.Reference, card.TerminalId, card.BatchNo, card.TransNo, card.Token, out var p);
        return rc == PosInteropNative.RcOk ? p : null;
    }

    public bool TabRelease(int tabId, bool holdVoided, string? note) =>
        _nativeAvailable && PosInteropNative.pos_tab_release(tabId, holdVoided ? 1 : 0, note ?? "") == PosInteropNative.RcOk;

    /// The configured tab hold amount, rounded to cents; 50 when unset or not positive.
    public double DefaultTabHold =>
        double.TryParse(GetConfig("tab_hold_amount"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
            ? Math.Round(v, 2) : 50;

    // ---- Tables / parked tickets -----------------------------------------

    public bool ClearTable(string tableName)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_clear_table(tableName) == PosInteropNative.RcOk;
    }

    public int GetTableTicket(string tableName)
    {
        if (!_nativeAvailable) return 0;
        // A table with no ticket, or a failed call, returns whatever the engine wrote into the out
        // value.
        PosInteropNative.pos_get_table_ticket(tableName, out var ticketId);
        return ticketId;
    }

    public bool ParkTicket(int ticketId, string label = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_park_ticket(ticketId, label) == PosInteropNative.RcOk;
    }

    public bool RetrieveTicket(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_retrieve_ticket(ticketId) == PosInteropNative.RcOk;
    }

    public List<InteropParkedTicketInfo> GetParkedTickets()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropParkedTicketInfo[100];
        var rc = PosInteropNative.pos_get_parked_tickets(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Voids ------------------------------------------------------------

    public List<InteropVoidReasonInfo> GetVoidReasons()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropVoidReasonInfo[20];
        var rc = PosInteropNative.pos_get_void_reasons(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool VoidTicketWithReason(int ticketId, int reasonCode, int authorizingEmployee = 0, string comment = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_void_ticket_with_reason(ticketId, reasonCode, authorizingEmployee, comment)
            == PosInteropNative.RcOk;
    }

    public bool VoidItemWithReason(int ticketId, int itemSequence, int reasonCode, int authorizingEmployee = 0, string comment = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_void_item_with_reason(ticketId, itemSequence, reasonCode, authorizingEmployee, comment)
            == PosInteropNative.RcOk;
    }

    public InteropVoidDetailInfo? GetVoidDetail(int ticketId)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_void_detail(ticketId, out var v);
        return rc == PosInteropNative.RcOk ? v : null;
    }

    // ---- Customers --------------------------------------------------------

    public InteropCustomerInfo? GetCustomer(int customerId)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_customer(customerId, out var c);
        return rc == PosInteropNative.RcOk ? c : null;
    }

    public InteropCustomerInfo? GetCustomerByPhone(string phone)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_customer_by_phone(phone, out var c);
        return rc == PosInteropNative.RcOk ? c : null;
    }

    public List<InteropCustomerInfo> SearchCustomers(string query)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropCustomerInfo[200];
        var rc = PosInteropNative.pos_search_customers(query, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public int? AddCustomer(InteropCustomerInfo info)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_add_customer(ref info, out var id);
        return rc == PosInteropNative.RcOk ? id : null;
    }

    public bool UpdateCustomer(int customerId, InteropCustomerInfo info)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_update_customer(customerId, ref info) == PosInteropNative.RcOk;
    }

    public List<InteropCustomerOrderInfo> GetCustomerOrders(int customerId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropCustomerOrderInfo[200];
        var rc = PosInteropNative.pos_get_customer_orders(customerId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool AssignCustomerToTicket(int ticketId, int customerId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_assign_customer_to_ticket(ticketId, customerId) == PosInteropNative.RcOk;
    }

    // ---- Barcodes ---------------------------------------------------------

    /// The item a scanned barcode belongs to; null when none is found.
    public int? FindItemByBarcode(string barcode, out int matchCount)
    {
        matchCount = 0;
        // Blank input is refused before the engine call. Surrounding whitespace from the scanner
        // is trimmed off.
        if (!_nativeAvailable || string.IsNullOrWhiteSpace(barcode)) return null;
        var rc = PosInteropNative.pos_find_item_by_barcode(barcode.Trim(), out var itemNo, out matchCount);
        if (rc != PosInteropNative.RcOk) return null;
        // An item number of 0 or less counts as no match. matchCount is still whatever the engine
        // reported.
        return itemNo > 0 ? itemNo : null;
    }

    public Dictionary<int, string> GetItemBarcodes()
    {
        var map = new Dictionary<int, string>();
        if (!_nativeAvailable) return map;
        var buf = new InteropItemBarcode[5000];
        var rc = PosInteropNative.pos_get_item_barcodes(buf, buf.Length, out var count);
        if (rc != PosInteropNative.RcOk) return map;
        // A null barcode from the engine is stored as null in the map.
        for (int i = 0; i < count; i++) map[buf[i].ItemNo] = buf[i].Barcode;
        return map;
    }

    public bool IsPizzaTopping(int itemNo)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_item_is_pizza_topping(itemNo, out var r) == PosInteropNative.RcOk && r != 0;
    }

    public bool QueueItemBarcode(int itemNo, string barcode)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_queue_item_barcode(itemNo, barcode ?? "") == PosInteropNative.RcOk;
    }

    public List<InteropBarcodeOutbox> GetBarcodeOutbox()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropBarcodeOutbox[500];
        var rc = PosInteropNative.pos_get_barcode_outbox(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool ClearBarcodeOutbox(int itemNo)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_clear_barcode_outbox(itemNo) == PosInteropNative.RcOk;
    }

    public bool FailBarcodeOutbox(int itemNo, string error, bool terminal)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_fail_barcode_outbox(itemNo, error ?? "", terminal ? 1 : 0)
            == PosInteropNative.RcOk;
    }

    public bool SetItemBarcode(int itemNo, string barcode)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_set_item_barcode(itemNo, barcode ?? "") == PosInteropNative.RcOk;
    }

    public string GetItemBarcode(int itemNo)
    {
        if (!_nativeAvailable) return "";
        var buf = new byte[256];
        if (PosInteropNative.pos_get_item_barcode(itemNo, buf, buf.Length) != PosInteropNative.RcOk) return "";
        var n = Array.IndexOf(buf, (byte)0);
        // Read as UTF-8, unlike the ASCII config values, so barcodes keep non-ASCII characters.
        return System.Text.Encoding.UTF8.GetString(buf, 0, n < 0 ? buf.Length : n);
    }

    // ---- Online orders ----------------------------------------------------

    public bool SetTicketOnline(int ticketId, string source, string reference, string orderId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_set_ticket_online(ticketId, source ?? "", reference ?? "", orderId ?? "")
            == PosInteropNative.RcOk;
    }

    public (string Source, string Reference, string OrderId)? GetTicketOnline(int ticketId)
    {
        // Each field is a NUL-terminated UTF-8 string in its own 64-byte buffer.
        static string Str(byte[] b)
        {
            var n = Array.IndexOf(b, (byte)0);
            return System.Text.Encoding.UTF8.GetString(b, 0, n < 0 ? b.Length : n);
        }

        if (!_nativeAvailable) return null;
        var source = new byte[64];
        var reference = new byte[64];
        var orderId = new byte[64];
        var rc = PosInteropNative.pos_get_ticket_online(ticketId, source, source.Length,
            reference, reference.Length, orderId, orderId.Length);
        if (rc != PosInteropNative.RcOk) return null;
        return (Str(source), Str(reference), Str(orderId));
    }

    public int FindTicketByOnlineOrder(string orderId)
    {
        if (!_nativeAvailable) return 0;
        var rc = PosInteropNative.pos_find_ticket_by_online_order(orderId ?? "", out var ticketId);
        return rc == PosInteropNative.RcOk ? ticketId : 0;
    }

    public bool PriceTicket(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_price_ticket(ticketId) == PosInteropNative.RcOk;
    }

    // ---- Kitchen ------------------------------------------------------------

    public bool SendToKitchen(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_send_to_kitchen(ticketId) == PosInteropNative.RcOk;
    }

    public List<InteropKitchenOrderInfo> GetKitchenOrders()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropKitchenOrderInfo[200];
        var rc = PosInteropNative.pos_get_kitchen_orders(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropKitchenItemInfo> GetKitchenItems(int ticketId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropKitchenItemInfo[100];
        var rc = PosInteropNative.pos_get_kitchen_items(ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool BumpKitchenItem(int ticketId, int itemSequence)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_bump_kitchen_item(ticketId, itemSequence) == PosInteropNative.RcOk;
    }

    public bool BumpKitchenOrder(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_bump_kitchen_order(ticketId) == PosInteropNative.RcOk;
    }

    public bool RecallKitchenOrder(int ticketId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_recall_kitchen_order(ticketId) == PosInteropNative.RcOk;
    }

    // ---- Cashin/cashout + kitchen status board ---------------------------

    public bool AddCashLogEntry(string eventType, double amount, string description = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_cash_log_entry(eventType, amount, description)
            == PosInteropNative.RcOk;
    }

    public List<InteropCashLogEntry> GetCashLog(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropCashLogEntry[500];
        var rc = PosInteropNative.pos_get_cash_log(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropHotListItem> GetHotList(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropHotListItem[100];
        var rc = PosInteropNative.pos_get_hot_list(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropProductMixItem> GetProductMix(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropProductMixItem[100];
        var rc = PosInteropNative.pos_get_product_mix(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool AddInventoryCount(int itemNumber, double quantity, double unitCost = 0, string notes = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_inventory_count(itemNumber, quantity, unitCost, notes)
            == PosInteropNative.RcOk;
    }

    public bool AddInventoryWaste(int itemNumber, double quantity, string reason = "")
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_inventory_waste(itemNumber, quantity, reason)
            == PosInteropNative.RcOk;
    }

    // ---- Attendance (1.0.1) ----------------------------------------------

    public bool ClockIn(int employeeId, int jobCode = 0)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_clock_in(employeeId, jobCode) == PosInteropNative.RcOk;
    }

    public bool ClockOut(int employeeId, double tips = 0)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_clock_out_with_tips(employeeId, tips) == PosInteropNative.RcOk;
    }

    public bool IsClockedIn(int employeeId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_is_clocked_in(employeeId) == 1;
    }

    public InteropTimePunchInfo? GetOpenPunch(int employeeId)
    {
        if (!_nativeAvailable) return null;
        var rc = PosInteropNative.pos_get_open_punch(employeeId, out var p);
        // An open punch is reported as 1 (found), not RcOk.
        return rc == 1 ? p : null;   // 1 = found
    }

    /// Manager time edit (1.0.3): set a punch's in/out (HHmm) and tips.
    public bool EditTimePunch(int punchId, int timeIn, int timeOut, double tips) =>
        _nativeAvailable && PosInteropNative.pos_edit_time_punch(punchId, timeIn, timeOut, tips)
            == PosInteropNative.RcOk;

    /// Add a FINISHED punch (1.0.3) — a missed punch or catching up old data. date is
    /// yyyyMMdd, times HHmm. Returns the new punch id, or 0 on failure.
    public int AddTimePunch(int employeeId, int date, int timeIn, int timeOut, double tips)
    {
        if (!_nativeAvailable) return 0;
        var id = PosInteropNative.pos_add_time_punch(employeeId, date, timeIn, timeOut, tips);
        // The engine returns the new id directly. Any value of 0 or less means failure.
        return id > 0 ? id : 0;
    }

    /// Delete a punch (a mistaken / duplicate one).
    public bool DeleteTimePunch(int punchId) =>
        _nativeAvailable && PosInteropNative.pos_delete_time_punch(punchId) == PosInteropNative.RcOk;

    /// How many employees are currently clocked in.
    public int GetClockedInCount() =>
        _nativeAvailable ? Math.Max(0, PosInteropNative.pos_get_clocked_in_count()) : 0;

    /// Clock out every open punch. Returns how many, -1 if unavailable.
    public int ClockOutAll() =>
        _nativeAvailable ? PosInteropNative.pos_clock_out_all() : -1;

    /// The manager's time-edit log for a date range.
    public List<InteropTimePunchChange> GetTimePunchChanges(int fromDate, int toDate)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTimePunchChange[500];
        var rc = PosInteropNative.pos_get_time_punch_changes(fromDate, toDate, buf, buf.Length, out var n);
        return rc == PosInteropNative.RcOk ? buf.Take(n).ToList() : new();
    }

    /// PIN changes since a timestamp, so a till can pull them down.
    public List<InteropPinChange> GetPinChanges(int since)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPinChange[200];
        var rc = PosInteropNative.pos_get_pin_changes(since, buf, buf.Length, out var n);
        return rc == PosInteropNative.RcOk ? buf.Take(n).ToList() : new();
    }

    /// The back office's id for a till employee. 0 without an engine.
    public int GetEmployeeBackofficeId(int employeeId) =>
        _nativeAvailable ? PosInteropNative.pos_get_employee_backoffice_id(employeeId) : 0;

    public List<InteropTimePunchInfo> GetTimePunches(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTimePunchInfo[200];
        var rc = PosInteropNative.pos_get_time_punches(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropLaborSummary> GetLaborSummary(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropLaborSummary[100];
        var rc = PosInteropNative.pos_get_labor_summary(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool AddScheduledShift(int employeeId, int jobCode, int shiftDate, int startTime, int endTime)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_add_scheduled_shift(employeeId, jobCode, shiftDate, startTime, endTime)
            == PosInteropNative.RcOk;
    }

    public List<InteropScheduledShift> GetScheduledShifts(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropScheduledShift[100];
        var rc = PosInteropNative.pos_get_scheduled_shifts(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public bool DeleteScheduledShift(int shiftId)
    {
        if (!_nativeAvailable) return false;
        return PosInteropNative.pos_delete_scheduled_shift(shiftId) == PosInteropNative.RcOk;
    }

    // ---- Staff tip declare (1.0.9) ----------------------------------------

    /// Set the tip on a payment once it is known.
    public bool AdjustTip(int paymentId, double tipAmount) =>
        _nativeAvailable && PosInteropNative.pos_adjust_tip(paymentId, tipAmount) == PosInteropNative.RcOk;

    /// Employee acknowledges the amount.
    public bool ConfirmTip(int paymentId) =>
        _nativeAvailable && PosInteropNative.pos_confirm_tip(paymentId) == PosInteropNative.RcOk;

    /// Tip slips for a day, optionally one employee's or only those pending.
    public List<InteropTipSlip> GetTipSlips(int date = 0, int employeeId = 0, bool pendingOnly = false)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTipSlip[500];
        var rc = PosInteropNative.pos_get_tip_slips(date, employeeId, pendingOnly ? 1 : 0,
            buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public int CountPendingTipSlips(int date = 0)
    {
        if (!_nativeAvailable) return 0;
        var rc = PosInteropNative.pos_count_pending_tip_slips(date, out var n);
        return rc == PosInteropNative.RcOk ? n : 0;
    }

    /// Day-tips summary: who earned declared and card tips.
    public List<InteropTipsByEmployee> GetTipsByEmployee(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTipsByEmployee[200];
        var rc = PosInteropNative.pos_get_tips_by_employee(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// Cash vs card for the day.
    public List<InteropTipsByTender> GetTipsByTender(int date = 0)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropTipsByTender[50];
        var rc = PosInteropNative.pos_get_tips_by_tender(date, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// The tip slip as lines. paymentId 0 = the ticket's card payment.
    public List<string> FormatTipSlip(int ticketId, int paymentId = 0)
    {
        if (!_nativeAvailable) return new();
        // Fewer slots than the receipt (60), with the same 128-byte line layout.
        const int maxLines = 60, lineLen = 128;
        var buf = new byte[maxLines * lineLen];
        var rc = PosInteropNative.pos_format_tip_slip(ticketId, paymentId, buf, maxLines, out var count);
        if (rc != PosInteropNative.RcOk) return new();
        var list = new List<string>();
        for (int i = 0; i < count; i++)
        {
            int off = i * lineLen, n = Array.IndexOf(buf, (byte)0, off) - off;
            if (n < 0) n = lineLen;
            list.Add(System.Text.Encoding.ASCII.GetString(buf, off, n));
        }
        return list;
    }

    /// Print a ticket's tip slip: merchant copy first when one is assigned, else
    /// the customer receipt printer. Returns which printer received it + the
    /// lines, or an error.
    public (string? Printed, List<string> Lines, string? Error) PrintTipSlip(int ticketId, int paymentId = 0)
    {
        var lines = FormatTipSlip(ticketId, paymentId);
        // No lines means the format failed. The engine's error is returned and nothing is printed.
        if (lines.Count == 0) return (null, lines, GetLastError());
        string? error = null;
        // The merchant copy printer is tried before the receipt printer. A purpose with no printer
        // assigned is skipped without recording an error.
        foreach (var purpose in new[] { "merchant_copy", "receipt" })
        {
            var p = GetPrinterForPurpose(purpose);
            if (p is null) continue;                 // nothing assigned for this purpose
            // PrintLines routes by purpose itself, so the printer looked up above is used for its
            // name in the result.
            if (PrintLines(purpose, lines, null))
                return (p.Value.Name, lines, null);
            // Only the last failing printer's error is kept. When both fail, the receipt printer's
            // message is reported.
            error = p.Value.Name + ": " + GetLastError();   // assigned but unreachable — try next
        }
        return (null, lines, error);
    }

    /// "off" / "till" / "terminal" / "receipt".
    public string TipMode
    {
        get
        {
            var m = (GetConfig("tip_prompt") ?? "").Trim().ToLowerInvariant();
            // Anything else, including an unset value, is read as "terminal".
            return m is "off" or "till" or "terminal" or "receipt" ? m : "terminal";
        }
    }

    // ---- Modifiers (1.0.0 — for the menu modifier editor) ---------------

    /// Modifier child menus for a base item.
    public List<InteropMenuInfo> GetItemModifiers(int itemNumber)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropMenuInfo[100];
        var rc = PosInteropNative.pos_get_item_modifiers(itemNumber, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- KMS (Kitchen Monitor System — stations) --------------------------

    public List<InteropKmsStation> GetKmsStations()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropKmsStation[64];
        var rc = PosInteropNative.pos_kms_list_stations(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public int AddKmsStation(string name)
    {
        if (!_nativeAvailable) return 0;
        var rc = PosInteropNative.pos_kms_add_station(name, out var id);
        return rc == PosInteropNative.RcOk ? id : 0;
    }

    public bool SetKmsStationActive(int stationId, bool active) =>
        _nativeAvailable && PosInteropNative.pos_kms_set_station_active(stationId, active ? 1 : 0) == PosInteropNative.RcOk;

    public bool AssignKmsClass(int stationId, int classNo, bool on) =>
        _nativeAvailable && PosInteropNative.pos_kms_assign_class(stationId, classNo, on ? 1 : 0) == PosInteropNative.RcOk;

    public List<int> GetKmsStationClasses(int stationId)
    {
        if (!_nativeAvailable) return new();
        var buf = new int[128];
        var rc = PosInteropNative.pos_kms_get_station_classes(stationId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropKmsClass> GetKmsMenuClasses()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropKmsClass[256];
        var rc = PosInteropNative.pos_kms_list_menu_classes(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropKitchenOrderInfo> GetKmsOrders(int stationId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropKitchenOrderInfo[200];
        var rc = PosInteropNative.pos_kms_get_orders(stationId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    public List<InteropKitchenItemInfo> GetKmsItems(int stationId, int ticketId)
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropKitchenItemInfo[100];
        var rc = PosInteropNative.pos_kms_get_items(stationId, ticketId, buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    // ---- Printers (1.0.1) ---------------------------------------------------

    /// Who should receive a given print purpose on this till. Null when nothing
    /// is assigned.
    public InteropPrinterInfo? GetPrinterForPurpose(string purposeCode)
    {
        if (!_nativeAvailable) return null;
        // Routing is per register, so the same purpose can go to a different printer on each till.
        var rc = PosInteropNative.pos_get_printer_for_purpose(RegisterNumber, purposeCode, out var p);
        return rc == PosInteropNative.RcOk ? p : null;
    }

    /// The printer registry, for the Printers screen.
    public List<InteropPrinterInfo> GetPrinters()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPrinterInfo[64];
        var rc = PosInteropNative.pos_list_printers(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// The purpose catalogue (receipt, kitchen_open, …).
    public List<InteropPrinterPurpose> GetPrinterPurposes()
    {
        if (!_nativeAvailable) return new();
        var buf = new InteropPrinterPurpose[32];
        var rc = PosInteropNative.pos_list_printer_purposes(buf, buf.Length, out var count);
        return rc == PosInteropNative.RcOk ? buf.Take(count).ToList() : new();
    }

    /// (assignedToRegister, overridePrinterId) for one cell — 0 means unset.
    public (int Assigned, int Override) GetPrinterAssignment(int registerNumber, string purposeCode)
    {
        if (!_nativeAvailable) return (0, 0);
        var rc = PosInteropNative.pos_get_printer_assignment(registerNumber, purposeCode, out var a, out var o);
        return rc == PosInteropNative.RcOk ? (a, o) : (0, 0);
    }

    /// Register a printer from its structured fields (transport: system |
    /// tcp_raw | text | screen). Returns the new id, or 0 on failure.
    public int AddPrinter(string name, string transport, string connection, int ownerRegister = 0)
    {
        if (!_nativeAvailable) return 0;
        var rc = PosInteropNative.pos_add_printer(name, transport, connection, ownerRegister, out var id);
        return rc == PosInteropNative.RcOk ? id : 0;
    }

    /// Make a printer this register's primary for a purpose.
    public bool AssignPrinter(int registerNumber, string purposeCode, int printerId) =>
        _nativeAvailable && PosInteropNative.pos_assign_printer(registerNumber, purposeCode, printerId)
            == PosInteropNative.RcOk;

    /// Override a purpose on THIS station only, leaving the primary intact.
    public bool OverridePrinter(int registerNumber, string purposeCode, int printerId) =>
        _nativeAvailable && PosInteropNative.pos_override_printer(registerNumber, purposeCode, printerId)
            == PosInteropNative.RcOk;

    /// Edit a registered printer's transport + connection (rename / repoint).
    public bool UpdatePrinter(int printerId, string name, string transport, string connection, int ownerRegister = 0) =>
        _nativeAvailable && PosInteropNative.pos_update_printer(printerId, name, transport, connection, ownerRegister)
            == PosInteropNative.RcOk;

    /// Remove a registered printer.
    public bool DeletePrinter(int printerId) =>
        _nativeAvailable && PosInteropNative.pos_delete_printer(printerId) == PosInteropNative.RcOk;

    /// Dim / restore a printer without removing it.
    public bool SetPrinterActive(int printerId, bool active) =>
        _nativeAvailable && PosInteropNative.pos_set_printer_active(printerId, active ? 1 : 0)
            == PosInteropNative.RcOk;

    /// Push a self-test to one printer regardless of assignment ("Print to this
    /// printer").
    public bool TestPrinter(int printerId) =>
        _nativeAvailable && PosInteropNative.pos_test_printer(printerId) == PosInteropNative.RcOk;

    /// Prints lines as an ESC/POS receipt on the printer routed for a purpose.
    public bool PrintLines(string purposeCode, IEnumerable<string> lines, string? header = null)
    {
        if (!_nativeAvailable)
            return false;
        try
        {
            // Lines are wrapped in ESC/POS framing here in managed code, and the engine only
            // transports the bytes.
            var bytes = EscPos.Receipt(lines, header);
            var rc = PosInteropNative.pos_print_for_purpose(RegisterNumber, purposeCode, bytes, bytes.Length);
            return rc == PosInteropNative.RcOk;
        }
        catch (System.Exception)
        {
            // Any exception from building or sending counts as "not printed", so a printing fault
            // never reaches the caller.
            return false;
        }
    }
    
    /// The engine-rendered kitchen ticket for a ticket, as lines. unsentOnly:
    /// only not-yet-sent lines (the "new stuff" slip).
    public List<string> FormatKitchenTicket(int ticketId, bool unsentOnly = true)
    {
        if (!_nativeAvailable) return new();
        const int maxLines = 100, lineLen = 128;
        var buf = new byte[maxLines * lineLen];
        // unsentOnly is passed to the engine as 1 or 0.
        var rc = PosInteropNative.pos_format_kitchen_ticket(ticketId, unsentOnly ? 1 : 0,
            buf, maxLines, out var count);
        if (rc != PosInteropNative.RcOk) return new();
        var list = new List<string>();
        for (int i = 0; i < count; i++)
        {
            int off = i * lineLen;
            int n = Array.IndexOf(buf, (byte)0, off) - off;
            if (n < 0) n = lineLen;
            list.Add(System.Text.Encoding.ASCII.GetString(buf, off, n));
        }
        return list;
    }

    /// Fire the till drawer via the receipt printer's DK port (ESC p). Returns
    /// false when no printer is configured for this till or it can't be reached.
    public bool OpenCashDrawer()
    {
        if (!_nativeAvailable)
            return false;
        try
        {
            var bytes = EscPos.OpenDrawer();
            // The drawer pulse is sent to whatever printer this register routes "receipt" to,
            // since the drawer hangs off that printer.
            var rc = PosInteropNative.pos_print_for_purpose(RegisterNumber, "receipt", bytes, bytes.Length);
            return rc == PosInteropNative.RcOk;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
    
    /// Print a ticket's receipt via the configured ESC/POS printer, rendered by
    /// the engine via pos_format_receipt. Returns false when nothing is
    /// configured for this till or printing fails.
    public bool PrintReceipt(int ticketId, string? header = null)
    {
        var lines = FormatReceipt(ticketId);
        // A ticket that will not format prints nothing and returns false, without trying the
        // printer.
        return lines.Count > 0 && PrintLines("receipt", lines, header);
    }
}
