/*
 * Declares the managed entry points into the native PosInterop library as Cdecl extern imports
 * plus a few status constants, so no managed logic runs here and callers elsewhere invoke these
 * methods directly. Data crosses in a few fixed shapes: scalars by value; strings as
 * NUL-terminated ANSI or UTF-8, depending on each parameter's MarshalAs or the import's CharSet;
 * structs by address through out or ref; and caller-allocated arrays or byte buffers passed with
 * their capacity so the native side knows where to stop. Each call answers with an int status, and
 * some calls use that int as a size, count, id or flag instead. Several calls read state the
 * native library keeps between calls, such as the logged-in employee, the open database and the
 * buffered catalog batch that pos_catalog_begin opens and commit or abort closes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GarmeTo.POS.Services.Interop;

/// <summary>
/// Raw P/Invoke surface for the PosInterop shim (PosInterop.dll /
/// libPosInterop.dylib). Every function returns POS_OK (0) / POS_NOT_FOUND (1)
/// / POS_ERROR (negative) unless noted otherwise. Keep in lockstep with
/// cpp/PosInterop/pos_interop.h.
/// </summary>
internal static class PosInteropNative
{
    /// <summary>
    /// The name has no prefix or extension, so .NET's library probing adds the platform's own and
    /// this one constant serves every import on each OS. The library loads at the first call to any
    /// import, so a missing binary shows up then as DllNotFoundException, and a missing export as
    /// EntryPointNotFoundException, not at startup.
    /// </summary>
    internal const string DllName = "PosInterop";

    /// <summary>POS_OK: the call succeeded.</summary>
    internal const int RcOk = 0;

    /// <summary>pos_initialize result: another register holds SQLite's write lock — back off.</summary>
    public const int POS_INIT_DB_LOCKED = -3;

    /// <summary>pos_import_database — no terminal's key fits the file (wrong machine / garbage).</summary>
    public const int POS_IMPORT_UNREADABLE = -2;

    /// <summary>
    /// pos_import_database — the file is readable but its schema is newer than this
    /// build: a back-office client that was migrated before the front end updated.
    /// Recognise / identify the file and refuse to swap it in — adopting it would
    /// run the host against tables it doesn't know; the remedy is updating the build.
    /// </summary>
    public const int POS_IMPORT_TOO_NEW = -3;

    // ------------------------------------------------------------------
    // Machine config — replaces the old Legacy/PosConfig/config.h compile-time flag.
    //
    // Keys: "POS_TYPE" ('F' front-end / 'B' back-office), "legacy_db_host",
    // "legacy_db_user", "legacy_db_name", "legacy_db_port".
    // Get buffers are CALLER-SIZED: outBuf must be at least outSize bytes; if
    // outSize is 0 the call returns the required size (not counting the NUL).
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_config_path([MarshalAs(UnmanagedType.LPStr)] string path);

    /// <summary>
    /// Read a value in two steps under the caller-sized protocol: call with outSize 0 to learn the
    /// length, then allocate length + 1 bytes for the NUL and call again. For example, POS_TYPE
    /// holding "B" returns 1 on the first call, so the second call needs a 2-byte buffer. A byte
    /// array is blittable, so the native side writes straight into the pinned managed array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_machine_get([MarshalAs(UnmanagedType.LPStr)] string name,
                                             [Out] byte[] outBuf, int outSize);

    /// <summary>
    /// Key and value both go out as NUL-terminated ANSI strings. On Windows, characters outside the
    /// active code page may not survive marshalling, so plain ASCII keys and values round-trip most
    /// reliably.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_machine_set([MarshalAs(UnmanagedType.LPStr)] string name,
                                             [MarshalAs(UnmanagedType.LPStr)] string value);

    // Secret-valued machine config entries (legacy_db_pass) — same shape as the
    // config accessors; the DLL stores and returns them plaintext, transformed by
    // the protector registered below (none registered -> stored as-is).
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_machine_get_secret([MarshalAs(UnmanagedType.LPStr)] string name,
                                                    [Out] byte[] outBuf, int outSize);

    /// <summary>
    /// Anything secret should be written here and not through pos_machine_set, because this path
    /// sends the value through the registered protector. A secret written before
    /// pos_set_secret_protector has been called is stored unchanged, so the protector needs to be
    /// registered first.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_machine_set_secret([MarshalAs(UnmanagedType.LPStr)] string name,
                                                    [MarshalAs(UnmanagedType.LPStr)] string secret);

    /// <summary>
    /// Takes only the key. Its status follows the class-wide convention of POS_OK, POS_NOT_FOUND or
    /// a negative error.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_machine_delete([MarshalAs(UnmanagedType.LPStr)] string name);

    /// <summary>
    /// This is the callback shape the native side invokes. input points to inLen bytes that native
    /// code owns, and output points to outSize bytes the managed side may fill. An implementation
    /// copies through those raw pointers, for example with Marshal.Copy, and must never write more
    /// than outSize bytes, because the native buffer has no other bound. Cdecl matches the
    /// convention of every import in this class.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SecretTransform(nint input, int inLen, nint output, int outSize);

    /// <summary>
    /// The marshaller turns each delegate into a native function pointer but does not keep the
    /// delegate alive. The caller must hold both instances, for example in static fields, for as
    /// long as the native side may call them; otherwise the garbage collector can reclaim them and
    /// later callbacks fail unpredictably. Passing null for either delegate sends a NULL pointer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_secret_protector(SecretTransform? protect,
                                                      SecretTransform? unprotect);

    // ------------------------------------------------------------------
    // Local database encryption (per-device key in the OS secret store).
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_db_key(byte[] key, int len);

    /// <summary>1 = encrypted, 0 = plaintext, POS_NOT_FOUND = no local db.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_db_is_encrypted();

    /// <summary>In-place plaintext -> encrypted migration of the local file (backs up first).</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_encrypt_database(
        [MarshalAs(UnmanagedType.LPStr)] string dbPath);

    /// <summary>
    /// Export the current local database as an encrypted, self-describing
    /// snapshot: a real file JaldeRel legacy mode (or any SQLite cipher_compatibility=4
    /// tool) can open with the passphrase. passphraseUtf8 may be null for key
    /// hardware. Returns bytes written, POS_NOT_FOUND if no local database exists.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_export_database(
        [MarshalAs(UnmanagedType.LPStr)] string destPath, byte[]? passphraseUtf8);

    /// <summary>
    /// Validate a JaldeRel-compatible encrypted file and re-encrypt its tables into
    /// the local database ("adopt", switching to embedded mode). Sweeps the
    /// file's current columns into JaldeRel's legacy-data dumping ground, or — with
    /// stagingPath — leaves the full, type-converted set readable in the staging
    /// file and copies in only the tables this build's schema also has.
    /// Returns POS_OK, POS_NOT_FOUND (wrong passphrase/key or not a source),
    /// POS_ERROR.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_import_database(
        [MarshalAs(UnmanagedType.LPStr)] string srcPath, byte[]? passphraseUtf8,
        [MarshalAs(UnmanagedType.LPStr)] string? stagingPath);

    /// <summary>
    /// dbPath goes out as ANSI. A result of -3 from this call means POS_INIT_DB_LOCKED, while the
    /// same value from pos_import_database means POS_IMPORT_TOO_NEW, so a status can only be read
    /// against the call that produced it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_initialize(
        [MarshalAs(UnmanagedType.LPStr)] string dbPath);

    /// <summary>
    /// The array is caller-allocated: outSummaries needs at least max elements, because the native
    /// side receives only a pointer and the max count, not the array's real length. outCount tells
    /// how many leading elements were filled. Every list call below that takes an array, a max and
    /// an out count follows this same rule.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_get_register_summary(
        int date,
        [Out] InteropRegisterSummary[] outSummaries,
        int max,
        out int outCount);

    /// <summary>
    /// out passes the address of an uninitialised struct for the native side to fill. Read
    /// outConfig only after a POS_OK status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_db_config(out InteropDbConfig outConfig);

    /// <summary>
    /// ref passes the caller's struct by address, so every field must already hold the intended
    /// value. Reading the struct first with pos_get_db_config and changing only the needed fields
    /// sends the other fields back as they were read.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_db_config(ref InteropDbConfig config);

    /// <summary>
    /// The password crosses the boundary as a plain ANSI C string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_db_password(
        [MarshalAs(UnmanagedType.LPStr)] string password);

    /// <summary>
    /// Takes no arguments, so it checks whichever database the native library currently holds open.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_check_database();

    // Connected-database identity ({"flavor":"postgres","host":"...","database":"..."}),
    // for the status bar and the op log. Negative on failure; caller-sized buffer,
    // NUL-terminated within what it returns.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_describe_database([Out] byte[] outBuf, int bufSize);

    /// <summary>
    /// The version comes back as the int result itself. Compare it with
    /// pos_get_expected_schema_version: a file at 7 against an expected 8 is older than this build
    /// expects.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_schema_version();

    /// <summary>The schema version this build expects; refuse work if the file's is lower.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_expected_schema_version();

    /// <summary>
    /// The register number is the int result itself, so a negative value is an error status, not a
    /// register.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_register_number();

    /// <summary>
    /// Takes the number as a plain int and returns only a status. pos_get_register_number reads
    /// this setting back.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_register_number(int registerNumber);

    /// <summary>1 = this instance is a back-office install (no console, no ticket rules); 0 = register.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_is_back_office();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_ticket_series(int seriesBase, int block, int next);

    /// <summary>
    /// The register is returned as the int result itself, so check for negative error codes before
    /// using the value.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_register(int ticketId);

    /// <summary>
    /// occasion is the numeric occasion code, as listed by pos_get_occasions. outTicket describes
    /// the new ticket only on POS_OK; on any other status it holds whatever the native side left
    /// there.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_create_ticket(int occasion, out InteropTicketInfo outTicket);

    /// <summary>
    /// Returns POS_NOT_FOUND for an unknown id, in which case outTicket should not be read.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket(int ticketId, out InteropTicketInfo outTicket);

    /// <summary>
    /// Takes only the id, so it acts on the ticket as the native side currently holds it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_save_ticket(int ticketId);

    /// <summary>
    /// The whole struct is sent by address. Fetching it with pos_get_ticket, changing fields and
    /// passing it back sends every unchanged field as it was read.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_update_ticket(int ticketId, ref InteropTicketInfo ticketData);

    /// <summary>
    /// reason is ANSI free text and employeeId records who voided the ticket. This signature
    /// carries no numeric reason code, unlike pos_void_ticket_with_reason.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_void_ticket(
        int ticketId, int employeeId,
        [MarshalAs(UnmanagedType.LPStr)] string reason);

    /// <summary>
    /// Takes only the ticket id, with no employee or reason, unlike pos_void_ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_delete_ticket(int ticketId);

    /// <summary>
    /// quantity is a double, so a fractional amount such as 0.5 crosses unchanged. outItem holds
    /// the new line only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_item(
        int ticketId, int itemNumber, double quantity,
        out InteropItemInfo outItem);

    /// <summary>
    /// A line is addressed by its itemSequence within the ticket, not by the menu itemNumber used
    /// when adding it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_remove_item(int ticketId, int itemSequence);

    /// <summary>
    /// maxItems must not exceed outItems.Length, since only the pointer and this count cross the
    /// boundary.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_items(
        int ticketId,
        [Out] InteropItemInfo[] outItems,
        int maxItems,
        out int outCount);

    /// <summary>
    /// Takes only the id and returns only a status, so recomputed amounts have to be read back
    /// through the ticket and item getters.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_price_ticket(int ticketId);

    /// <summary>
    /// At most maxTickets rows can be filled, so when outCount equals maxTickets more open tickets
    /// may exist than the array could hold.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_open_tickets(
        [Out] InteropTicketInfo[] outTickets,
        int maxTickets,
        out int outCount);

    /// <summary>
    /// date is a plain int, like every other date parameter here except the cash-sheet calls, which
    /// take cashDate as a double.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_tickets_by_date(
        int date,
        [Out] InteropTicketInfo[] outTickets,
        int maxTickets,
        out int outCount);

    /// <summary>
    /// Filters on occasion and date together; the array rules are the same as for the other list
    /// calls.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_tickets_by_occasion(
        int occasion,
        int date,
        [Out] InteropTicketInfo[] outTickets,
        int maxTickets,
        out int outCount);

    /// <summary>
    /// Lists the payments on one ticket into a caller-allocated array; maxPayments bounds the
    /// write.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_payments(
        int ticketId,
        [Out] InteropPaymentInfo[] outPayments,
        int maxPayments,
        out int outCount);

    /// <summary>
    /// amount and tips are separate doubles, so a tip is not folded into amount. payer is the same
    /// payer number that pos_get_payer_total and pos_update_item take.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_payment(
        int ticketId, int payType, double amount, double tips, int payer,
        out InteropPaymentInfo outPayment);

    /// <summary>
    /// Acts on an existing paymentId. reason is ANSI, and the resulting payment record comes back
    /// in outPayment on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_refund_payment(
        int ticketId, int paymentId, double amount,
        [MarshalAs(UnmanagedType.LPStr)] string reason,
        int employeeId, out InteropPaymentInfo outPayment);

    /// <summary>
    /// Has the same shape as pos_add_payment but takes no payer argument.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_online_payment(
        int ticketId, int payType, double amount, double tips,
        out InteropPaymentInfo outPayment);

    /// <summary>
    /// Extends the pos_add_payment shape with a third amount, adjustment, kept apart from amount
    /// and tips, and an ANSI label.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_terminal_payment(
        int ticketId, int payType, double amount,
        double tips, double adjustment,
        [MarshalAs(UnmanagedType.LPStr)] string label,
        out InteropPaymentInfo outPayment);

    // Flat record of the processor's response. Empty strings are not stored.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_record_card_details(
        int ticketId, int paymentId, double amount,
        [MarshalAs(UnmanagedType.LPStr)] string processor,
        [MarshalAs(UnmanagedType.LPStr)] string cardBrand,
        [MarshalAs(UnmanagedType.LPStr)] string cardType,
        [MarshalAs(UnmanagedType.LPStr)] string lastFour,
        [MarshalAs(UnmanagedType.LPStr)] string entryMode,
        [MarshalAs(UnmanagedType.LPStr)] string authCode,
        [MarshalAs(UnmanagedType.LPStr)] string reference,
        [MarshalAs(UnmanagedType.LPStr)] string emvAid,
        [MarshalAs(UnmanagedType.LPStr)] string emvTvr,
        [MarshalAs(UnmanagedType.LPStr)] string emvTsi,
        [MarshalAs(UnmanagedType.LPStr)] string terminalId,
        [MarshalAs(UnmanagedType.LPStr)] string batchNo,
        [MarshalAs(UnmanagedType.LPStr)] string transNo,
        [MarshalAs(UnmanagedType.LPStr)] string token);

    /// <summary>
    /// Unlike most payment calls it takes only paymentId, with no ticket id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_remove_payment(int paymentId);

    /// <summary>
    /// A negative result is an error under the class convention, so it must not be read as a yes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_can_void_ticket(int ticketId);

    /// <summary>
    /// Fills outDetails for one payment. Read it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_card_details(
        int paymentId, out InteropCardDetails outDetails);

    /// <summary>
    /// Takes paymentId and the processor's void reference, both sent by value or as ANSI.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_record_card_void(
        int paymentId, [MarshalAs(UnmanagedType.LPStr)] string reference);

    /// <summary>
    /// StringBuilder is marshalled as a writable native buffer. Set its Capacity to at least
    /// outputSize before the call, because the native side is told it may write that much.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_newest_card_batch(
        [MarshalAs(UnmanagedType.LPStr)] string terminalId,
        StringBuilder output, int outputSize);

    /// <summary>
    /// Looks a card payment up by terminal, batch and transaction numbers and returns both the
    /// payment id and the ticket id through out parameters. Read those only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_find_card_payment(
        [MarshalAs(UnmanagedType.LPStr)] string terminalId,
        [MarshalAs(UnmanagedType.LPStr)] string batchNo,
        [MarshalAs(UnmanagedType.LPStr)] string transNo,
        out int paymentId, out int ticketId);

    /// <summary>
    /// Three parallel arrays share one row index: ticketIds[i], collected[i] and refunded[i]
    /// describe the same ticket. All three need at least maxRows elements, and dateFrom and dateTo
    /// bound the range.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_refunds(
        int dateFrom, int dateTo,
        [Out] int[] ticketIds, [Out] double[] collected, [Out] double[] refunded,
        int maxRows, out int count);

    /// <summary>
    /// The argument order is pos_record_card_details' order without the three EMV fields and the
    /// token. Every string is ANSI, so the parameter order must match the native declaration
    /// exactly, because swapped strings still marshal.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_record_card_refund(
        int ticketId, int paymentId, double amount,
        [MarshalAs(UnmanagedType.LPStr)] string processor,
        [MarshalAs(UnmanagedType.LPStr)] string cardBrand,
        [MarshalAs(UnmanagedType.LPStr)] string cardType,
        [MarshalAs(UnmanagedType.LPStr)] string lastFour,
        [MarshalAs(UnmanagedType.LPStr)] string entryMode,
        [MarshalAs(UnmanagedType.LPStr)] string authCode,
        [MarshalAs(UnmanagedType.LPStr)] string reference,
        [MarshalAs(UnmanagedType.LPStr)] string terminalId,
        [MarshalAs(UnmanagedType.LPStr)] string batchNo,
        [MarshalAs(UnmanagedType.LPStr)] string transNo);

    /// <summary>
    /// Fills outPrice for the ticket priced under payType. The struct is meaningful only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_price_for_tender(
        int ticketId, int payType, out InteropTenderPrice outPrice);

    /// <summary>
    /// Lists the configured tender types into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_pay_types(
        [Out] InteropPayTypeInfo[] outTypes,
        int maxTypes,
        out int outCount);

    /// <summary>
    /// Lists the pay codes into a caller-allocated array, with the same array rules as the other
    /// list calls.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_pay_codes(
        [Out] InteropPayCodeInfo[] outCodes,
        int maxCodes,
        out int outCount);

    // Pass registerId = 0 for any register. date=0 = today (GMT).
    // Returns negative when no legacy connection is configured.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_register_drawer(
        int registerId,
        int date,
        [Out] InteropDrawerEventInfo[] outEvents,
        int maxEvents,
        out int outCount);

    /// <summary>
    /// reference may be null, in which case the marshaller passes a NULL pointer. The stored
    /// deposit comes back in outDeposit.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_cash_deposit(
        double amount,
        [MarshalAs(UnmanagedType.LPStr)] string? reference,
        int employeeId,
        out InteropCashDepositInfo outDeposit);

    /// <summary>
    /// Lists the deposits for one date into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_cash_deposits(
        int date,
        [Out] InteropCashDepositInfo[] outDeposits,
        int max,
        out int outCount);

    /// <summary>
    /// A deposit is addressed by date plus detailNo rather than by a single id. employeeId records
    /// who voided it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_void_cash_deposit(int date, int detailNo, int employeeId);

    /// <summary>
    /// cashLine selects the garmeto line the paid-in or paid-out amount is posted to. note may
    /// be null.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_paid_in_out(
        int cashLine, double amount,
        [MarshalAs(UnmanagedType.LPStr)] string? note,
        int employeeId);

    /// <summary>
    /// The float comes back as a double through an out pointer. Use it only after a POS_OK status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_opening_float(int date, int registerId, out double outFloat);

    /// <summary>
    /// Fills outExpected for one date and register. Read it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_drawer_expected(int date, int registerId,
        out InteropDrawerExpected outExpected);

    /// <summary>
    /// counted and changeFund are separate doubles, and the date identifies which day's count is
    /// saved.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_save_drawer_count(int date, double counted,
        double changeFund, int employeeId);

    /// <summary>
    /// action is a numeric drawer action code, and amount and employeeId accompany it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_register_drawer_event(
        int registerId, int action, double amount, int employeeId);

    /// <summary>
    /// Lists the comments on a ticket into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_comments(
        int ticketId,
        [Out] InteropCommentInfo[] outComments,
        int maxComments,
        out int outCount);

    /// <summary>
    /// text is marshalled as UTF-8, unlike most strings here, which go out as ANSI, so accented or
    /// non-Latin notes survive. itemId attaches the comment to one item.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_comment(
        int ticketId, int itemId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    /// <summary>
    /// Takes the same ticketId and itemSequence pair as pos_remove_item but is a separate entry
    /// point.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_void_item(int ticketId, int itemSequence);

    /// <summary>
    /// Sets quantity, modifier, seat and payer together in one call, so values the caller does not
    /// mean to change must be passed as they currently are.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_update_item(
        int ticketId, int itemSequence,
        double quantity, int modifier, int seatNumber, int payer);

    /// <summary>
    /// The new sub-item hangs under parentItemId. outItem holds it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_sub_item(
        int ticketId, int parentItemId, int itemNumber,
        double quantity, out InteropItemInfo outItem);

    /// <summary>
    /// The argument order is source then destination, and swapping them still compiles and
    /// marshals.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_combine_tickets(
        int sourceTicketId, int destTicketId);

    /// <summary>
    /// Moves one line, addressed by itemSequence, to the payer number newPayer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_split_item_to_payer(
        int ticketId, int itemSequence, int newPayer);

    /// <summary>
    /// Takes only the ticket id; the grouping by seat is done on the native side.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_split_by_seat(int ticketId);

    /// <summary>
    /// Three out doubles come back for one payer. They are meaningful only on a POS_OK status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_payer_total(
        int ticketId, int payer,
        out double outSubtotal, out double outTax, out double outTotal);

    /// <summary>
    /// Fills outMenu with the root menu entry.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_root_menu(out InteropMenuInfo outMenu);

    // Identity is NOT file-local in the mobile-back-office topology: "who am I"
    // must follow the CONNECTED database, so the shim asks the layer, which asks
    // the front surface — which fills it from that database's own Register row
    // (embedded: the identity block; server: that register's locals row). Writing
    // also goes to the connected database. Where there's no such surface
    // (login page, handshake) the shim falls back to the local file, as before.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_identity(out InteropPosIdentity outIdentity);

    /// <summary>
    /// storeNumber is a string while storeId is an int; both strings are ANSI.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_identity(
        int tenantId, [MarshalAs(UnmanagedType.LPStr)] string tenantName,
                          int storeId, [MarshalAs(UnmanagedType.LPStr)] string storeNumber);

    /// <summary>
    /// Fills outHeader for one menu number.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_menu_header(
        int menuNo, out InteropMenuHeader outHeader);

    // cpp/PosInterop/pos_interop.h: both take CALLER-ALLOCATED output arrays.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_parent_menus(
        [Out] InteropMenuInfo[] outMenus,
        int maxMenus,
        out int outCount);

    /// <summary>
    /// Lists the buttons of menuNo into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_menu_buttons(
        int menuNo,
        [Out] InteropMenuInfo[] outButtons,
        int maxButtons,
        out int outCount);

    /// <summary>
    /// Fills outItem for one item number.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_menu_item(
        int itemNo, out InteropMenuItemInfo outItem);

    /// <summary>
    /// barcode is UTF-8. outMatchCount lets a caller tell an ambiguous code, with a count above 1,
    /// from a unique one before trusting outItemNumber.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_find_item_by_barcode(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string barcode,
        out int outItemNumber, out int outMatchCount);

    /// <summary>
    /// Writes the barcode as UTF-8 against itemNo.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_item_barcode(
        int itemNo, [MarshalAs(UnmanagedType.LPUTF8Str)] string barcode);

    /// <summary>
    /// The byte buffer is caller-sized: barcodeSize must not exceed outBarcode.Length, because only
    /// the pointer crosses the boundary.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_item_barcode(
        int itemNo,
        [MarshalAs(UnmanagedType.LPArray)] byte[] outBarcode,
        int barcodeSize);

    // Every distinct, non-empty barcode across the configured sides — what the
    // stationary scanners scan a whole-catalog backup against, so one can be tested
    // without walking the menu tree.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_item_barcodes(
        [Out] InteropItemBarcode[] outBarcodes, int max, out int outCount);

    // Also reports whether the item's PRICE is an n-topping pizza's price (which
    // carries no meaningful tax of its own) — the status='3' column, same fact the
    // stock C++ CloseTicket keys on (msg 53800).
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_item_is_pizza_topping(int itemNo, out int outIsTopping);

    /// <summary>
    /// Takes the same arguments as pos_set_item_barcode but goes through the queue that
    /// pos_get_barcode_outbox lists and that the clear and fail calls drain.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_queue_item_barcode(
        int itemNo, [MarshalAs(UnmanagedType.LPUTF8Str)] string barcode);

    // Every back-office->legacy queue the shim runs, labelled by table so the
    // back office can tell WHICH register's changes are waiting (and for what).
    // target is "front_end", "back_office" or "" (a no-mirror table); the
    // barcode_outbox_* fields are only set for target=="barcode_outbox".
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_barcode_outbox(
        [Out] InteropBarcodeOutbox[] outRows, int max, out int outCount);

    // Drop the queue for an item (the shim's drain success handler).
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clear_barcode_outbox(int itemNo);

    // The drain failure handler: 0 = retry next drain, 1 = abandon (a row no
    // register change can ever unblock). Rejections from the mirror (duplicate
    // barcode) are terminal; connectivity errors are not. STALE is refused.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_fail_barcode_outbox(
        int itemNo, [MarshalAs(UnmanagedType.LPUTF8Str)] string error, int terminal);

    /// <summary>
    /// Combines pos_add_item and pos_add_sub_item with a modifier code, so a modified sub-item can
    /// be added in one call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_item_modified(
        int ticketId, int itemNo, double quantity,
        int modifier, int parentItemId,
        out InteropItemInfo outItem);

    /// <summary>
    /// Resolves class, base and size to an item number. outMatchCount above 1 means the triple is
    /// ambiguous.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_resolve_pizza_base(
        int classNo, int baseNo, int sizeNo,
        out int outItemNumber, out int outMatchCount);

    /// <summary>
    /// outShort is a StringBuilder of Capacity at least shortSize. outFactor and outSideCode come
    /// back by address and are valid only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_modifier(
        int modifier, out double outFactor, out int outSideCode,
        StringBuilder outShort, int shortSize);

    /// <summary>
    /// This is the four-key form of pos_resolve_pizza_base with prodNo added, and it reports
    /// matches in the same way.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_resolve_item(
        int classNo, int baseNo, int sizeNo, int prodNo,
        out int outItemNumber, out int outMatchCount);

    /// <summary>
    /// Lists the occasion codes that pos_create_ticket and pos_get_tickets_by_occasion take.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_occasions(
        [Out] InteropOccasionInfo[] outOccasions,
        int maxOccasions,
        out int outCount);

    /// <summary>
    /// limit and maxTickets are separate values. Keep limit no larger than maxTickets so that every
    /// row asked for has a slot.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_recent_tickets(
        int limit,
        [Out] InteropTicketInfo[] outTickets,
        int maxTickets,
        out int outCount);

    // outBuf is caller-sized; bufSize counts the terminating NUL.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_last_error(
        [Out] byte[] outBuf, int bufSize);

    /// <summary>
    /// [Out] with LPArray on an array of structs makes the marshaller copy each native-written
    /// element back into the managed array. Without [Out], an array whose element type needs
    /// conversion would come back unchanged.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_deductions(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropDeductionInfo[] outDeductions,
        int max, out int outCount);

    /// <summary>
    /// Lists the discounts applied to one ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_applied_discounts(
        int ticketId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropAppliedDiscountInfo[] outDiscounts,
        int max, out int outCount);

    /// <summary>
    /// amount and payer let one deduction apply to a single payer's share. outDiscount is valid on
    /// POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_discount(
        int ticketId, int deductionId, double amount, int payer,
        out InteropAppliedDiscountInfo outDiscount);

    /// <summary>
    /// Addresses an applied discount by its sequence on the ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_remove_discount(int ticketId, int sequence);

    /// <summary>
    /// Returns plain deduction ids in an int array, which is blittable and written in place.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_coupon_discounts(
        int couponCode,
        [Out][MarshalAs(UnmanagedType.LPArray)] int[] outDeductionIds,
        int max, out int outCount);

    /// <summary>
    /// Lists the item-level deductions for one ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_item_deductions(
        int ticketId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropItemDeductionInfo[] outDeductions,
        int max, out int outCount);

    /// <summary>
    /// futureDate, futureTime and extraTime are plain ints. The new ticket comes back in outTicket
    /// on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_create_future_order(
        int occasion, int futureDate, int futureTime, int extraTime,
        out InteropTicketInfo outTicket);

    /// <summary>
    /// Applies the same three scheduling values to an existing ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_make_future_order(
        int ticketId, int futureDate, int futureTime, int extraTime);

    /// <summary>
    /// The answer comes back through outIsFuture, separate from the status, so a POS_OK status with
    /// a zero flag means not a future order.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_is_future_order(int ticketId, out int outIsFuture);

    // pos_ffi.h declares futureNote as a non-null std::string. Passing null
    // across the C ABI lets the shim construct an invalid std::string.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_reschedule_future_order(
        int ticketId, int futureDate, int futureTime,
        int extraTime, [MarshalAs(UnmanagedType.LPStr)] string note);

    /// <summary>
    /// Takes only the ticket id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_cancel_future_order(int ticketId);

    /// <summary>
    /// released reports the outcome apart from the status and is read only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_release_future_order(
        int ticketId, out int released);

    /// <summary>
    /// Lists future orders into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_future_orders(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropFutureOrderInfo[] outOrders,
        int max, out int outCount);

    // ------------------------------------------------------------------
    // Reporting (no native bodies in stock JaldeRel)
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_dashboard_summary(
        int date, out InteropDashboardSummary outSummary);

    /// <summary>
    /// Lists one day's breakdown by tender into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_payment_breakdown(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropPaymentBreakdownInfo[] outBreakdown,
        int max, out int outCount);

    /// <summary>
    /// Returns every menu item through one caller-allocated array, so size it for the whole
    /// catalog.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_all_menu_items(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropMenuItemInfo[] outItems,
        int max, out int outCount);

    /// <summary>
    /// Takes no date, only the array capacity.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_recent_payments(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropPaymentInfo[] outPayments,
        int max, out int outCount);

    // ------------------------------------------------------------------
    // GarmeTo (1.0.4.0)
    // ------------------------------------------------------------------

    // One parent row (cash_line = 900/and_up) and its auto-computed children
    // (cash_line 901/and_up). Auto pay codes (cash_calc != NULL) are already
    // evaluated by formula_value() against the day's sales (IS AUTOCALC / FORMULA,
    // inc_cos flag included); rows with cash_calc = NULL or '' carry amount = 0 —
    // the UI keeps those editable, matching garmeto.cpp's [enabled] logic.
    // sequence = 0 for the parent line.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_cash_formulas(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropCashFormulaInfo[] outFormulas,
        int max, out int outCount);

    // Stored garmeto rows for one date (all cash_line rows, parent and children).
    // amount is the stored value, so the UI can tell "deposit overridden where
    // my_cashcalc != n/a" — the C++ headerTotalEdit_left_mode rule.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_garmeto_entries(
        double cashDate,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropGarmeToEntryInfo[] outEntries,
        int max, out int outCount);

    // The deposit calculation: stored garmeto rows for cashDate, with each
    // autocalc row's stored amount REPLACED by its formula evaluated against the
    // day's sales.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_garmeto_computed(
        double cashDate,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropGarmeToComputedInfo[] outLines,
        int max, out int outCount);

    // INSERT or UPDATE one garmeto row (a parent cash_line or a child
    // cash_line + sequence). The UI gates overwrites itself, mirroring the
    // headerTotalEdit_left_mode rule (amount override only when
    // my_cashcalc != n/a). Returns the row count.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_save_garmeto_entry(
        double cashDate, double cashLine,
        [MarshalAs(UnmanagedType.LPStr)] string cashCode,
        double amount, double parent, double sequence);

    // Re-create the day's autocalc children from its own Sales History (Close Day
    // step 1 — garmeto.cpp set_dayend_amounts). 1 = refreshed, 2 = nothing to do.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_refresh_garmeto_from_sales(double cashDate);

    // Populate the formula table from slsgrp (garmeto.cpp
    // append_missing_garmeto_rows); cash_line = slsgrp.group + 900. Returns
    // the number of rows added; 0 = already current.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_sync_cash_formula_from_slsgrp();

    // One parent formula row: cash_line = 900 + group.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_cash_formula_entry(
        [MarshalAs(UnmanagedType.LPStr)] string cashCode,
        double cashLine,
        [MarshalAs(UnmanagedType.LPStr)] string cashName,
        [MarshalAs(UnmanagedType.LPStr)] string description,
        [MarshalAs(UnmanagedType.LPStr)] string cashCalc);

    // Sales groups (slsgrp) for the sales/paypay breakdown form.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_slsgrp_lines(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropSlsgrpInfo[] outLines,
        int max, out int outCount);

    // ------------------------------------------------------------------
    // Employees / roles / permissions / PIN
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_employee_login(
        int pin, out InteropEmployeeInfo outEmployee);

    /// <summary>
    /// Takes no PIN, unlike pos_employee_login, and fills the same employee struct.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_begin_self_checkout(out InteropEmployeeInfo outEmployee);

    /// <summary>
    /// Takes no arguments, so it ends the session state held inside the native library.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_employee_logout();

    /// <summary>
    /// Reads the session state set by pos_employee_login or pos_begin_self_checkout.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_current_employee(out InteropEmployeeInfo outEmployee);

    /// <summary>
    /// Lists employees into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_employees(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropEmployeeInfo[] outEmployees,
        int max, out int outCount);

    /// <summary>
    /// Lists roles into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_roles(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropRoleInfo[] outRoles,
        int max, out int outCount);

    /// <summary>
    /// The permission name is ANSI and is checked against the current session.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_check_permission(
        [MarshalAs(UnmanagedType.LPStr)] string permission);

    /// <summary>
    /// The PIN is an int, so leading zeros are lost: 0123 and 123 both arrive as 123. outApproverId
    /// reports who approved and is valid only on success.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_authorize(
        [MarshalAs(UnmanagedType.LPStr)] string permission, int pin,
        [MarshalAs(UnmanagedType.LPStr)] string action,
        int ticketId, double amount, out int outApproverId);

    /// <summary>
    /// Takes a numeric level, checked against the current session.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_check_security_level(int level);

    /// <summary>
    /// Clears approval state held inside the native library.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_approval_clear();

    // ------------------------------------------------------------------
    // Delta-sync catalog apply (buffered batch; application's DB connection)
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_begin(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string version);

    /// <summary>
    /// Belongs to the buffered batch opened by pos_catalog_begin. The name is UTF-8.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_section(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// The ints are positional, and swapping two adjacent ints still compiles and marshals, so a
    /// wrong order shows up only in the stored menu data.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_menu_header(
        int menuNo,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string desc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string menuType,
        int security, int minItems, int maxItems, int nextMenu,
        int startTime, int endTime, int dftSize, int dftBase,
        int dftProd, int dftClass, int dftTopp, int bcolor, int fcolor,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string image,
        int securityType);

    /// <summary>
    /// Again the argument order must match the native declaration exactly. All five strings are
    /// UTF-8.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_menu_button(
        int menuNo,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string caption,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string image,
        int bcolor, int fcolor,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string action,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string actionType,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string menuAction, int nextMenu,
        int posType, int buttonType, int security, int securityType,
        int show, int xleft, int ytop, int width, int height);

    /// <summary>
    /// price is a double, and the barcode travels with the item row inside the batch.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_menu_item(
        int itemNo,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string itmDesc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tktDesc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string recDesc,
        double price, int sizeNo, int baseNo, int prodNo, int classNo,
        int toppNo, int allowDisc, int cookTime, int plgrp, int tax, int sortOrder,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string barcode);

    /// <summary>
    /// rate is a double, sent by value.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_tax(
        int id, [MarshalAs(UnmanagedType.LPUTF8Str)] string description, double rate);

    /// <summary>
    /// askForTips and acceptCard are ints used as flags.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_pay_type(
        int payType, [MarshalAs(UnmanagedType.LPUTF8Str)] string description,
        int askForTips,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string payKey, int acceptCard, int gline);

    /// <summary>
    /// show is an int flag, and signField is UTF-8.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_occasion(
        int occasion, [MarshalAs(UnmanagedType.LPUTF8Str)] string description,
        int show,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string signField, int package);

    /// <summary>
    /// Adds one void reason to the batch; show is an int flag.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_void_reason(
        int reason, [MarshalAs(UnmanagedType.LPUTF8Str)] string description,
        int show);

    /// <summary>
    /// Carries a cash-formula row inside the batch, with every string as UTF-8 and cashline as an
    /// int, unlike the double cash-line values of the non-batch cash-sheet calls.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_cash_formula(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cashcd, int cashline,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cashname,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string description,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cashcalc, int type,
        int csseq, int parent,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string totals,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string maint,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string detail,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string posovr,
        int glmaj, int glmin, int glsub);

    /// <summary>
    /// Ties an occasion and meal time to a cash line inside the batch.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_occasion_gline(
        int occasion, int meal_time,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cash_code,
        int cash_line, int type);

    /// <summary>
    /// Each permission is an int flag, and roles are keyed by backofficeId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_role(
        int backofficeId, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int canVoid, int canTender, int canDiscount, int canManageCash,
        int canClockInOut, int canViewReports, int isManager, int securityLevel);

    /// <summary>
    /// The PIN arrives already hashed, with its salt and iteration count, so the batch carries no
    /// raw PIN. roleBackofficeId links the employee to a role row.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_employee(
        int backofficeId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string employeeNumber,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string firstName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string lastName,
        int roleBackofficeId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pinHash,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pinSalt,
        int pinIterations);

    /// <summary>
    /// Adds one room row to the batch, with its colours as ints.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_room(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int bcolor, int fcolor);

    /// <summary>
    /// room names the parent room by string. left, top, right and bottom are the table's rectangle.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_table(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string room,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int bcolor, int fcolor, int left, int top, int right, int bottom,
        int hasSeats);

    /// <summary>
    /// Adds one key/value config row, both UTF-8, to the batch.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_config(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// Ends the batch. Each batch opened by pos_catalog_begin should end in exactly one commit or
    /// abort.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_commit();

    /// <summary>
    /// Discards the buffered rows and ends the batch.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_catalog_abort();

    // ------------------------------------------------------------------
    // PIN expiry (shim-backed through pos_employee_ffi.cpp)
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_change_pin(
        int employeeId, int oldPin, int newPin);

    /// <summary>
    /// Unlike pos_change_pin, this requires no old PIN.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_reset_pin(int employeeId, int newPin);

    // ------------------------------------------------------------------
    // Print ------- caller-sized line buffers; pass each entry's
    // indentPerChar straight through PrintLine.
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_format_receipt(
        int ticketId, [Out] byte[] outLines, int maxLines, out int outCount);

    // ------------------------------------------------------------------
    // Payment devices (Moneris / bbPOS / PAX behind IPaymentDevice)
    // ------------------------------------------------------------------

    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_payment_init(
        string processor, string? ip, int port);

    /// <summary>
    /// amount is a double and ticketId ties the sale to a ticket. outResult is filled by the device
    /// call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_payment_sale(
        double amount, int ticketId, out InteropCardResult outResult);

    /// <summary>
    /// With no MarshalAs and no CharSet set, authCode uses the default C# string marshalling, which
    /// is ANSI here.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_payment_void(
        string authCode, out InteropCardResult outResult);

    /// <summary>
    /// Takes the refund amount and the original authCode and fills outResult.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_payment_refund(
        double amount, string authCode, out InteropCardResult outResult);

    // CloudEFT-only (4.2.9.0): adjust an already-completed sale's tip — POST
    // /api/v1/adjustments with the card details captured at the original sale
    // (None case: `authCode` = the Moneris auth number). tipAmount = the NEW total
    // tip, cents exact.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_payment_tip_adjust(
        string authCode, double tipAmount, out InteropCardResult outResult);

    /// <summary>
    /// Fills outStatus for the payment device that pos_payment_init set up.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_payment_status(out InteropDeviceStatus outStatus);

    // ------------------------------------------------------------------
    // Config — machine menu (caller-sized, see above)
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_config_entries(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropConfigEntry[] outEntries,
        int max, out int outCount);

    /// <summary>
    /// The minutes come back as the int result, so a negative value is an error status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_cook_time();

    /// <summary>
    /// Returns the minutes directly, like pos_get_cook_time.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_delivery_time();

    /// <summary>
    /// Takes minutes as a plain int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_cook_time(int minutes);

    /// <summary>
    /// Takes minutes as a plain int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_delivery_time(int minutes);

    // ------------------------------------------------------------------
    // EOD / close day
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_quote_time(int occasion);

    /// <summary>
    /// The date comes back through outDate, apart from the status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_business_date(out int outDate);

    /// <summary>
    /// Takes the date as a plain int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_business_date(int date);

    /// <summary>
    /// Fills outValidation for the given date, separate from the status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_validate(int date, out InteropEodValidation outValidation);

    /// <summary>
    /// employeeId records who closed the day.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_close_day(int date, int employeeId);

    /// <summary>
    /// Fills outSummary for one date.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_get_daily_summary(int date, out InteropDailySummary outSummary);

    /// <summary>
    /// The answer is in the int result; negative values are errors, not answers.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_is_day_closed(int date);

    /// <summary>
    /// Needs a manager PIN as an int, which is subject to the same leading-zero loss as
    /// pos_authorize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_unlock_day(int date, int managerPin);

    /// <summary>
    /// Lists closed days into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_eod_get_closed_days(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropClosedDayInfo[] outDays, int max, out int outCount);

    // ------------------------------------------------------------------
    // Config
    // ------------------------------------------------------------------

    // outValue is caller-sized like pos_machine_get (maxLen >= the value's length + 1).
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_config(string key, [Out] byte[] outValue, int maxLen);

    /// <summary>
    /// Both strings go out as ANSI because of CharSet.Ansi.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_config(string key, string value);

    // ------------------------------------------------------------------
    // Reporting / EOD detail
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_sales_by_group(int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropSalesByGroupInfo[] outGroups,
        int max, out int outCount);

    /// <summary>
    /// Lists hourly sales for one date into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_sales_by_hour(int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropSalesByHourInfo[] outHours,
        int max, out int outCount);

    // ------------------------------------------------------------------
    // Rooms / tables / online / park
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_rooms(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropRoomInfo[] outRooms, int max, out int outCount);

    /// <summary>
    /// roomName is ANSI and date selects the day shown.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_room_tables(string roomName, int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTableInfo[] outTables, int max, out int outCount);

    /// <summary>
    /// tableName is ANSI via CharSet.Ansi.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_assign_table(int ticketId, string tableName);

    /// <summary>
    /// Clears one table by name.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clear_table(string tableName);

    /// <summary>
    /// The ticket id comes back through outTicketId; read it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_table_ticket(string tableName, out int outTicketId);

    /// <summary>
    /// All three strings are UTF-8, so online order references with non-ASCII text round-trip.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_ticket_online(int ticketId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string source,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string reference,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string orderId);

    /// <summary>
    /// Three caller-sized byte buffers, each with its own size. Each size must not exceed its
    /// array's length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_online(int ticketId,
        [MarshalAs(UnmanagedType.LPArray)] byte[] outSource, int sourceSize,
        [MarshalAs(UnmanagedType.LPArray)] byte[] outReference, int referenceSize,
        [MarshalAs(UnmanagedType.LPArray)] byte[] outOrderId, int orderIdSize);

    /// <summary>
    /// orderId is UTF-8, matching the pos_set_ticket_online call that stored it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_find_ticket_by_online_order(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string orderId, out int outTicketId);

    /// <summary>
    /// label may be null, which sends a NULL pointer.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_park_ticket(int ticketId, string? label);

    /// <summary>
    /// Takes only the ticket id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_retrieve_ticket(int ticketId);

    /// <summary>
    /// Lists parked tickets into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_parked_tickets(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropParkedTicketInfo[] outTickets, int max, out int outCount);

    // ------------------------------------------------------------------
    // Void control / customers / kitchen
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_void_reasons(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropVoidReasonInfo[] outReasons, int max, out int outCount);

    /// <summary>
    /// comment may be null, and reasonCode comes from pos_get_void_reasons.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_void_ticket_with_reason(
        int ticketId, int reasonCode, int authorizingEmployee, string? comment);

    /// <summary>
    /// Has the item-level form of pos_void_ticket_with_reason, with the line addressed by
    /// itemSequence.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_void_item_with_reason(
        int ticketId, int itemSequence, int reasonCode, int authorizingEmployee, string? comment);

    /// <summary>
    /// Fills outDetail for one ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_void_detail(int ticketId, out InteropVoidDetailInfo outDetail);

    /// <summary>
    /// Fills outCustomer for an id; read it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_customer(int customerId, out InteropCustomerInfo outCustomer);

    /// <summary>
    /// phone is ANSI, and the match fills outCustomer.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_customer_by_phone(string phone, out InteropCustomerInfo outCustomer);

    /// <summary>
    /// query is ANSI, and the results fill a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_search_customers(string query,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropCustomerInfo[] outCustomers, int max, out int outCount);

    /// <summary>
    /// info goes by address, and the new id comes back through outCustomerId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_customer(ref InteropCustomerInfo info, out int outCustomerId);

    /// <summary>
    /// Sends the whole struct, so fields the caller does not mean to change must hold their current
    /// values.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_update_customer(int customerId, ref InteropCustomerInfo info);

    /// <summary>
    /// Lists one customer's orders into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_customer_orders(int customerId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropCustomerOrderInfo[] outOrders, int max, out int outCount);

    /// <summary>
    /// Links a customer id to a ticket id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_assign_customer_to_ticket(int ticketId, int customerId);

    /// <summary>
    /// Takes only the ticket id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_send_to_kitchen(int ticketId);

    /// <summary>
    /// Lists kitchen orders into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_kitchen_orders(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropKitchenOrderInfo[] outOrders, int max, out int outCount);

    /// <summary>
    /// Lists the kitchen items of one ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_kitchen_items(int ticketId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropKitchenItemInfo[] outItems, int max, out int outCount);

    /// <summary>
    /// A single line is addressed by itemSequence.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_bump_kitchen_item(int ticketId, int itemSequence);

    /// <summary>
    /// Bumps the whole ticket at once.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_bump_kitchen_order(int ticketId);

    /// <summary>
    /// Takes only the ticket id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_recall_kitchen_order(int ticketId);

    // ------------------------------------------------------------------
    // Cash log / hot list / inventory
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_cash_log_entry(
        [MarshalAs(UnmanagedType.LPStr)] string eventType,
        double amount,
        [MarshalAs(UnmanagedType.LPStr)] string? description);

    /// <summary>
    /// Lists one day's cash log into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_cash_log(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropCashLogEntry[] outEntries,
        int max,
        out int outCount);

    /// <summary>
    /// Lists one day's hot list into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_hot_list(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropHotListItem[] outItems,
        int max,
        out int outCount);

    /// <summary>
    /// Lists one day's product mix into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_product_mix(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropProductMixItem[] outItems,
        int max,
        out int outCount);

    /// <summary>
    /// notes may be null, and unitCost is a double.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_inventory_count(
        int itemNumber, double quantity, double unitCost, string? notes);

    /// <summary>
    /// reason may be null.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_inventory_waste(
        int itemNumber, double quantity, string? reason);

    // ------------------------------------------------------------------
    // Time and attendance
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clock_in(int employeeId, int jobCode);

    /// <summary>
    /// Takes only the employee id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clock_out(int employeeId);

    /// <summary>
    /// tips is a double recorded at clock-out.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clock_out_with_tips(int employeeId, double tips);

    /// <summary>
    /// The answer is in the int result; negative values are errors.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_is_clocked_in(int employeeId);

    /// <summary>
    /// Fills outPunch only when a punch is open, so read it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_open_punch(int employeeId, out InteropTimePunchInfo outPunch);

    /// <summary>
    /// Lists one day's punches into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_time_punches(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTimePunchInfo[] outPunches,
        int max,
        out int outCount);

    /// <summary>
    /// Lists one day's labour summary into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_labor_summary(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropLaborSummary[] outSummary,
        int max,
        out int outCount);

    /// <summary>
    /// Overwrites timeIn, timeOut and tips together on one punch.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_edit_time_punch(
        int punchId, int timeIn, int timeOut, double tips);

    /// <summary>
    /// Adds a complete punch with its date and times.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_time_punch(
        int employeeId, int date, int timeIn, int timeOut, double tips);

    /// <summary>
    /// Deletes a punch by id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_delete_time_punch(int punchId);

    /// <summary>
    /// The count is the int result itself, so a negative value is an error.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_clocked_in_count();

    /// <summary>
    /// Takes no arguments.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clock_out_all();

    /// <summary>
    /// fromDate and toDate bound the range.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_time_punch_changes(
        int fromDate, int toDate,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTimePunchChange[] outChanges,
        int max, out int outCount);

    /// <summary>
    /// since is an int and bounds which changes are listed.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_pin_changes(int since,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropPinChange[] outChanges,
        int max, out int outCount);

    /// <summary>
    /// The id is the int result, so a negative value is an error.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_employee_backoffice_id(int employeeId);

    /// <summary>
    /// Times are plain ints.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_scheduled_shift(
        int employeeId, int jobCode, int shiftDate, int startTime, int endTime);

    /// <summary>
    /// Lists one day's scheduled shifts into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_scheduled_shifts(
        int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropScheduledShift[] outShifts,
        int max,
        out int outCount);

    /// <summary>
    /// Deletes a shift by id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_delete_scheduled_shift(int shiftId);

    // ------------------------------------------------------------------
    // Payments and item modifiers
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_adjust_tip(int paymentId, double tipAmount);

    /// <summary>
    /// Reuses InteropMenuInfo for modifiers, so the same struct layout as menu buttons applies.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_item_modifiers(
        int itemNumber,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropMenuInfo[] outModifiers,
        int max,
        out int outCount);

    // ------------------------------------------------------------------
    // French kiosk stations (multi-station kitchen, msgs 54040-54060)
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_list_stations(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropKmsStation[] outStations,
        int max, out int outCount);

    /// <summary>
    /// name is ANSI and the new id comes back through outStationId.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_add_station(
        [MarshalAs(UnmanagedType.LPStr)] string name, out int outStationId);

    /// <summary>
    /// active is an int flag.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_set_station_active(int stationId, int active);

    /// <summary>
    /// on is an int flag that adds or removes the class.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_assign_class(int stationId, int classNo, int on);

    /// <summary>
    /// Returns plain class numbers in an int array written in place.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_get_station_classes(
        int stationId, [Out] int[] outClasses, int max, out int outCount);

    /// <summary>
    /// Lists menu classes into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_list_menu_classes(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropKmsClass[] outClasses,
        int max, out int outCount);

    /// <summary>
    /// Filtered by stationId; otherwise the same shape as pos_get_kitchen_orders.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_get_orders(
        int stationId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropKitchenOrderInfo[] outOrders,
        int max, out int outCount);

    /// <summary>
    /// Filtered by station and ticket together.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_kms_get_items(int stationId, int ticketId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropKitchenItemInfo[] outItems,
        int max, out int outCount);

    // ------------------------------------------------------------------
    // Printers & print stations (msgs 23700-23740; cpp/PosInterop/pos_printer_ffi.cpp)
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_printer_for_purpose(
        int registerNumber,
        [MarshalAs(UnmanagedType.LPStr)] string purposeCode,
        out InteropPrinterInfo outInfo);

    /// <summary>
    /// Lists printers into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_list_printers(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropPrinterInfo[] outPrinters,
        int max, out int outCount);

    /// <summary>
    /// transport and connection are ANSI, and the new id comes back through outPrinterId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_add_printer(
        [MarshalAs(UnmanagedType.LPStr)] string name,
        [MarshalAs(UnmanagedType.LPStr)] string transport,
        [MarshalAs(UnmanagedType.LPStr)] string connection,
        int ownerRegister,
        out int outPrinterId);

    /// <summary>
    /// Lists the purpose codes used by the assignment and print calls.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_list_printer_purposes(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropPrinterPurpose[] outPurposes,
        int max, out int outCount);

    /// <summary>
    /// Returns the assigned printer and the override separately through two out ints.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_printer_assignment(
        int registerNumber,
        [MarshalAs(UnmanagedType.LPStr)] string purposeCode,
        out int outPrinterId, out int outOverrideId);

    // Edit a printer; ownerRegister 1..120 moves it to another register first.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_update_printer(
        int printerId,
        [MarshalAs(UnmanagedType.LPStr)] string name,
        [MarshalAs(UnmanagedType.LPStr)] string transport,
        [MarshalAs(UnmanagedType.LPStr)] string connection,
        int ownerRegister);

    // POS_ERROR while any assignment or override still points at it.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_delete_printer(int printerId);

    /// <summary>
    /// active is an int flag.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_printer_active(int printerId, int active);

    /// <summary>
    /// Keyed by register and purpose code.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_assign_printer(
        int registerNumber,
        [MarshalAs(UnmanagedType.LPStr)] string purposeCode,
        int printerId);

    /// <summary>
    /// Takes the same key as pos_assign_printer; pos_get_printer_assignment reports the override
    /// separately.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_override_printer(
        int registerNumber,
        [MarshalAs(UnmanagedType.LPStr)] string purposeCode,
        int printerId);

    /// <summary>
    /// outLines is one flat byte array rather than an array of structs, so its size must cover
    /// maxLines lines. unsentOnly is an int flag.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_format_kitchen_ticket(
        int ticketId, int unsentOnly,
        [Out] byte[] outLines, int maxLines, out int outCount);

    /// <summary>
    /// data is a blittable byte array passed by pointer, and len must not exceed data.Length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_print_raw(int printerId, byte[] data, int len);

    /// <summary>
    /// Resolves the printer from register and purpose, then sends the raw bytes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_print_for_purpose(
        int registerNumber,
        [MarshalAs(UnmanagedType.LPStr)] string purposeCode,
        byte[] data, int len);

    /// <summary>
    /// Takes only the printer id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_test_printer(int printerId);

    // ------------------------------------------------------------------
    // Tip slips
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_tip_slips(int date, int employeeId, int pendingOnly,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTipSlip[] outSlips,
        int max, out int outCount);

    /// <summary>
    /// The count comes back through outCount, separate from the status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_count_pending_tip_slips(int date, out int outCount);

    // Quirk: a negative return means success.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_confirm_tip(int paymentId);

    /// <summary>
    /// Lists one day's tips by employee into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_tips_by_employee(int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTipsByEmployee[] outRows,
        int max, out int outCount);

    /// <summary>
    /// Lists one day's tips by tender into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_tips_by_tender(int date,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTipsByTender[] outRows,
        int max, out int outCount);

    /// <summary>
    /// Uses the same flat line buffer as pos_format_kitchen_ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_format_tip_slip(int ticketId, int paymentId,
        [Out] byte[] outLines, int maxLines, out int outCount);

    // ------------------------------------------------------------------
    // Tables and tabs
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_move_ticket_to_table(int ticketId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tableName, out int occupantTicketId);

    /// <summary>
    /// tableName is UTF-8. occupantTicketId reports the ticket already at that table.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_open_tab(int ticketId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? tabName, out int tabId);

    // Quirk: a negative return means success, unconditionally.
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_tab_rename(int tabId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tabName);

    /// <summary>
    /// The answer is in the int result; negatives are errors.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_tab_can_hold(int ticketId, int tabId);

    /// <summary>
    /// Every card field may be null, which sends a NULL pointer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_tab_set_hold(int tabId, double holdAmount,
        [MarshalAs(UnmanagedType.LPStr)] string? processor,
        [MarshalAs(UnmanagedType.LPStr)] string? cardBrand,
        [MarshalAs(UnmanagedType.LPStr)] string? cardType,
        [MarshalAs(UnmanagedType.LPStr)] string? lastFour,
        [MarshalAs(UnmanagedType.LPStr)] string? entryMode,
        [MarshalAs(UnmanagedType.LPStr)] string? authCode,
        [MarshalAs(UnmanagedType.LPStr)] string? reference,
        [MarshalAs(UnmanagedType.LPStr)] string? terminalId,
        [MarshalAs(UnmanagedType.LPStr)] string? batchNo,
        [MarshalAs(UnmanagedType.LPStr)] string? transNo,
        [MarshalAs(UnmanagedType.LPStr)] string? token);

    /// <summary>
    /// Fills outTab for one ticket; read it only on POS_OK.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_tab(int ticketId, out InteropTabInfo outTab);

    /// <summary>
    /// Lists tabs into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_tabs(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTabInfo[] outTabs,
        int max, out int outCount);

    /// <summary>
    /// label is UTF-8 while the card fields are ANSI, so the two kinds of string use different
    /// encodings within one call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_tab_charge(int tabId, int payType,
        double amount, double tips, double adjustment,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? label,
        [MarshalAs(UnmanagedType.LPStr)] string? processor,
        [MarshalAs(UnmanagedType.LPStr)] string? cardBrand,
        [MarshalAs(UnmanagedType.LPStr)] string? cardType,
        [MarshalAs(UnmanagedType.LPStr)] string? lastFour,
        [MarshalAs(UnmanagedType.LPStr)] string? entryMode,
        [MarshalAs(UnmanagedType.LPStr)] string? authCode,
        [MarshalAs(UnmanagedType.LPStr)] string? reference,
        [MarshalAs(UnmanagedType.LPStr)] string? terminalId,
        [MarshalAs(UnmanagedType.LPStr)] string? batchNo,
        [MarshalAs(UnmanagedType.LPStr)] string? transNo,
        [MarshalAs(UnmanagedType.LPStr)] string? token,
        out InteropPaymentInfo outPayment);

    /// <summary>
    /// holdVoided is an int flag, and note may be null.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_tab_release(int tabId, int holdVoided,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? note);

    // ------------------------------------------------------------------
    // Servers and courses
    // ------------------------------------------------------------------

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_assign_table_server(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tableName, int employeeId);

    /// <summary>
    /// Takes no arguments.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_clear_table_servers();

    /// <summary>
    /// Lists server assignments into a caller-allocated array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_table_servers(
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropTableServer[] outRows,
        int max, out int outCount);

    /// <summary>
    /// Sets the server on one ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_ticket_server(int ticketId, int employeeId);

    /// <summary>
    /// Keyed by itemId, not by ticket plus sequence.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_set_item_course(int itemId, int course);

    /// <summary>
    /// Lists the course of each item on one ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_ticket_courses(int ticketId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropItemCourse[] outItems,
        int max, out int outCount);

    /// <summary>
    /// Lists one row per course for a ticket.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_get_course_summary(int ticketId,
        [Out][MarshalAs(UnmanagedType.LPArray)] InteropCourseSummary[] outRows,
        int max, out int outCount);

    /// <summary>
    /// fired is reported through an out int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_fire_course(int ticketId, int course, out int fired);

    /// <summary>
    /// Uses the flat line buffer limited to one course.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pos_format_kitchen_ticket_course(int ticketId, int course,
        [Out] byte[] outLines, int maxLines, out int outCount);
}
