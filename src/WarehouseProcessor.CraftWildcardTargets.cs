/*
 * Turns request text from signs into item transfers. A craft request finds a recipe target by
 * exact alias, by '*' wildcard or by a small edit distance. For each ingredient, only the amount
 * beyond what already sits in the output is pulled through ProcessSingleRequest. A shared reserved
 * dictionary stops one output stack from counting toward several ingredients. Wildcard item
 * requests are parsed from the sign's first line, matched against stocked item aliases and sent
 * out per item, up to a cap. The remaining helpers write prompt and status text to signs,
 * round-trip target lists as tab-separated lines, and place a help sign beside an input sign after
 * a five-second grace period.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;
using IInventory = ServersideQoL.Processors.ContainerState.IInventory;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
	/// <summary>
	/// Keeps enabled recipes that have an item with shared data and at least one non-null resource
	/// item; yields an empty list while ObjectDB.instance is null.
	/// </summary>
	private static List<Recipe> CraftableRecipes()
	{
		return (ObjectDB.instance?.m_recipes ?? new List<Recipe>())
			.Where(r => r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData?.m_shared != null && r.m_resources != null && r.m_resources.Any(requirement => requirement?.m_resItem != null))
			.ToList();
	}

	private string ProcessCraftRequest(
		string id,
		string language,
		string query,
		int count,
		int level,
		IInventory output,
		List<ServersideQoLZDO> stores,
		ContainerRegistryProcessor registry,
		WarehouseStatsHistory stats,
		ref int moves,
		Action readWorld,
		Dictionary<string, int> reserved)
	{
		var normalized = Normalize(query);
		LoadGermanNames();
		var targets = CraftTargets();
		CraftTarget? target;
		// The raw query, not the normalized one, is checked for '*', and it is also what gets
		// echoed back in messages.
		if (query.IndexOf('*') >= 0)
		{
			var pattern = WildcardPattern(query);
			// A target matches when any alias fits the pattern; targets sharing a Token collapse
			// to their lowest Priority entry, so only distinct tokens count toward ambiguity.
			var matches = targets
				.Where(t => t.Aliases.Any(alias => pattern.IsMatch(alias)))
				.GroupBy(t => t.Token)
				.Select(g => g.OrderBy(t => t.Priority).First())
				.ToList();
			// No match and several matches both return the unknown message; with several, up to
			// four sorted display names are appended as hints.
			if (matches.Count != 1)
			{
				var ambiguous = WarehouseLocalization.Format(language, "request.craft_unknown", query);
				var names = matches
					.Select(t => t.DisplayName(language))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
					.Take(4)
					.ToList();
				return names.Count == 0 ? ambiguous : ambiguous + "\n" + string.Join(" | ", names);
			}
			target = matches[0];
		}
		else
		{
			// Exact alias lookup; when several targets share an alias, the lowest Priority wins,
			// otherwise target stays null.
			target = targets.Where(t => t.Aliases.Contains(normalized)).OrderBy(t => t.Priority).FirstOrDefault();
		}
		// Fuzzy fallback runs only for normalized queries of at least five characters.
		if (target == null && normalized.Length >= 5 && query.IndexOf('*') < 0)
		{
			// A target's distance is the smallest Levenshtein distance over its aliases; only
			// distances of 2 or less are kept.
			var fuzzy = targets
				.Select(t => new { Target = t, Distance = t.Aliases.Min(alias => LevenshteinDistance(alias, normalized)) })
				.Where(candidate => candidate.Distance <= 2)
				.OrderBy(candidate => candidate.Distance)
				.ThenBy(candidate => candidate.Target.Priority)
				.ToList();
			// Accepted only when the best distance is strictly below the runner-up's, so a tie
			// rejects both: distances [1,1] give no target, [1,2] pick the first.
			if (fuzzy.Count > 0 && (fuzzy.Count == 1 || fuzzy[1].Distance > fuzzy[0].Distance))
			{
				target = fuzzy[0].Target;
			}
		}
		if (target == null)
		{
			var unknown = WarehouseLocalization.Format(language, "request.craft_unknown", query);
			// Suggestions need at least three normalized characters and use substring matching on
			// aliases, capped at three names.
			var suggestions = targets
				.Where(t => normalized.Length >= 3 && t.Aliases.Any(alias => alias.Contains(normalized)))
				.Select(t => t.DisplayName(language))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
				.Take(3)
				.ToList();
			return suggestions.Count == 0 ? unknown : unknown + "\n" + string.Join(" | ", suggestions);
		}


		var name = target.DisplayName(language);
		var maxLevel = target.MaxLevel;
		// A level above the target's maximum is rejected before any resources are examined.
		if (level > maxLevel)
		{
			return WarehouseLocalization.Format(language, "request.craft_max_level", name, maxLevel);
		}

		var recipe = target.Recipe;
		// Upgrade-only resources and those needing zero at this level are dropped.
		var resources = target.Resources.Where(requirement => requirement?.m_resItem != null && !requirement.m_upgraderResource && requirement.GetAmount(level) > 0).ToList();
		// For one-ingredient recipes, keep the first option whose combined store and output stock
		// covers amount times count, or the first listed option if none does.
		if (recipe != null && recipe.m_requireOnlyOneIngredient && resources.Count > 1)
		{
			var chosen = resources.FirstOrDefault(requirement => StockFor(stores, registry, output, requirement.m_resItem.name) >= requirement.GetAmount(level) * count) ?? resources[0];
			resources = new List<Piece.Requirement> { chosen };
		}

		var lines = new List<string>
		{
			level > 1
				? WarehouseLocalization.Format(language, "request.craft_header_level", name, level, count)
				: WarehouseLocalization.Format(language, "request.craft_header", name, count)
		};
		foreach (var requirement in resources)
		{
			var itemName = requirement.m_resItem.name;
			// Multiplied in long and capped at 10000, so a large count cannot overflow; for
			// example 4 per craft times 5000 gives 20000, which becomes 10000.
			var wanted = (int)Math.Min(10000L, (long)requirement.GetAmount(level) * count);
			// Output stock is reduced by what earlier ingredients or calls already reserved,
			// floored at zero. Example: 30 in output and 20 reserved gives already 10; wanting 15
			// then leaves missing 5, and the reservation grows to 35.
			reserved.TryGetValue(itemName, out var alreadyReserved);
			var already = Math.Max(0, output.Items.Where(item => item?.m_stack > 0 && ItemMatchesQuery(item, itemName)).Sum(item => item.m_stack) - alreadyReserved);
			reserved[itemName] = alreadyReserved + wanted;
			var missing = wanted - already;
			if (missing <= 0)
			{
				lines.Add(WarehouseLocalization.Format(language, "request.craft_in_output", LocalizedItemName(requirement.m_resItem.m_itemData, language), wanted));
				continue;
			}

			// Only the shortfall is requested, not the full wanted amount.
			var line = ProcessSingleRequest(id, language, itemName, missing, output, stores, registry, stats, ref moves, out var transferred);
			// On a short transfer, readWorld is invoked before FindRemoteStock, and any remote
			// locations are appended in parentheses.
			if (transferred < missing)
			{
				readWorld();
				var remote = FindRemoteStock(id, language, itemName);
				if (remote.Count > 0)
				{
					line += " (" + string.Join(" | ", remote) + ")";
				}
			}
			lines.Add(line);
		}

		Logger.LogInfo($"Warehouse '{id}': craft request '{query}' (level {level}, x{count}) resolved to '{target.Name}' with {resources.Count} ingredient(s).");
		return string.Join("\n", lines);
	}


	/// <summary>
	/// Sums matching stacks over every store inventory plus the output; stores without an inventory
	/// are skipped.
	/// </summary>
	private int StockFor(List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry, IInventory output, string query)
	{
		return stores
			.Select(store => InventoryFor(registry, store))
			.Concat(new[] { output })
			.Where(inventory => inventory != null)
			.SelectMany(inventory => inventory.Items)
			.Where(item => item?.m_stack > 0 && ItemMatchesQuery(item, query))
			.Sum(item => item.m_stack);
	}

	private string ProcessWildcardRequest(
		string id,
		string language,
		string payload,
		IInventory output,
		List<ServersideQoLZDO> stores,
		ContainerRegistryProcessor registry,
		WarehouseStatsHistory stats,
		ref int moves)
	{
		// Fails when the first line has no '*' or its amount is invalid.
		if (!TryParseWildcardRequest(payload, out var pattern, out var display, out var amount))
		{
			return WarehouseLocalization.Text(language, "request.error_example");
		}

		// Only store inventories are searched, not the output. Names are deduplicated
		// case-insensitively and sorted so items are processed in a stable order.
		var matchingItems = stores
			.SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
			.Where(item => item?.m_stack > 0 && ItemAliases(item).Any(alias => pattern.IsMatch(Normalize(alias))))
			.Select(ItemName)
			.Where(name => !string.IsNullOrWhiteSpace(name))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
			.ToList();
		if (matchingItems.Count == 0)
		{
			return WarehouseLocalization.Format(language, "request.not_found", display);
		}

		// When too many distinct items match, nothing is moved at all.
		if (matchingItems.Count > MaxWildcardItems)
		{
			return WarehouseLocalization.Format(language, "request.wildcard_too_many", display, matchingItems.Count, MaxWildcardItems);
		}

		var results = new List<string>();
		foreach (var item in matchingItems)
		{
			// Every matched item gets the same amount, and moves accumulates across all of them.
			results.Add(ProcessSingleRequest(id, language, item, amount, output, stores, registry, stats, ref moves, out _));
		}

		Logger.LogInfo($"Warehouse '{id}': wildcard request '{display}' matched {matchingItems.Count} item(s): {string.Join(", ", matchingItems)}.");
		return string.Join("\n", results);
	}

	internal static bool TryParseWildcardRequest(string payload, out Regex? pattern, out string display, out int amount)
	{
		pattern = null;
		display = string.Empty;
		amount = 1;
		// Only the first line counts, with carriage returns removed.
		var firstLine = payload.Replace("\r", string.Empty).Split('\n')[0].Trim();
		// The item part must contain '*'. An optional amount follows after whitespace, optionally
		// prefixed with 'x': "*ore x50" gives item "*ore" and amount 50, while "wood*" keeps
		// amount 1. The lazy quantifiers leave trailing digits to the amount group.
		var match = Regex.Match(firstLine, @"^(?<item>.*?\*.*?)(?:\s+(?:x)?(?<amount>\d+))?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}

		if (match.Groups["amount"].Success)
		{
			// NumberStyles.None rejects signs and inner spaces; any amount outside 1 to 10000
			// fails the whole parse.
			if (!int.TryParse(match.Groups["amount"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > 10000)
			{
				return false;
			}
		}

		display = match.Groups["item"].Value.Trim();
		pattern = WildcardPattern(display);
		return display.Length > 0;
	}

	internal static Regex WildcardPattern(string text)
	{
		// Splits on '*', normalizes and escapes each literal piece, joins the pieces with ".*" and
		// anchors both ends, so the whole normalized alias must fit.
		var pattern = "^" + string.Join(".*", (text ?? string.Empty).Split('*').Select(part => Regex.Escape(Normalize(part)))) + "$";
		return new Regex(pattern, RegexOptions.CultureInvariant);
	}

	internal static bool IsStatus(string payload)
	{
		// Recognizes text the processor wrote itself by checking the payload against the
		// translated prefixes of these keys.
		return WarehouseLocalization.StartsWithAnyTranslation(payload,
			"request.done",
			"request.partial",
			"request.output_full",
			"request.busy",
			"request.not_found",
			"request.wildcard_too_many",
			"request.craft_header",
			"request.craft_header_level",
			"request.craft_unknown",
			"request.craft_max_level",
			"request.error",
			"request.error_example",
			"request.suggestions",
			"request.shown_on_board",
			"request.no_output");
	}

	internal static bool IsRequestPrompt(string payload)
	{
		var trimmed = (payload ?? string.Empty).Trim();
		// A bare "REQ" or a "REQ" first line counts as a prompt alongside the translated titles;
		// the shopping list stands in for the prompt on a sign with targets.
		return WarehouseLocalization.StartsWithAnyTranslation(trimmed, "request.idle", "request.title", "shopping.title")
		       || trimmed.Equals("REQ", StringComparison.OrdinalIgnoreCase)
		       || trimmed.StartsWith("REQ\n", StringComparison.OrdinalIgnoreCase);
	}

	private static void WriteRequestPrompt(ServersideQoLZDO sign, string language)
	{
		// With stored targets, the sign shows the title and an updating line; otherwise it shows
		// the idle prompt with two example lines, a plain amount and a target amount.
		var hasTargets = !string.IsNullOrWhiteSpace(sign.ZDO.GetString(RequestTargetsKey, string.Empty));
		var example = WarehouseLocalization.Text(language, "request.example_item");
		var text = hasTargets
			? "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.title") + "\n<color=white>" + WarehouseLocalization.Text(language, "request.updating")
			: "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.idle") + "\n<color=white>" + example + " 100\n" + WarehouseLocalization.Text(language, "request.target") + " " + example + " 1000";
		WriteRequestText(sign, text);
	}
	/// <summary>
	/// The plain-text copy is always stored, but the sign text is rewritten, and ownership claimed,
	/// only when the text actually differs.
	/// </summary>
	private static void WriteRequestText(ServersideQoLZDO sign, string text)
	{
		var plain = PlainText(text).Trim();
		sign.ZDO.Set(RequestRenderedTextKey, plain);
		if (!string.Equals(sign.Vars.GetText(), text, StringComparison.Ordinal))
		{
			if (!sign.IsOwnerOrUnassigned())
			{
				sign.ClaimOwnership();
			}
			sign.Vars.SetText(text);
		}
	}

	/// <summary>
	/// Unlike WriteRequestText, this always claims ownership and always sets the text.
	/// </summary>
	private static void WriteStatus(ServersideQoLZDO sign, string status)
	{
		if (!sign.IsOwnerOrUnassigned())
		{
			sign.ClaimOwnership();
		}
		var text = "<color=white>" + status;
		sign.ZDO.Set(RequestRenderedTextKey, PlainText(text).Trim());
		sign.Vars.SetText(text);
	}

	/// <summary>
	/// Entries are split on commas, semicolons and line breaks, and only the first 20 are read. One
	/// invalid entry fails the whole parse; a repeated name keeps its last amount,
	/// case-insensitively.
	/// </summary>
	internal static bool TryParseTargets(string payload, out Dictionary<string, int> targets)
	{
		targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var line in (payload ?? string.Empty).Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => entry.Length > 0).Take(20))
		{
			if (!TryParseRequest(line, out var request, out var amount))
			{
				return false;
			}

			targets[request] = amount;
		}

		return targets.Count > 0;
	}

	/// <summary>
	/// Writes one "name&lt;TAB&gt;amount" line per target in invariant culture, the format
	/// DeserializeTargets reads.
	/// </summary>
	private static string SerializeTargets(Dictionary<string, int> targets)
	{
		return string.Join("\n", targets.Select(target => target.Key + "\t" + target.Value.ToString(CultureInfo.InvariantCulture)));
	}

	/// <summary>
	/// Lines without exactly two tab-separated parts, or with a non-positive amount, are skipped
	/// rather than failing the load.
	/// </summary>
	internal static Dictionary<string, int> DeserializeTargets(string value)
	{
		var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var line in (value ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
		{
			var parts = line.Split(new[] { '\t' });
			if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && amount > 0)
			{
				result[parts[0]] = amount;
			}
		}

		return result;
	}

	/// <summary>
	/// The group comes from the input sign's stored key, else from the first nearby help sign, else
	/// from a new GUID.
	/// </summary>
	private void EnsureHelpSign(ServersideQoLZDO inputSign, string id, string language)
	{
		inputSign.ZDO.Set(HelpWarehouseKey, id);
		var group = inputSign.ZDO.GetString(HelpGroupKey, string.Empty);
		if (string.IsNullOrWhiteSpace(group))
		{
			group = NearbyHelpSigns(inputSign).FirstOrDefault()?.GetString("BririVel.HelpGroup", string.Empty) ?? string.Empty;
			if (string.IsNullOrWhiteSpace(group))
			{
				group = Guid.NewGuid().ToString("N");
			}

			inputSign.ZDO.Set("BririVel.HelpGroup", group);
		}

		// When a help child of this group already exists, other warehouse-placed help children
		// within HelpSignRange of the input sign are destroyed, and no new sign is placed.
		var existing = _signs.FirstOrDefault(sign => sign.ZDO.GetBool(HelpChildKey, false) && sign.ZDO.GetString(HelpGroupKey, string.Empty) == group);
		var text = "<size=70%><color=#80ffff>" + WarehouseLocalization.Text(language, "help.title") + "\n<color=white>"
		           + WarehouseLocalization.Text(language, "help.in") + "\n"
		           + WarehouseLocalization.Text(language, "help.req") + "\n"
		           + WarehouseLocalization.Text(language, "help.out") + "\n"
		           + WarehouseLocalization.Text(language, "help.board");
		if (existing != null)
		{
			const float helpRange2 = HelpSignRange * HelpSignRange;
			foreach (var duplicate in _signs.Where(sign => !ReferenceEquals(sign, existing) && PlacedByWarehouse(sign) && sign.ZDO.GetBool("BririVel.HelpChild", false) && Distance2(sign, inputSign) <= helpRange2).ToList())
			{
				_signs.Remove(duplicate);
				duplicate.Destroy();
				Logger.LogInfo($"Warehouse '{id}': removed duplicate automatic help sign.");
			}

			existing.ZDO.Set("BririVel.HelpWarehouse", id);
			_helpPendingAt.Remove(inputSign);
			return;
		}
		// The first call only records a timestamp. Creation waits at least five seconds, so a help
		// sign that appears nearby in the meantime can be adopted instead.
		if (!_helpPendingAt.TryGetValue(inputSign, out var pendingSince))
		{
			_helpPendingAt[inputSign] = WarehouseClock.UtcNow;
			return;
		}
		if ((WarehouseClock.UtcNow - pendingSince).TotalSeconds < 5d)
		{
			return;
		}
		var adopted = NearbyHelpSigns(inputSign).FirstOrDefault();
		if (adopted != null)
		{
			inputSign.ZDO.Set("BririVel.HelpGroup", adopted.GetString("BririVel.HelpGroup", string.Empty));
			_helpPendingAt.Remove(inputSign);
			return;
		}
		var rotation = inputSign.ZDO.GetRotation();
		// Offset 1.2 units along the input sign's rotated x axis, with the same rotation.
		var position = inputSign.ZDO.GetPosition() + rotation * new Vector3(1.2f, 0f, 0f);
		var created = PlacePiece(position, Prefabs.Sign, rotation, CreatorMarkers.Time | CreatorMarkers.Robe | CreatorMarkers.Tool);
		// On a failed placement the pending timestamp is kept, so the next call retries at once
		// without waiting again.
		if (created == null)
		{
			return;
		}

		created.Fields<Piece>().Set(x => x.m_canBeRemoved, true);
		created.ZDO.Set(HelpGroupKey, group);
		created.ZDO.Set(HelpChildKey, true);
		created.ZDO.Set(HelpWarehouseKey, id);
		created.Vars.SetText(text);
		// The destroy handler is attached only when the sign is newly added to the set, so it is
		// registered once.
		if (_signs.Add(created))
		{
			created.Destroyed += destroyed => _signs.Remove(destroyed);
		}

		_helpPendingAt.Remove(inputSign);
		Logger.LogInfo($"Warehouse '{id}': created automatic help sign left of IN marker.");
	}
}
