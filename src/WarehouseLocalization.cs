/*
 * Gives the mod its display texts by language and checks sign text against them. English and
 * German tables are built in; Initialize clears the shared Tables and Resolved caches and then
 * overlays any valid JSON translations from the data folder. Resolve turns a requested language
 * into a loaded code and caches the result. Text and Format build on it and fall back to English,
 * and then to the key. StartsWithAnyTranslation and TargetKeywords look across every loaded table
 * at once, so a sign written in any loaded language is recognised. Until Initialize runs, only the
 * built-in tables exist and nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BririVel
{
    /// <summary>
    /// Display texts by language code. English ("en") and German ("de") are built in. Further
    /// languages come from flat JSON objects (key -> text) named "&lt;code&gt;.json" in the mod's
    /// data folder; each is checked by TranslationGate against the English table before use. A
    /// key a language lacks falls back to English, and a key English lacks shows as itself.
    /// </summary>
    internal static class WarehouseLocalization
    {
        /// <summary>
        /// English is the reference: the gate compares files against it, only its keys are taken
        /// from a file, and it is the last fallback before the key itself. Adding a key here makes
        /// it expected of every translation file.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["common.auto"] = "AUTO",
            ["request.title"] = "REQUEST",
            ["request.idle"] = "REQUEST: item amount",
            ["request.updating"] = "updating...",
            ["request.target"] = "TARGET",
            ["request.example_item"] = "Wood",
            ["request.error"] = "Error:",
            ["request.error_example"] = "Invalid input, e.g. Wood 20",
            ["request.no_output"] = "No OUT chest found",
            ["request.done"] = "Delivered: {0} x{1}",
            ["request.partial"] = "Partly delivered: {0} {1}/{2}",
            ["request.output_full"] = "OUT full: {0}",
            ["request.busy"] = "Busy, try again: {0}",
            ["request.not_found"] = "Not found: {0}",
            ["request.wildcard_too_many"] = "Too many matches: {0} fits {1} items (max {2})",
            ["request.craft_header"] = "Craft: {0} x{1}",
            ["request.craft_header_level"] = "Craft: {0} level {1} x{2}",
            ["request.craft_unknown"] = "Unknown recipe: {0}",
            ["request.craft_max_level"] = "Level too high: {0} max {1}",
            ["request.craft_in_output"] = "{0}: {1} already in OUT",
            ["request.suggestions"] = "SUGGESTIONS",
            ["request.shown_on_board"] = "Suggestions for {0}: {1} on the board",
            ["request.stock_live"] = "live",
            ["request.stock_unknown"] = "unknown",
            ["request.stock_seen"] = "seen {0}",
            ["shopping.title"] = "SHOPPING LIST",
            ["shopping.fulfilled"] = "All targets reached",
            ["board.warehouse"] = "WAREHOUSE",
            ["board.inactive"] = "INACTIVE",
            ["board.no_input"] = "No IN chest",
            ["board.locked"] = "Warehouse locked",
            ["board.input_unavailable"] = "IN chest unavailable",
            ["board.expand"] = "EXPAND!",
            ["board.no_space"] = "NO SPACE",
            ["board.display_sleeping"] = "Display sleeping",
            ["board.wake"] = "Wakes within {0} m",
            ["board.chests"] = "CHESTS",
            ["board.sleep_word"] = "SLEEP",
            ["board.deposited"] = "DEPOSITED",
            ["board.since_visit"] = "SINCE LAST VISIT",
            ["board.page"] = "PAGE",
            ["board.stock"] = "STOCK",
            ["board.no_matches"] = "no matches",
            ["board.positions"] = "ENTRIES",
            ["info.free"] = "Free:",
            ["info.empty_reserved"] = "Empty reserved:",
            ["info.occupied"] = "Occupied:",
            ["network.active"] = "NETWORK",
            ["network.local"] = "LOCAL",
            ["network.warehouses"] = "Warehouses",
            ["network.chests_world"] = "Chests (world)",
            ["network.stock_world"] = "Stock (world)",
            ["network.types_world"] = "Item types (world)",
            ["network.statistics"] = "NETWORK STATS",
            ["help.title"] = "WAREHOUSE HELP",
            ["help.in"] = "IN: put items in here",
            ["help.req"] = "REQ: item amount, e.g. Wood 20",
            ["help.out"] = "OUT: requested items",
            ["help.board"] = "BOARD: stock display",
            ["stats.title"] = "STATISTICS",
            ["stats.days_short"] = "DAYS",
            ["stats.sleep_word"] = "STATS",
            ["stats.period"] = "PERIOD",
            ["stats.days"] = "{0} days",
            ["stats.today"] = "Today",
            ["stats.tracked_since"] = "SINCE",
            ["stats.input"] = "Input",
            ["stats.output"] = "Output",
            ["stats.balance"] = "Balance",
            ["stats.per_day"] = "Moved",
            ["stats.top_input"] = "Top input",
            ["stats.top_output"] = "Top output",
            ["stats.current"] = "Stock now",
            ["stats.item_types"] = "Item types",
            ["stats.chests_now"] = "Chests in use",
            ["stats.avg_use"] = "Usage",
            ["stats.ratio"] = "In/out ratio",
            ["stats.days_tracked"] = "Days tracked",
            ["stats.previous"] = "Previous",
            ["stats.rising"] = "Rising",
            ["stats.falling"] = "Falling",
            ["stats.empty_first"] = "Empty first",
            ["stats.eta"] = "Empty in",
            ["stats.input_change"] = "Input change",
            ["stats.output_change"] = "Output change",
            ["stats.chest_trend"] = "Chest trend",
            ["stats.week"] = "week",
            ["stats.full_in"] = "Full in",
            ["stats.not_enough"] = "Too little data",
            ["stats.confidence"] = "Data basis",
            ["stats.net_day"] = "Net / day",
            ["stats.busy_in"] = "Busiest input",
            ["stats.busy_out"] = "Busiest output",
            ["stats.date"] = "Date",
            ["stats.peak"] = "Peak stock",
            ["stats.low"] = "Lowest stock",
            ["stats.amount"] = "Amount",
            ["stats.new"] = "new",
            ["stats.control"] = "CONTROL",
            ["stats.manual"] = "MANUAL",
            ["stats.auto_in"] = "AUTO in {0} s",
            ["stats.page_1"] = "Overview",
            ["stats.page_2"] = "Compare",
            ["stats.page_3"] = "Trend",
            ["stats.page_4"] = "Records",
        };

        /// <summary>
        /// Uses the same keys as English. A de.json file is overlaid on a copy, so this dictionary
        /// itself is never changed.
        /// </summary>
        static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["common.auto"] = "AUTO",
            ["request.title"] = "ANFORDERUNG",
            ["request.idle"] = "ANFORDERUNG: Artikel Menge",
            ["request.updating"] = "wird aktualisiert...",
            ["request.target"] = "ZIEL",
            ["request.example_item"] = "Holz",
            ["request.error"] = "Fehler:",
            ["request.error_example"] = "Ungültige Eingabe, z. B. Holz 20",
            ["request.no_output"] = "Keine OUT-Kiste gefunden",
            ["request.done"] = "Geliefert: {0} x{1}",
            ["request.partial"] = "Teilweise geliefert: {0} {1}/{2}",
            ["request.output_full"] = "OUT voll: {0}",
            ["request.busy"] = "Belegt, erneut versuchen: {0}",
            ["request.not_found"] = "Nicht gefunden: {0}",
            ["request.wildcard_too_many"] = "Zu viele Treffer: {0} passt auf {1} Artikel (max. {2})",
            ["request.craft_header"] = "Herstellen: {0} x{1}",
            ["request.craft_header_level"] = "Herstellen: {0} Stufe {1} x{2}",
            ["request.craft_unknown"] = "Unbekanntes Rezept: {0}",
            ["request.craft_max_level"] = "Stufe zu hoch: {0} max. {1}",
            ["request.craft_in_output"] = "{0}: {1} bereits in OUT",
            ["request.suggestions"] = "VORSCHLÄGE",
            ["request.shown_on_board"] = "Vorschläge für {0}: {1} auf der Tafel",
            ["request.stock_live"] = "aktuell",
            ["request.stock_unknown"] = "unbekannt",
            ["request.stock_seen"] = "Stand {0}",
            ["shopping.title"] = "EINKAUFSLISTE",
            ["shopping.fulfilled"] = "Alle Ziele erreicht",
            ["board.warehouse"] = "LAGER",
            ["board.inactive"] = "INAKTIV",
            ["board.no_input"] = "Keine IN-Kiste",
            ["board.locked"] = "Lager gesperrt",
            ["board.input_unavailable"] = "IN-Kiste nicht verfügbar",
            ["board.expand"] = "ERWEITERN!",
            ["board.no_space"] = "KEIN PLATZ",
            ["board.display_sleeping"] = "Anzeige schläft",
            ["board.wake"] = "Weckt bei {0} m",
            ["board.chests"] = "KISTEN",
            ["board.sleep_word"] = "SCHLAF",
            ["board.deposited"] = "EINGELAGERT",
            ["board.since_visit"] = "SEIT LETZTEM BESUCH",
            ["board.page"] = "SEITE",
            ["board.stock"] = "BESTAND",
            ["board.no_matches"] = "keine Treffer",
            ["board.positions"] = "POSITIONEN",
            ["info.free"] = "Frei:",
            ["info.empty_reserved"] = "Leer reserviert:",
            ["info.occupied"] = "Belegt:",
            ["network.active"] = "NETZWERK",
            ["network.local"] = "LOKAL",
            ["network.warehouses"] = "Lager",
            ["network.chests_world"] = "Kisten (Welt)",
            ["network.stock_world"] = "Bestand (Welt)",
            ["network.types_world"] = "Sorten (Welt)",
            ["network.statistics"] = "NETZWERK-STATISTIK",
            ["help.title"] = "LAGER HILFE",
            ["help.in"] = "IN: Gegenstände hier einlegen",
            ["help.req"] = "REQ: Artikel Menge, z. B. Holz 20",
            ["help.out"] = "OUT: angeforderte Gegenstände",
            ["help.board"] = "BOARD: Bestandsanzeige",
            ["stats.title"] = "STATISTIK",
            ["stats.days_short"] = "TAGE",
            ["stats.sleep_word"] = "STATISTIK",
            ["stats.period"] = "ZEITRAUM",
            ["stats.days"] = "{0} Tage",
            ["stats.today"] = "Heute",
            ["stats.tracked_since"] = "SEIT",
            ["stats.input"] = "Eingang",
            ["stats.output"] = "Ausgang",
            ["stats.balance"] = "Bilanz",
            ["stats.per_day"] = "Bewegt",
            ["stats.top_input"] = "Top-Eingang",
            ["stats.top_output"] = "Top-Ausgang",
            ["stats.current"] = "Bestand jetzt",
            ["stats.item_types"] = "Sorten",
            ["stats.chests_now"] = "Kisten belegt",
            ["stats.avg_use"] = "Auslastung",
            ["stats.ratio"] = "Verhältnis E/A",
            ["stats.days_tracked"] = "Erfasste Tage",
            ["stats.previous"] = "Vorher",
            ["stats.rising"] = "Steigend",
            ["stats.falling"] = "Fallend",
            ["stats.empty_first"] = "Zuerst leer",
            ["stats.eta"] = "Leer in",
            ["stats.input_change"] = "Eingang Änderung",
            ["stats.output_change"] = "Ausgang Änderung",
            ["stats.chest_trend"] = "Kistentrend",
            ["stats.week"] = "Woche",
            ["stats.full_in"] = "Voll in",
            ["stats.not_enough"] = "Zu wenig Daten",
            ["stats.confidence"] = "Datenbasis",
            ["stats.net_day"] = "Netto / Tag",
            ["stats.busy_in"] = "Stärkster Eingang",
            ["stats.busy_out"] = "Stärkster Ausgang",
            ["stats.date"] = "Datum",
            ["stats.peak"] = "Höchster Bestand",
            ["stats.low"] = "Tiefster Bestand",
            ["stats.amount"] = "Menge",
            ["stats.new"] = "neu",
            ["stats.control"] = "STEUERUNG",
            ["stats.manual"] = "MANUELL",
            ["stats.auto_in"] = "AUTO in {0} s",
            ["stats.page_1"] = "Übersicht",
            ["stats.page_2"] = "Vergleich",
            ["stats.page_3"] = "Prognose",
            ["stats.page_4"] = "Rekorde",
        };

        /// <summary>
        /// Same pattern as TranslationGate's, so a template's fixed prefix ends where the gate sees
        /// the first placeholder.
        /// </summary>
        static readonly Regex Placeholder = new Regex(@"\{[0-9]+(?:,[^{}]+)?(?::[^{}]+)?\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Language code to table. English comes first, so lookups over all languages try it
        /// first. Initialize rebuilds the external entries.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Tables = NewTables();
        /// <summary>
        /// Requested language text to resolved code, so each setting or LANG= value is worked out
        /// (and an unknown one logged) once.
        /// </summary>
        static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Stays null until Initialize runs, and until then Log does nothing.
        /// </summary>
        static Action<string> _log;

        /// <summary>
        /// Language codes are matched ignoring case, so "DE" finds "de". Keys within a table are
        /// matched exactly. Every call puts the same two built-in dictionaries back.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> NewTables() =>
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase) { ["en"] = English, ["de"] = German };

        static string DataDirectory => Path.Combine(BepInEx.Paths.ConfigPath, "BririVelPlus");

        /// <summary>
        /// Loads the external translations from the data folder. Only files named by a valid
        /// language code whose placeholders agree with English are used; the gate's findings are
        /// written to log. Calling it again reloads them.
        /// </summary>
        internal static void Initialize(Action<string> log)
        {
            // Tables are cleared in place and refilled, so a file deleted since the last call
            // disappears. Resolved is cleared because a code may now resolve differently: "fr"
            // gave "en" before fr.json was loaded.
            _log = log;
            Tables.Clear();
            foreach (var pair in NewTables()) Tables[pair.Key] = pair.Value;
            Resolved.Clear();
            string folder = null;
            string[] files;
            // If the folder cannot be listed, only the built-in languages stay and the failure is
            // logged. If DataDirectory itself throws, folder stays null.
            try { folder = DataDirectory; files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>(); }
            catch (Exception ex) { Log("Could not list translations in " + (folder ?? "the data folder") + ": " + ex.Message); files = Array.Empty<string>(); }
            // Files load in case-insensitive name order. Two files that give the same code, such
            // as pt_BR.json and pt-BR.json, are both applied, and the later one overlays the texts
            // of the earlier.
            var loaded = files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(LoadTranslation).Where(code => code != null).ToList();
            Log("Localization: built in en, de; external translations from " + folder + ": "
                + (loaded.Count == 0 ? "none" : string.Join(", ", loaded)) + ".");
        }

        /// <summary>
        /// Returns the language code when the file was taken into use, otherwise null.
        /// </summary>
        static string LoadTranslation(string file)
        {
            string name = Path.GetFileName(file);
            // The code is normalised from the file name: "pt_BR.json" becomes "pt-br".
            string code = Path.GetFileNameWithoutExtension(file).Trim().Replace('_', '-').ToLowerInvariant();
            if (!TranslationGate.IsValidLanguageCode(code))
            {
                Log($"Translation '{name}' skipped: the file name is not a language code such as 'fr.json'.");
                return null;
            }
            var supplied = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                // The root must be a single JSON object; an array or a string is rejected as a
                // whole.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    Log($"Translation '{name}' skipped: it must be one JSON object of key/text pairs.");
                    return null;
                }
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.String) supplied[property.Name] = property.Value.GetString();
                    else Log($"Translation '{name}': '{property.Name}' is not a text and is ignored.");
            }
            catch (Exception ex)
            {
                // Unreadable files and malformed JSON skip only this file.
                Log($"Translation '{name}' skipped: {ex.Message}");
                return null;
            }
            // Missing and unknown keys are only logged. Only a placeholder mismatch, reported
            // through IsValid, rejects the whole file.
            TranslationGate.Report report = TranslationGate.Validate(English, supplied);
            if (report.Missing.Count > 0)
                Log($"Translation '{code}': {report.Missing.Count} key(s) missing, English is shown for them: {string.Join(", ", report.Missing)}.");
            if (report.Unknown.Count > 0)
                Log($"Translation '{code}': {report.Unknown.Count} unknown key(s) ignored: {string.Join(", ", report.Unknown)}.");
            if (!report.IsValid)
            {
                Log($"Translation '{code}' rejected: placeholders differ from English in {string.Join(", ", report.InvalidPlaceholders)}.");
                return null;
            }
            // A file for a built-in language overrides single texts; the rest stay built in.
            var table = Tables.TryGetValue(code, out var builtIn)
                ? new Dictionary<string, string>(builtIn, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            int used = 0;
            foreach (var pair in supplied)
                if (English.ContainsKey(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value)) { table[pair.Key] = pair.Value; used++; }
            Tables[code] = table;
            Log($"Translation '{code}' loaded from {file}: {used} text(s).");
            return code;
        }

        static void Log(string message) => _log?.Invoke(message);

        /// <summary>
        /// Gives the code of a loaded language: "English"/"Englisch"/"en" give "en",
        /// "German"/"Deutsch"/"de" give "de", a loaded external code gives itself, and a regional
        /// code falls back to its language ("de-AT" gives "de"). Anything else gives "en".
        /// </summary>
        internal static string Resolve(string language)
        {
            // Null, empty or whitespace requests become the empty key, which resolves to "en"
            // without a log message.
            string requested = (language ?? string.Empty).Trim();
            // The cache is keyed by the trimmed text and compared exactly, so "Deutsch" and
            // "deutsch" are cached separately, though both give "de".
            if (Resolved.TryGetValue(requested, out string code)) return code;
            string value = requested.Replace('_', '-').ToLowerInvariant();
            code = value switch
            {
                "english" or "englisch" => "en",
                "german" or "deutsch" => "de",
                _ => value,
            };
            if (!Tables.ContainsKey(code))
            {
                // Only the part before the first dash is tried. "de_AT" becomes "de-at", which is
                // not loaded, so "de" is used. A text starting with a dash, such as "-de", has no
                // primary part and falls to "en".
                int dash = code.IndexOf('-');
                string primary = dash > 0 ? code.Substring(0, dash) : null;
                if (primary != null && Tables.ContainsKey(primary)) code = primary;
                else
                {
                    // The message is written once per distinct request, because the result is
                    // cached below.
                    if (requested.Length > 0) Log($"Language '{requested}' is not available; English is used.");
                    code = "en";
                }
            }
            Resolved[requested] = code;
            return code;
        }

        /// <summary>
        /// A key missing or blank in the language falls back to English, then to the key.
        /// </summary>
        internal static string Text(string language, string key)
        {
            // An empty or null key gives an empty string without a lookup.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // For example, if fr.json lacks stats.new, Text("fr", "stats.new") gives "new", and an
            // unknown key such as "no.such" comes back as "no.such".
            if (Tables.TryGetValue(Resolve(language), out var table) && table.TryGetValue(key, out string text) && !string.IsNullOrWhiteSpace(text))
                return text;
            return English.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>
        /// Numbers format in the invariant culture. A translation whose braces break string.Format
        /// falls back to the English template.
        /// </summary>
        internal static string Format(string language, string key, params object[] args)
        {
            // The invariant culture prints 1.5 as "1.5" whatever the server's locale.
            try { return string.Format(CultureInfo.InvariantCulture, Text(language, key), args); }
            catch (FormatException)
            {
                // Only FormatException is caught, and only the translated text's failure is
                // handled here. A key English lacks is returned unformatted.
                return English.TryGetValue(key ?? string.Empty, out string text) ? string.Format(CultureInfo.InvariantCulture, text, args) : key;
            }
        }

        /// <summary>
        /// The target-stock keyword of every loaded language ("TARGET", "ZIEL", ...), English first.
        /// </summary>
        internal static IEnumerable<string> TargetKeywords() =>
            Tables.Values.Select(table => table.TryGetValue("request.target", out string keyword) ? keyword : null)
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// True when text begins, ignoring case and leading whitespace, with the fixed part of one
        /// of the keys' texts in any loaded language, that is the text before its first
        /// placeholder. A text that starts with a placeholder has no fixed part and never matches.
        /// </summary>
        internal static bool StartsWithAnyTranslation(string text, params string[] keys)
        {
            // Only the start of the text is trimmed, while each prefix is trimmed on both ends.
            string value = (text ?? string.Empty).TrimStart();
            if (value.Length == 0 || keys == null) return false;
            foreach (var table in Tables.Values)
                foreach (string key in keys)
                {
                    if (key == null || !table.TryGetValue(key, out string template) || template == null) continue;
                    Match placeholder = Placeholder.Match(template);
                    // For request.done, "Delivered: {0} x{1}" gives the prefix "Delivered:", so "
                    // delivered: Wood x20" matches. The pattern also ends the prefix at {1,5} or
                    // {0:F2}. A template with no placeholder is used whole.
                    string prefix = (placeholder.Success ? template.Substring(0, placeholder.Index) : template).Trim();
                    // request.craft_in_output starts with {0}, so its prefix is empty and it is
                    // skipped.
                    if (prefix.Length > 0 && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
            return false;
        }
    }
}
