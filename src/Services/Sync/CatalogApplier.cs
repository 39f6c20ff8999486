/*
 * Turns a parsed catalog JSON document into a series of native staging calls inside one
 * begin/commit batch. Apply opens the batch, then hands each array-shaped block to Section, which
 * selects the native section and runs a per-row lambda that maps JSON fields to that section's
 * native call. Object-shaped blocks (settings, receipt, tips, tabs) are written as key/value
 * config rows under the "settings" section. Any non-OK return inside the batch becomes an
 * InvalidOperationException, so one catch aborts the whole batch. Str, Int, Dbl and Bool read
 * fields leniently, returning defaults instead of failing on missing or mistyped values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Sync {
    /// <summary>
    /// Applies a hub catalog payload (the body of GET /api/v1/pos/catalog) to the engine, wholesale:
    /// pos_catalog_begin -> the sections (menu/items/taxes/pay_types/occasions/void_reasons/roles/
    /// cash_formula? /occasion_glines? /employee? /rooms? + config rows) -> pos_catalog_commit.
    /// Sections absent from the payload are left untouched (so a hub that doesn't serve cash
    /// formula or rooms never wipes POS-side configuration). A failed C call aborts the batch and is
    /// reported as (false, message).
    /// </summary>
    public static class CatalogApplier {
        public static (bool Ok, string Message) Apply(PosEngine engine, JsonElement root) {
            // Checked before begin, so without the native engine no batch is opened and nothing
            // needs aborting.
            if (!engine.IsNativeMode) return (false, "engine not loaded");

            // A missing or non-string version becomes "", which is passed to begin and also shown
            // in the success message.
            string version = Str(root, "version");
            // A begin failure returns before the try block, so abort is not called for a batch
            // that never opened.
            if (PosInteropNative.pos_catalog_begin(version) != PosInteropNative.RcOk)
                return (false, engine.GetLastError());

            // Counts top-level rows accepted: one per array element and one per config key; tables
            // inside rooms are not added.
            int staged = 0;
            try {
                staged += Section(engine, root, "menu_headers", "menu_headers", e => PosInteropNative.pos_catalog_menu_header(
                    Int(e, "MENUNO"), Str(e, "MENUDESC"), Str(e, "MENUTYPE"), Int(e, "SECURITY"), Int(e, "MINITEMS"),
                    Int(e, "MAXITEMS"), Int(e, "NEXTMENU"), Int(e, "STARTTIME"), Int(e, "ENDTIME"), Int(e, "DFTSIZE"),
                    Int(e, "DFTBASE"), Int(e, "DFTPROD"), Int(e, "DFTCLASS"), Int(e, "DFTTOPP"), Int(e, "BCOLOR"),
                    Int(e, "FCOLOR"), Str(e, "image"), Int(e, "security_type")));
                // SHOW defaults to 1 when the field is absent; a present but unparsable string
                // also yields 1, through Int's fallback.
                staged += Section(engine, root, "menus", "menus", e => PosInteropNative.pos_catalog_menu_button(
                    Int(e, "MENUNO"), Str(e, "CAPTION"), Str(e, "IMAGE"), Int(e, "BCOLOR"), Int(e, "FCOLOR"),
                    Str(e, "ACTION"), Str(e, "ACTIONTYPE"), Str(e, "MENUACTION"), Int(e, "NEXTMENU"), Int(e, "POSTYPE"),
                    Int(e, "BUTTONTYPE"), Int(e, "SECURITY"), Int(e, "security_type"), Int(e, "SHOW", 1),
                    Int(e, "xleft"), Int(e, "ytop"), Int(e, "width"), Int(e, "height")));
                // allow_discount defaults to true when absent, and every Bool is passed to the
                // native call as the int 1 or 0.
                staged += Section(engine, root, "menu_items", "menu_items", e => PosInteropNative.pos_catalog_menu_item(
                    Int(e, "item_number"), Str(e, "item_description"), Str(e, "ticket_description"), Str(e, "receipt_description"),
                    Dbl(e, "price"), Int(e, "size_number"), Int(e, "base_number"), Int(e, "product_number"), Int(e, "class_number"),
                    Int(e, "topping_number"), Bool(e, "allow_discount", true) ? 1 : 0, Int(e, "cook_time"),
                    Int(e, "price_level_group"), Int(e, "tax_code"), Int(e, "sort_order"), Str(e, "barcode")));
                // The JSON key "sales_taxes" maps to the native section "taxes". A positive
                // tax_code wins over id, so {"tax_code":0,"id":7} stages code 7.
                staged += Section(engine, root, "sales_taxes", "taxes", e => PosInteropNative.pos_catalog_tax(
                    Int(e, "tax_code") > 0 ? Int(e, "tax_code") : Int(e, "id"), Str(e, "name"), Dbl(e, "rate")));
                staged += Section(engine, root, "pay_types", "pay_types", e => PosInteropNative.pos_catalog_pay_type(
                    Int(e, "pay_type_number"), Str(e, "description"), Bool(e, "ask_for_tips") ? 1 : 0, Str(e, "pay_key"),
                    Bool(e, "accept_card") ? 1 : 0, Int(e, "gline")));
                staged += Section(engine, root, "occasions", "occasions", e => PosInteropNative.pos_catalog_occasion(
                    Int(e, "OCCASION"), Str(e, "OCCDESC"), Int(e, "SHOW", 1), Str(e, "signfield"), Int(e, "Package")));
                staged += Section(engine, root, "cash_formula", "cash_formula", e => PosInteropNative.pos_catalog_cash_formula(
                    Str(e, "cashcd"), Int(e, "cashline"), Str(e, "cashname"), Str(e, "description"), Str(e, "cashcalc"),
                    Int(e, "type"), Int(e, "csseq"), Int(e, "parent"), Str(e, "totals"), Str(e, "maint"), Str(e, "detail"),
                    Str(e, "posovr"), Int(e, "glmaj"), Int(e, "glmin"), Int(e, "glsub")));
                staged += Section(engine, root, "occasion_glines", "occasion_glines", e => PosInteropNative.pos_catalog_occasion_gline(
                    Int(e, "occasion"), Int(e, "meal_time"), Str(e, "cash_code"), Int(e, "cash_line"), Int(e, "type")));
                // code is read as a string, so "12" stages 12, while "A1", "0" or a numeric JSON
                // value falls back to id. The third argument is always 1.
                staged += Section(engine, root, "void_reasons", "void_reasons", e => PosInteropNative.pos_catalog_void_reason(
                    int.TryParse(Str(e, "code"), out var code) && code > 0 ? code : Int(e, "id"), Str(e, "description"), 1));
                staged += Section(engine, root, "roles", "roles", e => PosInteropNative.pos_catalog_role(
                    Int(e, "id"), Str(e, "name"), Bool(e, "can_void") ? 1 : 0, Bool(e, "can_tender") ? 1 : 0,
                    Bool(e, "can_discount") ? 1 : 0, Bool(e, "can_manage_cash") ? 1 : 0, Bool(e, "can_clock_in_out") ? 1 : 0,
                    Bool(e, "can_view_reports") ? 1 : 0, Bool(e, "is_manager") ? 1 : 0, Int(e, "security_level")));
                // The PIN hash, salt and iteration count are passed through exactly as received.
                staged += Section(engine, root, "employees", "employees", e => PosInteropNative.pos_catalog_employee(
                    Int(e, "id"), Str(e, "employee_number"), Str(e, "first_name"), Str(e, "last_name"), Int(e, "role_id"),
                    Str(e, "pin_hash"), Str(e, "pin_salt"), Int(e, "pin_iterations")));
                // rooms carry their tables inline; each table's x/y/width/height is staged as a left/top/right/bottom box
                staged += Section(engine, root, "rooms", "rooms", e => {
                    // The room name is also passed with each of its tables, which ties those
                    // tables to this room.
                    var room = Str(e, "name");
                    int rc = PosInteropNative.pos_catalog_room(room,
                        Int(e, "background_color"), Int(e, "foreground_color"));
                    // A room failure returns its code unchanged, so Section throws and none of
                    // that room's tables are staged.
                    if (rc != PosInteropNative.RcOk) return rc;
                    if (!e.TryGetProperty("tables", out var tables) || tables.ValueKind != JsonValueKind.Array)
                        return 0;
                    foreach (var t in tables.EnumerateArray()) {
                        // Width and height become right and bottom edges: x=10, width=50 gives
                        // left 10 and right 60.
                        int x = Int(t, "x"), y = Int(t, "y");
                        // Only whether seats is positive is passed on, as 1 or 0, not the seat
                        // count itself.
                        rc = PosInteropNative.pos_catalog_table(room, Str(t, "name"),
                            Int(t, "background_color"), Int(t, "foreground_color"),
                            x, y, x + Int(t, "width"), y + Int(t, "height"),
                            Int(t, "seats") > 0 ? 1 : 0);
                        // The first failing table stops the remaining tables, and Section then
                        // raises an error prefixed with "rooms:".
                        if (rc != PosInteropNative.RcOk) return rc;
                    }
                    return 0;
                });

                // config as rows
                if (root.TryGetProperty("settings", out var settings) && settings.ValueKind == JsonValueKind.Object) {
                    // Each config block selects the "settings" section again before writing, so
                    // the blocks do not depend on each other's order.
                    if (PosInteropNative.pos_catalog_section("settings") != PosInteropNative.RcOk) throw new InvalidOperationException(engine.GetLastError());
                    foreach (var p in settings.EnumerateObject()) {
                        // Numbers keep their raw JSON text (2.50 stays "2.50"), booleans become
                        // "1" or "0", and null, arrays or objects become "".
                        var val = p.Value.ValueKind switch {
                            JsonValueKind.String => p.Value.GetString() ?? "",
                            JsonValueKind.Number => p.Value.GetRawText(),
                            JsonValueKind.True => "1",
                            JsonValueKind.False => "0",
                            _ => ""
                        };
                        if (PosInteropNative.pos_catalog_config(p.Name, val) != PosInteropNative.RcOk)
                            throw new InvalidOperationException("settings: " + engine.GetLastError());
                        staged++;
                    }
                }
                if (root.TryGetProperty("receipt", out var receipt) && receipt.ValueKind == JsonValueKind.Object) {
                    if (PosInteropNative.pos_catalog_section("settings") != PosInteropNative.RcOk) throw new InvalidOperationException(engine.GetLastError());
                    foreach (var p in receipt.EnumerateObject()) {
                        // Only string values survive. Any other kind is still written, but as an
                        // empty value.
                        string val = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : "";
                        if (PosInteropNative.pos_catalog_config(p.Name, val) != PosInteropNative.RcOk)
                            throw new InvalidOperationException("receipt: " + engine.GetLastError());
                        staged++;
                    }
                }
                // tips (prompt mode / tip basis / tip percents)
                if (root.TryGetProperty("tips", out var tips) && tips.ValueKind == JsonValueKind.Object) {
                    if (PosInteropNative.pos_catalog_section("settings") != PosInteropNative.RcOk) throw new InvalidOperationException(engine.GetLastError());
                    // Non-numeric entries are dropped, so [15,"18",20.5] becomes "15,20.5". A
                    // missing or non-array percents gives "".
                    string pct = tips.TryGetProperty("percents", out var pcts) && pcts.ValueKind == JsonValueKind.Array
                        ? string.Join(",", pcts.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Number).Select(p => p.GetRawText()))
                        : "";
                    (string key, string val)[] rows = {
                        ("tip_prompt", Str(tips, "prompt")),
                        ("tip_basis", Str(tips, "basis")),
                        ("receipt_tip_percents", pct)
                    };
                    // All three keys are always written when tips is an object, so an absent
                    // prompt or basis stores "".
                    foreach (var (key, val) in rows) {
                        if (PosInteropNative.pos_catalog_config(key, val) != PosInteropNative.RcOk)
                            throw new InvalidOperationException("tips: " + engine.GetLastError());
                        staged++;
                    }
                }
                // tabs (hold amount, given as a number or a string)
                if (root.TryGetProperty("tabs", out var tabs) &&
                    tabs.ValueKind == JsonValueKind.Object && tabs.TryGetProperty("hold_amount", out var hold) &&
                    (hold.ValueKind == JsonValueKind.Number || hold.ValueKind == JsonValueKind.String)) {
                    if (PosInteropNative.pos_catalog_section("settings") != PosInteropNative.RcOk) throw new InvalidOperationException(engine.GetLastError());
                    // The number 25 is stored as "25", and the string "25.00" is stored unchanged.
                    // Any other kind skips the whole block.
                    string val = hold.ValueKind == JsonValueKind.Number ? hold.GetRawText() : (hold.GetString() ?? "");
                    if (PosInteropNative.pos_catalog_config("tab_hold_amount", val) != PosInteropNative.RcOk)
                        throw new InvalidOperationException("tabs: " + engine.GetLastError());
                    staged++;
                }

                // A failed commit is returned directly. The catch block, and its abort, runs only
                // for thrown exceptions.
                if (PosInteropNative.pos_catalog_commit() != PosInteropNative.RcOk) return (false, engine.GetLastError());
                // Produces a message such as "applied 7 (120 rows)", using the staged total.
                return (true, $"applied {version} ({staged} rows)");
            } catch (Exception ex) {
                // Discards everything staged in this batch. The exception message, usually
                // prefixed with the section or block name, becomes the result message.
                PosInteropNative.pos_catalog_abort();
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns the number of rows staged. An absent or non-array key returns 0 without
        /// selecting the section. An empty array still selects the section but stages no rows.
        /// </summary>
        private static int Section(PosEngine engine, JsonElement root, string jsonKey, string section,
            Func<JsonElement, int> stage) {
            if (!root.TryGetProperty(jsonKey, out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
            if (PosInteropNative.pos_catalog_section(section) != PosInteropNative.RcOk) throw new InvalidOperationException(engine.GetLastError());
            int n = 0;
            foreach (var row in arr.EnumerateArray()) {
                // Stops at the first row the lambda reports as failed, and prefixes the native
                // error with the section name for the caller's message.
                if (stage(row) != PosInteropNative.RcOk) throw new InvalidOperationException($"{section}: " + engine.GetLastError());
                n++;
            }
            return n;
        }

        /// <summary>
        /// Only JSON strings are read, so "MENUDESC": 5 or null yields "".
        /// </summary>
        private static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

        /// <summary>
        /// Integers that fit are returned directly. Fractional or out-of-range numbers go through
        /// Math.Round, which rounds 2.5 to 2. Booleans map to 1 or 0, and unparsable strings, null,
        /// arrays or objects return fallback.
        /// </summary>
        private static int Int(JsonElement e, string name, int fallback = 0) {
            if (!e.TryGetProperty(name, out var v)) return fallback;
            return v.ValueKind switch {
                JsonValueKind.Number => v.TryGetInt32(out var i) ? i : (int)Math.Round(v.GetDouble()),
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : fallback,
                _ => fallback
            };
        }

        /// <summary>
        /// Strings are parsed with the invariant culture, so "7.25" reads as 7.25 on any machine
        /// locale. Every failure path returns 0, since there is no fallback parameter.
        /// </summary>
        private static double Dbl(JsonElement e, string name) {
            if (!e.TryGetProperty(name, out var v)) return 0;
            return v.ValueKind switch {
                JsonValueKind.Number => v.GetDouble(),
                JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
                _ => 0
            };
        }

        /// <summary>
        /// Any non-zero number counts as true. Strings such as "true" are not parsed and return
        /// fallback.
        /// </summary>
        private static bool Bool(JsonElement e, string name, bool fallback = false) {
            if (!e.TryGetProperty(name, out var v)) return fallback;
            return v.ValueKind switch {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => v.GetDouble() != 0,
                _ => fallback
            };
        }
    }
}
