/*
 * Handles warehouse sign requests: it resolves a craft query to one target recipe and pulls each
 * ingredient into the output inventory, expands wildcard requests into separate per-item pulls,
 * parses and serializes target lists, writes prompt and status text to signs, and keeps a help
 * sign beside an input sign. For each ingredient, ProcessCraftRequest counts what already sits in
 * the output, subtracts what earlier calls sharing the same `reserved` map have claimed, and asks
 * ProcessSingleRequest only for the shortfall. When stock is still short, it refreshes the world
 * and appends remote locations. EnsureHelpSign keeps state in `_signs` and `_helpPendingAt` and
 * only places a new sign on a call at least five seconds after its first miss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.CraftingStations;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using ServersideQoL.Utilities;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Debug = UnityEngine.Debug;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Builds a multi-line reply: a header, then one line per ingredient. `reserved` accumulates
    /// need per item name across calls that share it, so one output stack is not counted twice.
    /// Example: two calls each needing 10 Wood with 15 Wood in output; the first sees already 15
    /// and is satisfied, the second sees max(0, 15 - 10) = 5 and requests the missing 5.
    /// </summary>
    private string ProcessCraftRequest(
        string id, string language,
        string query, int count, int level, IInventory output,
        List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry,
        WarehouseStatsHistory stats, ref int moves,
        Action readWorld,
        List<WarehouseNode> network, List<ServersideQoLZDO> containers,
        float markerRange2,
        Dictionary<string, int> reserved)
    {
        var normalized = Normalize(query);
        LoadGermanNames();
        var targets = CraftTargets();
        CraftTarget? target;
        // Wildcard path: every alias is tested against an anchored regex, matches are grouped by
        // Token keeping the lowest Priority per token, and exactly one token must remain.
        if (query.IndexOf('*') >= 0)
        {
            var regex = WildcardPattern(query);
            var wildcardMatches = targets
                .Where(t => t.Aliases.Any(alias => regex.IsMatch(alias)))
                .GroupBy(t => t.Token)
                .Select(g => g.OrderBy(t => t.Priority).First())
                .ToList();
            if (wildcardMatches.Count != 1)
            {
                // Ambiguous or empty wildcard result: the reply lists at most four distinct
                // display names, or only the unknown message when nothing matched.
                var names = wildcardMatches.Select(t => t.DisplayName(language))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(4).ToList();
                var first = WarehouseLocalization.Format(language, "request.craft_unknown", query);
                return names.Count == 0 ? first : first + "\n" + string.Join(" | ", names);
            }
            target = wildcardMatches[0];
        }
        else
        {
            // Exact path: the normalized query must equal an alias; when several targets share it,
            // the lowest Priority wins.
            target = targets.Where(t => t.Aliases.Contains(normalized)).OrderBy(t => t.Priority).FirstOrDefault();
        }
        // Fuzzy fallback for plain queries of at least five normalized characters, using each
        // target's closest alias within edit distance 2.
        if (target == null && normalized.Length >= 5 && query.IndexOf('*') < 0)
        {
            var scored = targets
                .Select(t => new { Target = t, Distance = t.Aliases.Min(alias => LevenshteinDistance(alias, normalized)) })
                .Where(candidate => candidate.Distance <= 2)
                .OrderBy(candidate => candidate.Distance)
                .ThenBy(candidate => candidate.Target.Priority)
                .ToList();
            // Accepted only when the best distance is unique: distances [1, 1] are ambiguous and
            // rejected, while [1, 2] picks the first.
            if (scored.Count > 0 && (scored.Count == 1 || scored[1].Distance > scored[0].Distance))
            {
                target = scored[0].Target;
            }
        }
        if (target == null)
        {
            var first = WarehouseLocalization.Format(language, "request.craft_unknown", query);
            // Suggestions use substring containment, need at least three normalized characters,
            // and show up to three sorted names.
            var suggestions = targets.Where(t => normalized.Length >= 3 && t.Aliases.Any(alias => alias.Contains(normalized)))
                .Select(t => t.DisplayName(language)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            return suggestions.Count == 0 ? first : first + "\n" + string.Join(" | ", suggestions);
        }

        var name = target.DisplayName(language);
        var levelCap = target.MaxLevel;
        // A level above MaxLevel is rejected before any items move.
        if (level > levelCap)
        {
            return WarehouseLocalization.Format(language, "request.craft_max_level", name, levelCap);
        }

        var recipe = target.Recipe;
        // Drops requirements with no item, upgrader-only resources and those needing zero at this
        // level.
        var resources = target.Resources.Where(requirement => requirement?.m_resItem != null && !requirement.m_upgraderResource && (requirement.GetAmount(level) > 0)).ToList();
        // Alternative ingredients (Mead base water, for example) are listed as
        // several configured requirements, but Valheim consumes exactly one of
        // them. Search the full source set and request only the configured
        // fallback which is actually available.
        if (recipe != null && recipe.m_requireOnlyOneIngredient && resources.Count > 1)
        {
            // Picks the first alternative whose stock across stores plus output covers amount ×
            // count; if none does, the first listed requirement is used.
            var available = resources.FirstOrDefault(requirement => StockFor(stores, registry, output, requirement.m_resItem!.name) >= requirement.GetAmount(level) * count);
            resources = new List<Piece.Requirement> { available ?? resources[0] };
        }

        var result = new List<string>
        {
            level > 1
                ? WarehouseLocalization.Format(language, "request.craft_header_level", name, level, count)
                : WarehouseLocalization.Format(language, "request.craft_header", name, count)
        };
        foreach (var resource in resources)
        {
            var itemName = resource.m_resItem!.name;
            // Multiplied as long and capped at 10000 so large counts cannot overflow int: 50 per
            // craft × 500 gives 25000, capped to 10000.
            var need = (int)Math.Min(10000L, (long)resource.GetAmount(level) * count);
            // `previous` is 0 when the item has no reservation yet.
            reserved.TryGetValue(itemName, out var previous);
            var already = Math.Max(0,
            output.Items.Where(item => item != null && item.m_stack > 0 && ItemMatchesQuery(item, itemName)).Sum(item => item.m_stack) - previous);
            // The reservation grows even when the output already covers the need, so later
            // ingredients and requests see it.
            reserved[itemName] = previous + need;
            var missing = need - already;
            if (missing <= 0)
            {
                result.Add(WarehouseLocalization.Format(language, "request.craft_in_output", LocalizedItemName(resource.m_resItem!.m_itemData, language), need));
                continue;
            }

            // `delivered` reports how much actually moved, which decides whether remote stock is
            // searched.
            var message = ProcessSingleRequest(id, language, itemName, missing, output, stores, registry, stats, ref moves, out var delivered);
            // When the local stock falls short, name the other places holding it.
            if (delivered < missing)
            {
                // `readWorld` runs only on a shortfall, before FindRemoteStock reads `network` and
                // `containers`.
                readWorld();
                var remote = FindRemoteStock(id, itemName, network, containers, markerRange2, registry);
                if (remote.Count > 0)
                {
                    message += " (" + string.Join(" | ", remote) + ")";
                }
            }
            result.Add(message);
        }

        Logger.LogInfo($"Warehouse '{id}': craft request '{query}' (level {level}, x{count}) resolved to '{target.Name}' with {resources.Count} ingredient(s).");
        return string.Join("\n", result);
    }

    /// <summary>
    /// Sums matching stacks over every store whose inventory resolves plus the output; stores with
    /// no inventory are skipped.
    /// </summary>
    private int StockFor(List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry,
        IInventory output, string query)
    {
        return stores.Select(store => InventoryFor(registry, store)).Concat(new[] { output })
            .Where(inventory => inventory != null).SelectMany(inventory => inventory!.Items)
            .Where(item => item is { m_stack: > 0 } && ItemMatchesQuery(item, query)).Sum(item => item.m_stack);
    }

    /// <summary>
    /// Collects distinct names of items in the stores (not the output) whose aliases match the
    /// pattern, refuses zero or more than MaxWildcardItems names, then requests `amount` of each
    /// name separately; per-item replies are joined by newlines.
    /// </summary>
    private string ProcessWildcardRequest(
        string id, string language,
        string payload, IInventory output,
        List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry,
        WarehouseStatsHistory stats, ref int moves)
    {
        if (!TryParseWildcardRequest(payload, out var pattern, out var display, out var amount))
            return WarehouseLocalization.Text(language, "request.error_example");

        var names = stores.SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
            .Where(item => item is { m_stack: > 0 } && ItemAliases(item).Any(alias => pattern.IsMatch(Normalize(alias))))
            .Select(item => ItemName(item))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (names.Count == 0)
            return WarehouseLocalization.Format(language, "request.not_found", display);
        if (names.Count > MaxWildcardItems)
            return WarehouseLocalization.Format(language, "request.wildcard_too_many", display, names.Count, MaxWildcardItems);

        var result = new List<string>();
        foreach (var name in names)
        {
            result.Add(ProcessSingleRequest(id, language, name, amount, output, stores, registry, stats, ref moves, out _));
        }

        Logger.LogInfo($"Warehouse '{id}': wildcard request '{display}' matched {names.Count} item(s): {string.Join(", ", names)}.");
        return string.Join("\n", result);
    }

    internal static bool TryParseWildcardRequest(string payload, out Regex pattern, out string display, out int amount)
    {
        pattern = null!;
        display = string.Empty;
        amount = 1;
        // Only the first line counts; carriage returns are removed first so CRLF input splits
        // cleanly.
        var first = payload.Replace("\r", string.Empty).Split('\n')[0].Trim();
        // The item part must contain '*'; an optional trailing count with optional x follows
        // whitespace. "*wood* x50" gives item "*wood*" and amount 50; "*wood*" keeps amount 1.
        var match = Regex.Match(first, @"^(?<item>.*?\*.*?)(?:\s+(?:x)?(?<amount>\d+))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
            return false;
        // NumberStyles.None rejects signs and separators; amounts outside 1..10000 fail the parse.
        if (match.Groups["amount"].Success && (!int.TryParse(match.Groups["amount"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > 10000))
            return false;
        display = match.Groups["item"].Value.Trim();
        pattern = WildcardPattern(display);
        return display.Length > 0;
    }

    /// <summary>
    /// Each segment between '*' is normalized and escaped, then joined with ".*" and anchored, so
    /// "iron*" matches any normalized alias starting with the normalized form of "iron". The regex
    /// has no IgnoreCase, so case handling rests on Normalize.
    /// </summary>
    internal static Regex WildcardPattern(string text)
    {
        var parts = (text ?? string.Empty).Split('*').Select(part => Regex.Escape(Normalize(part)));
        return new Regex("^" + string.Join(".*", parts) + "$", RegexOptions.CultureInvariant);
    }

    // Request status/help replies are also text written by this processor, so
    // they must not be mistaken for a new request.
    internal static bool IsStatus(string payload) => WarehouseLocalization.StartsWithAnyTranslation(payload,
        "request.done", "request.partial", "request.output_full", "request.busy", "request.not_found", "request.wildcard_too_many",
        "request.craft_header", "request.craft_header_level", "request.craft_unknown", "request.craft_max_level",
        "request.error", "request.error_example", "request.suggestions", "request.shown_on_board");

    // The board's normal message is a prompt, not a request. Supporting all
    // shipped languages avoids treating a localized prompt as new input, while
    // a plain REQ also counts as a prompt.
    internal static bool IsRequestPrompt(string payload)
    {
        // Null input becomes empty; "REQ" alone or followed by a newline is a prompt.
        var value = (payload ?? string.Empty).Trim();
        return WarehouseLocalization.StartsWithAnyTranslation(value, "request.idle", "request.title") ||
               value.Equals("REQ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("REQ\n", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With no stored targets, shows the idle prompt with two example lines; otherwise shows the
    /// title and an updating notice.
    /// </summary>
    private static void WriteRequestPrompt(ServersideQoLZDO sign, string id, string language)
    {
        var targets = sign.ZDO.GetString(RequestTargetsKey, string.Empty);
        var example = WarehouseLocalization.Text(language, "request.example_item");
        var text = string.IsNullOrWhiteSpace(targets)
            ? "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.idle") + "\n<color=white>" + example + " 100\n" +
              WarehouseLocalization.Text(language, "request.target") + " " + example + " 1000"
            : "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.title") + "\n<color=white>" +
              WarehouseLocalization.Text(language, "request.updating");
        WriteRequestText(sign, text);
    }

    /// <summary>
    /// The plain rendered text is always stored, but the sign text is only rewritten, and ownership
    /// only claimed, when it differs, so unchanged text causes no sign update.
    /// </summary>
    private static void WriteRequestText(ServersideQoLZDO sign, string text)
    {
        var rendered = PlainText(text).Trim();
        sign.ZDO.Set(RequestRenderedTextKey, rendered);
        if (!string.Equals(sign.Vars.GetText(), text, StringComparison.Ordinal))
        {
            if (!sign.IsOwnerOrUnassigned())
                sign.ClaimOwnership();
            sign.Vars.SetText(text);
        }
    }

    /// <summary>
    /// Unlike WriteRequestText, always claims ownership if needed and rewrites the text.
    /// </summary>
    private static void WriteStatus(string id, ServersideQoLZDO sign, string status)
    {
        if (!sign.IsOwnerOrUnassigned())
            sign.ClaimOwnership();
        var text = "<color=white>" + status;
        sign.ZDO.Set(RequestRenderedTextKey, PlainText(text).Trim());
        sign.Vars.SetText(text);
    }

    /// <summary>
    /// Entries split on commas, semicolons and line breaks, at most 20 are read, and one
    /// unparseable entry fails the whole parse; keys compare case-insensitively, and an empty
    /// result returns false.
    /// </summary>
    internal static bool TryParseTargets(string payload, out Dictionary<string, int> targets)
    {
        targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in (payload ?? string.Empty).Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(entry => entry.Trim()).Where(entry => entry.Length > 0).Take(20))
        {
            if (!TryParseRequest(raw, out var item, out var amount)) return false;
            targets[item] = amount; // Duplicate item lines mean latest instruction wins.
        }
        return targets.Count > 0;
    }

    /// <summary>
    /// One "item&lt;TAB&gt;amount" line per target, formatted with the invariant culture, which
    /// DeserializeTargets reads back.
    /// </summary>
    private static string SerializeTargets(Dictionary<string, int> targets) =>
        string.Join("\n", targets.Select(target => target.Key + "\t" + target.Value.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Lines without exactly two tab-separated parts, or with a non-positive or unparseable amount,
    /// are skipped.
    /// </summary>
    internal static Dictionary<string, int> DeserializeTargets(string value)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (value ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t');
            if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && amount > 0)
                result[parts[0]] = amount;
        }
        return result;
    }

    private void EnsureHelpSign(ServersideQoLZDO inputSign, string id, string language)
    {
        // The input sign always records which warehouse it serves, even when no help sign exists
        // yet.
        inputSign.ZDO.Set(HelpWarehouseKey, id);

        var group = inputSign.ZDO.GetString(HelpGroupKey);
        if (string.IsNullOrWhiteSpace(group))
        {
            // Join the nearest help sign's group, or start a new one.
            group = NearbyHelpSigns(inputSign).FirstOrDefault()?.GetString(HelpGroupKey) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(group)) group = Guid.NewGuid().ToString("N");
            inputSign.ZDO.Set(HelpGroupKey, group);
        }

        // The help sign for this group is looked up among the processor's known signs.
        var existing = _signs.FirstOrDefault(sign => sign.ZDO.GetBool(HelpChildKey) && sign.ZDO.GetString(HelpGroupKey) == group);
        var helpText = "<size=70%><color=#80ffff>" + WarehouseLocalization.Text(language, "help.title") +
                       "\n<color=white>" + WarehouseLocalization.Text(language, "help.in") + "\n" +
                       WarehouseLocalization.Text(language, "help.req") + "\n" +
                       WarehouseLocalization.Text(language, "help.out") + "\n" +
                       WarehouseLocalization.Text(language, "help.board");
        if (existing != null)
        {
            // Independent creation attempts can race; remove nearby duplicates.
            const float helpRange2 = HelpSignRange * HelpSignRange;
            // Duplicates are any other warehouse-placed help signs within HelpSignRange of the
            // input sign, whatever their group; ToList materializes them before `_signs` is
            // modified.
            foreach (var duplicate in _signs.Where(sign => !ReferenceEquals(sign, existing) && PlacedByWarehouse(sign) && sign.ZDO.GetBool(HelpChildKey) &&
                                                           Distance2(sign, inputSign) <= helpRange2).ToList())
            {
                _signs.Remove(duplicate);
                duplicate.Destroy();
                Logger.LogInfo($"Warehouse '{id}': removed duplicate automatic help sign.");
            }
            // The surviving sign is re-pointed at this warehouse and the pending timer cleared.
            existing.ZDO.Set(HelpWarehouseKey, id);
            _helpPendingAt.Remove(inputSign);
            var vars = existing.Vars;
            // Text is rewritten only when it differs, avoiding needless ownership claims.
            if (!string.Equals(vars.GetText(), helpText, StringComparison.Ordinal))
            {
                if (!existing.IsOwnerOrUnassigned()) existing.ClaimOwnership();
                vars = existing.Vars;
                vars.SetText(helpText);
            }
            return;
        }

        // Wait a few seconds before creating a help sign, in case an existing
        // one has not been loaded yet.
        if (!_helpPendingAt.TryGetValue(inputSign, out var firstMiss))
        {
            // First miss only starts the timer; creation happens on a later call.
            _helpPendingAt[inputSign] = WarehouseClock.UtcNow;
            return;
        }
        // Five seconds from the first miss must pass before a sign is placed.
        if ((WarehouseClock.UtcNow - firstMiss).TotalSeconds < 5) return;

        // A nearby help sign that turned up meanwhile lends its group instead.
        var nearby = NearbyHelpSigns(inputSign).FirstOrDefault();
        if (nearby != null)
        {
            // Adopting the nearby group ends this attempt without placing a sign.
            inputSign.ZDO.Set(HelpGroupKey, nearby.GetString(HelpGroupKey));
            _helpPendingAt.Remove(inputSign);
            return;
        }

        var faceRotation = inputSign.ZDO.GetRotation();
        // Placed 1.2 m along the input sign's rotated x axis, with the same facing.
        var worldPosition = inputSign.ZDO.GetPosition() + faceRotation * new Vector3(1.20f, 0f, 0f);
        var help = PlacePiece(worldPosition, Prefabs.Sign, faceRotation, CreatorMarkers.Restore);
        if (help == null) return;
        // The placed sign is marked removable.
        help.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
        help.ZDO.Set(HelpGroupKey, group);
        help.ZDO.Set(HelpChildKey, true);
        help.ZDO.Set(HelpWarehouseKey, id);
        var helpVars = help.Vars;
        helpVars.SetText(helpText);
        // The Destroyed handler is attached only when the sign is newly added, so it is not
        // registered twice.
        if (_signs.Add(help))
            help.Destroyed += destroyed => _signs.Remove(destroyed);
        _helpPendingAt.Remove(inputSign);
        Logger.LogInfo($"Warehouse '{id}': created automatic help sign left of IN marker.");
    }

    /// <summary>
    /// Returns raw ZDOs rather than wrappers, and only those flagged as help signs with a non-empty
    /// group.
    /// </summary>
    private static List<ZDO> NearbyHelpSigns(ServersideQoLZDO inputSign)
    {
        var start = inputSign.ZDO.GetPosition();
        // Only help signs within 2.5 m of the IN sign count, nearest first.
        return WorldObjectsNear(start).Where(zdo => zdo.GetBool(HelpChildKey) &&
                                                 !string.IsNullOrWhiteSpace(zdo.GetString(HelpGroupKey)))
            .Select(zdo => new { zdo, distance2 = (zdo.GetPosition() - start).sqrMagnitude })
            .Where(candidate => candidate.distance2 <= HelpSignRange * HelpSignRange)
            .OrderBy(candidate => candidate.distance2).Select(candidate => candidate.zdo).ToList();
    }
}
