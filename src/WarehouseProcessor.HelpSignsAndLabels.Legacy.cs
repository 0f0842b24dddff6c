/*
 * Keeps the warehouse's in-world signs in step with its state: help text under input markers, the
 * set of chests each warehouse manages, and generated item labels on chests. Marker nodes and
 * error codes drive the help-sign text, and the locked layout is also used for IN markers that
 * failed validation elsewhere. Label, blank-sign and ignore-marker discovery tie each sign to its
 * nearest container through a cached spatial index, and StoresForNode combines these results.
 * Automatic labels wait until a chest's item type has stayed the same for a delay, are re-placed
 * at the chest front, and are re-localized later. Shared state includes _signs, _storageSigns,
 * _pendingLabels, _labelItemTokens and _spatialLookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>Shows only the player-facing storage marker, without IN/OUT or language details.</summary>
    private void UpdateInputHelpSigns(List<WarehouseNode> nodes)
    {
        // The configured spacing is clamped to at least 1, so a configured 0 is shown and used as
        // 1 m.
        var minimum = Mathf.Max(1f, WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
        foreach (var node in nodes)
        {
            var group = node.Sign.ZDO.GetString(HelpGroupKey);
            // The help sign is the child sign that shares this marker's group id; if there is
            // none, or the marker has no group id, the marker is skipped.
            var child = _signs.FirstOrDefault(sign => !string.IsNullOrWhiteSpace(group) && sign.ZDO.GetBool(HelpChildKey)
                && sign.ZDO.GetString(HelpGroupKey) == group);
            // Any language that does not resolve to "de" gets the English wording.
            var german = WarehouseLocalization.Resolve(node.Language) == "de";
            var errorText = FormatInputError(node.Error, german, minimum, WarehouseConfig.Instance.MarkerDistance.Value);
            // A valid node shows its id, its radius with at most one decimal (12.34 becomes
            // "12.3") and a sample request line. An invalid node shows the formatted error and the
            // minimum spacing.
            var claimText = node.Valid
                ? string.Format("<color=#80ffff>{0} {1}\n<color=white>RADIUS {2:0.#} M\n<color=#80ff80>{3}\n<color=white>REQ: {4} 100",
                    german ? "LAGER" : "WAREHOUSE", node.Id.ToUpperInvariant(), node.Radius,
                    german ? "ABSTAND OK" : "DISTANCE OK", WarehouseLocalization.Text(node.Language, "request.example_item").ToUpperInvariant())
                : string.Format("<color=#ff6666>{0}\n{1}\n<color=white>MIN {2:0} M\n{3}",
                    german ? "LAGER GESPERRT" : "WAREHOUSE LOCKED", errorText, minimum, german ? "IN KORRIGIEREN" : "CORRECT IN MARKER");
            // The child is written only when its text differs, so unchanged signs are not re-sent.
            // Ownership is claimed first when another peer holds the sign.
            if (child is not null && child.Vars.GetText() != claimText)
            {
                if (!child.IsOwnerOrUnassigned()) child.ClaimOwnership();
                child.Vars.SetText(claimText);
            }
        }
    }

    /// <summary>
    /// Translates error codes into display text. Unknown codes are returned unchanged, and null
    /// stays null.
    /// </summary>
    private static string FormatInputError(string error, bool german, float minimum, float markerDistance)
    {
        if (string.Equals(error, "DUPLICATE", StringComparison.Ordinal)) return german ? "NAME BEREITS VERGEBEN" : "NAME ALREADY EXISTS";
        if (string.Equals(error, "NO_INPUT", StringComparison.Ordinal)) return german ? string.Format("KEINE IN-KISTE INNERHALB {0:0.#} M", markerDistance) : string.Format("NO INPUT CHEST WITHIN {0:0.#} M", markerDistance);
        if (!string.IsNullOrWhiteSpace(error) && error.StartsWith("TOO_CLOSE|", StringComparison.Ordinal))
        {
            // The expected shape is TOO_CLOSE|otherId|distance|required. For example,
            // "TOO_CLOSE|B|12.5|30" gives "TOO CLOSE TO B: 12.5 M (MIN. 30 M)". The distance part
            // is inserted as text, not reformatted.
            var parts = error.Split('|');
            // With fewer than three parts, the raw error string falls through to the final return.
            if (parts.Length >= 3)
            {
                // The invariant culture makes "30.5" parse the same on any server locale. A
                // missing or unparsable fourth part falls back to the configured minimum.
                var required = parts.Length >= 4 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : minimum;
                return german
                    ? string.Format("ZU NAH AN {0}: {1} M (MIN. {2:0} M)", parts[1], parts[2], required)
                    : $"TOO CLOSE TO {parts[1]}: {parts[2]} M (MIN. {required:0} M)";
            }
        }
        return error;
    }

    /// <summary>
    /// Writes locked text under IN markers that are not valid nodes but have a non-blank entry in
    /// _globalInputErrors, keyed by the sign's ZDO uid string.
    /// </summary>
    private void UpdateUnpairedInputSigns(List<WarehouseNode> nodes)
    {
        // Valid nodes already get their text from UpdateInputHelpSigns, so their uids are skipped
        // here.
        var validInputs = new HashSet<string>(nodes.Select(node => node.Sign.ZDO.m_uid.ToString()), StringComparer.Ordinal);
        var minimum = Mathf.Max(1f, WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
        var markerDistance = WarehouseConfig.Instance.MarkerDistance.Value;
        foreach (var sign in _signs)
        {
            var id = sign.ZDO.m_uid.ToString();
            if (validInputs.Contains(id) || !_globalInputErrors.TryGetValue(id, out var error) || string.IsNullOrWhiteSpace(error))
                continue;
            var match = Marker.Match(PlainText(sign.Vars.GetText()));
            // Only IN markers are handled, and the role is matched case-insensitively.
            if (!match.Success || !match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                continue;
            // The language comes from the marker's payload, because unpaired signs have no node to
            // carry it.
            var german = WarehouseLocalization.Resolve(ResolveLanguage(match.Groups["payload"].Value)) == "de";
            var detail = FormatInputError(error, german, minimum, markerDistance);
            var group = sign.ZDO.GetString(HelpGroupKey);
            // The help child is found by shared group id, as in UpdateInputHelpSigns. A sign with
            // no group id never matches.
            var child = _signs.FirstOrDefault(item => !string.IsNullOrWhiteSpace(group) && item.ZDO.GetBool(HelpChildKey) && item.ZDO.GetString(HelpGroupKey) == group);
            if (child is null) continue;
            // Same layout as the invalid branch in UpdateInputHelpSigns, so a change to one should
            // be made to both.
            var text = string.Format("<color=#ff6666>{0}\n{1}\n<color=white>MIN {2:0} M\n{3}",
                german ? "LAGER GESPERRT" : "WAREHOUSE LOCKED", detail, minimum,
                german ? "IN KORRIGIEREN" : "CORRECT IN MARKER");
            if (child.Vars.GetText() == text) continue;
            if (!child.IsOwnerOrUnassigned()) child.ClaimOwnership();
            child.Vars.SetText(text);
        }
    }

    /// <summary>
    /// Returns the containers a node may manage. A container qualifies when it has a label or blank
    /// sign, passes CanManageContainer, lies within the node radius of the input chest, and holds
    /// only warehouse items.
    /// </summary>
    private List<ServersideQoLZDO> StoresForNode(WarehouseNode node, List<ServersideQoLZDO> containers,
        float markerRange2, ContainerRegistryProcessor registry)
    {
        // Endpoints start with the input chest. Each IN or OUT marker with the same id (any case)
        // adds its nearest container within markerRange2, and the set drops duplicates.
        var endpoints = new HashSet<ServersideQoLZDO> { node.Input };
        foreach (var sign in _signs)
        {
            var match = Marker.Match(PlainText(sign.Vars.GetText()));
            if (!match.Success || !match.Groups["id"].Value.Equals(node.Id, StringComparison.OrdinalIgnoreCase))
                continue;
            var role = match.Groups["role"].Value.ToUpperInvariant();
            if (role != "IN" && role != "OUT") continue;
            var nearest = NearestContainer(sign, containers, markerRange2);
            if (nearest is not null) endpoints.Add(nearest);
        }

        var ignored = DiscoverIgnored(containers, markerRange2);
        var linkedSigns = StorageSignsForNode(node);
        // rememberItemTokens is false, so this per-node pass neither clears _labelItemTokens nor
        // rewrites label text. LabelDistance is squared to match the squared distances used in the
        // lookup.
        var labels = DiscoverLabels(containers, WarehouseConfig.Instance.LabelDistance.Value
            * WarehouseConfig.Instance.LabelDistance.Value, linkedSigns, rememberItemTokens: false);
        var signedContainers = new HashSet<ServersideQoLZDO>(labels.Keys);
        // Chests with a blank sign also count as signed, so a freshly placed blank sign is enough
        // to bring a chest into storage.
        signedContainers.UnionWith(DiscoverBlankSigns(containers, WarehouseConfig.Instance.LabelDistance.Value
            * WarehouseConfig.Instance.LabelDistance.Value, linkedSigns).Keys);
        // Compared squared. With radius 10 the bound is 100, so a chest 9 m away (81) is inside.
        var radius2 = node.Radius * node.Radius;
        return containers.Where(container => signedContainers.Contains(container)
            && CanManageContainer(container, endpoints, ignored, allowMixedOwners: true)
            && Distance2(container, node.Input) <= radius2
            && ContainsOnlyWarehouseItems(InventoryFor(registry, container))).ToList();
    }

    private List<ServersideQoLZDO> StorageSignsForNode(WarehouseNode node)
    {
        // The search reaches past the radius by the larger of label and marker distance plus 2 m,
        // so signs just outside the edge whose chest is inside are still found. For example,
        // radius 10, label 2 and marker 3 give 15 m.
        var signRadius = node.Radius + Math.Max(WarehouseConfig.Instance.LabelDistance.Value,
            WarehouseConfig.Instance.MarkerDistance.Value) + 2f;
        return _signs.Where(sign => Distance2(sign, node.Input) <= signRadius * signRadius
            || LinkedInside(sign, node)).ToList();
    }

    /// <summary>
    /// Maps each container to the text of the label signs nearest to it. Request, info, board,
    /// stats, help-child, container-list, blank and marker signs are skipped.
    /// </summary>
    private Dictionary<ServersideQoLZDO, string> DiscoverLabels(List<ServersideQoLZDO> containers, float range2,
        IEnumerable<ServersideQoLZDO> signs = null, bool rememberItemTokens = true)
    {
        var result = new Dictionary<ServersideQoLZDO, string>();
        // Only a full pass resets the token map, so it reflects the most recent full pass.
        if (rememberItemTokens) _labelItemTokens.Clear();
        foreach (var sign in signs ?? StorageSigns)
        {
            if (IsRememberedRequest(sign) || IsRememberedInfo(sign) || IsRememberedBoard(sign) || IsRememberedStats(sign) || sign.ZDO.GetBool(HelpChildKey))
                continue;
            var raw = sign.Vars.GetText() ?? string.Empty;
            if (IsContainerSignsList(raw)) continue;
            string text = PlainText(raw);
            if (IsBlankLabel(text) || Marker.IsMatch(text) || IgnoreMarker.IsMatch(text)
                || DeleteMarker.IsMatch(text) || CleanMarker.IsMatch(text))
                continue;
            // A label carrying a content count is reduced to its plain name. The cleaned text is
            // used in the result even when the sign itself is not rewritten.
            if (TryStripContentCount(text, out var cleaned))
            {
                raw = "<color=white>" + cleaned;
                if (rememberItemTokens)
                {
                    if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
                    // Ownership is checked again after the claim. If the sign is still held by
                    // another peer, its text is left as it is.
                    if (sign.IsOwnerOrUnassigned())
                    {
                        sign.Vars.SetText(raw);
                        Logger.LogInfo($"Label '{text}' cleaned to '{cleaned}'.");
                    }
                }
            }
            var nearest = LinkedOrNearestContainer(sign, containers, range2);
            if (nearest is null) continue;
            // Several labels on one container are joined with a space, so "Wood" and then "Stone"
            // give "Wood Stone".
            result[nearest] = result.TryGetValue(nearest, out var existing) ? existing + " " + raw : raw;

            var token = sign.ZDO.GetString(AutoLabelItemKey);
            // When several labels point at one chest, the last one with a token decides the
            // remembered token.
            if (rememberItemTokens && !string.IsNullOrWhiteSpace(token)) _labelItemTokens[nearest] = token;
        }
        return result;
    }


    /// <summary>
    /// Finds a qualifying container for each normal blank sign and the set of
    /// containers that already have such a sign. The mapping supports
    /// replacing a generated label with a player-created blank sign.
    /// </summary>
    private Dictionary<ServersideQoLZDO, ServersideQoLZDO> DiscoverBlankSigns(List<ServersideQoLZDO> containers, float range2,
        IEnumerable<ServersideQoLZDO> signs = null)
    {
        var result = new Dictionary<ServersideQoLZDO, ServersideQoLZDO>();
        foreach (var sign in signs ?? StorageSigns)
        {
            if (IsRememberedRequest(sign) || IsRememberedInfo(sign) || IsRememberedBoard(sign) || IsRememberedStats(sign)
                || sign.ZDO.GetBool(HelpChildKey))
                continue;
            var text = sign.Vars.GetText();
            bool containerList = IsContainerSignsList(text);
            // Container-list signs are treated as blank so they can be taken over as labels.
            if (!IsBlankLabel(PlainText(text)) && !containerList)
                continue;
            var nearest = NearestContainer(sign, containers, range2);
            // Only the first qualifying sign per container is kept; later ones are ignored.
            if (nearest is not null && !result.ContainsKey(nearest))
                result.Add(nearest, sign);
        }
        return result;
    }


    /// <summary>
    /// Generated labels are superseded by a nearby manual blank sign.
    /// </summary>
    private bool RemoveSupersededGeneratedLabels(
        Dictionary<ServersideQoLZDO, ServersideQoLZDO> blankSigns,
        List<ServersideQoLZDO> containers,
        float range2)
    {
        bool removedAny = false;
        foreach (var assignment in blankSigns)
        {
            // The query is materialized before the loop, so removing signs from _signs and
            // _storageSigns does not happen while it is being evaluated. The blank sign itself is
            // excluded.
            var generated = StorageSigns.Where(sign =>
                    sign != assignment.Value
                    && PlacedByWarehouse(sign)
                    && sign.ZDO.GetBool(AutoLabelManagedKey)
                    && LinkedOrNearestContainer(sign, containers, range2) == assignment.Key)
                .ToList();
            foreach (var sign in generated)
            {
                // Signs are dropped from both tracking collections before Destroy so later passes
                // in the same cycle no longer see them.
                _signs.Remove(sign);
                _storageSigns?.Remove(sign);
                sign.Destroy();
                removedAny = true;
            }
            if (generated.Count > 0)
            {
                Logger.LogInfo($"Removed {generated.Count} generated label(s) superseded by a blank sign at the same chest.");
            }
        }
        return removedAny;
    }

    private HashSet<ServersideQoLZDO> DiscoverIgnored(List<ServersideQoLZDO> containers, float range2)
    {
        var result = new HashSet<ServersideQoLZDO>();
        // Scans all tracked signs, not only storage signs, for ignore markers and collects the
        // containers nearest to them.
        foreach (var sign in _signs)
            if (IgnoreMarker.IsMatch(PlainText(sign.Vars.GetText())))
                if (NearestContainer(sign, containers, range2) is { } nearest)
                    result.Add(nearest);
        return result;
    }

    /// <summary>
    /// Builds the spatial index once per containers list and caches it in _spatialLookups, keyed by
    /// that list.
    /// </summary>
    private SpatialLookup<ServersideQoLZDO> Lookup(List<ServersideQoLZDO> containers) =>
        _spatialLookups.TryGetValue(containers, out var lookup) ? lookup
            : _spatialLookups[containers] = new SpatialLookup<ServersideQoLZDO>(containers,
                c => c.ZDO.GetPosition().x, c => c.ZDO.GetPosition().y, c => c.ZDO.GetPosition().z);

    private ServersideQoLZDO NearestContainer(ServersideQoLZDO sign, List<ServersideQoLZDO> containers, float range2)
    {
        var position = sign.ZDO.GetPosition();
        // Callers treat a null result as no container within the squared range.
        return Lookup(containers).Nearest(position.x, position.y, position.z, range2);
    }

    /// <summary>
    /// Unlinked signs store NaN coordinates, which makes the squared distance NaN. Any comparison
    /// with NaN is false, so such signs never count as inside.
    /// </summary>
    private static bool LinkedInside(ServersideQoLZDO sign, WarehouseNode node) =>
        (new Vector3(sign.ZDO.GetFloat(AutoChestXKey, float.NaN),
            sign.ZDO.GetFloat(AutoChestYKey, float.NaN),
            sign.ZDO.GetFloat(AutoChestZKey, float.NaN)) - node.Input.ZDO.GetPosition()).sqrMagnitude
                <= node.Radius * node.Radius;

    /// <summary>
    /// Returns the label text, or null while it is still waiting or when placement fails. A blank
    /// sign already on the chest is reused at once, without any delay.
    /// </summary>
    private string CreateAutomaticLabel(ServersideQoLZDO chest, ItemDrop.ItemData item,
        Dictionary<ServersideQoLZDO, ServersideQoLZDO> blankSigns, string language)
    {
        string label = LocalizedItemName(item, language);
        if (blankSigns.TryGetValue(chest, out var existing))
        {
            if (!existing.IsOwnerOrUnassigned()) existing.ClaimOwnership();
            existing.Vars.SetText("<color=white>" + label);
            MarkAutomaticLabel(existing, chest, item?.m_shared?.m_name);
            Logger.LogInfo($"Reused blank sign and labeled chest '{label}'.");
            _pendingLabels.Remove(chest);
            return label;
        }
        var now = WarehouseClock.UtcNow;
        var itemType = item?.m_shared?.m_name ?? string.Empty;
        // A first sighting or a change of item type restarts the timer. With a configured delay of
        // 3 the floor of 5 s applies: calls within 5 s return null, and a call at 6 s places the
        // sign.
        if (!_pendingLabels.TryGetValue(chest, out var pending) || pending.ItemType != itemType)
        {
            _pendingLabels[chest] = new PendingLabel(itemType, now);
            return null;
        }
        if ((now - pending.Since).TotalSeconds < Math.Max(5f, WarehouseConfig.Instance.AutoLabelDelay.Value))
            return null;

        var position = AutomaticLabelPosition(chest);
        var sign = PlacePiece(position, Prefabs.Sign, chest.ZDO.GetRotation(),
            CreatorMarkers.NotOwnedByCreator);
        if (sign is null) return null;
        // Generated labels are marked removable so players can take them down.
        sign.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
        sign.Vars.SetText("<color=white>" + label);
        var chestPosition = chest.ZDO.GetPosition();
        // The stored chest position links the label to its chest for LinkedInside and the refresh
        // pass, even if another chest later sits nearer.
        sign.ZDO.Set(AutoChestXKey, chestPosition.x);
        sign.ZDO.Set(AutoChestYKey, chestPosition.y);
        sign.ZDO.Set(AutoChestZKey, chestPosition.z);
        sign.ZDO.Set(AutoLabelManagedKey, true);
        sign.ZDO.Set(AutoLabelItemKey, item?.m_shared?.m_name ?? string.Empty);
        // The destroy handler is attached only when the sign is newly added, which avoids
        // duplicate handlers.
        if (_signs.Add(sign)) sign.Destroyed += destroyed => _signs.Remove(destroyed);
        _pendingLabels.Remove(chest);
        Logger.LogInfo($"Created persistent automatic label '{label}'.");
        return label;
    }

    /// <summary>Moves generated labels to the decorated front of their chest.</summary>
    private void RepairGeneratedLabelPlacement(List<ServersideQoLZDO> containers, float range2)
    {
        // The list is copied first because the loop changes _signs and _storageSigns.
        foreach (var sign in StorageSigns.Where(x => PlacedByWarehouse(x) && x.ZDO.GetBool(AutoLabelManagedKey)).ToList())
        {
            var chest = LinkedOrNearestContainer(sign, containers, range2);
            // When _localStorage is set, only chests in it are repaired.
            if (chest is null || _localStorage is not null && !_localStorage.Contains(chest)) continue;
            var position = AutomaticLabelPosition(chest);
            // 0.0225 is 0.15 squared, so labels within 15 cm of the target spot are left alone.
            if ((sign.ZDO.GetPosition() - position).sqrMagnitude <= 0.0225f) continue;

            // The label is replaced rather than moved: a new sign is placed at the front with the
            // same text and item token, and the old one is destroyed.
            var replacement = PlacePiece(position, Prefabs.Sign, chest.ZDO.GetRotation(),
                CreatorMarkers.NotOwnedByCreator);
            if (replacement is null) continue;
            replacement.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
            replacement.Vars.SetText(sign.Vars.GetText() ?? string.Empty);
            MarkAutomaticLabel(replacement, chest, sign.ZDO.GetString(AutoLabelItemKey));
            if (_signs.Add(replacement)) replacement.Destroyed += destroyed => _signs.Remove(destroyed);
            _signs.Remove(sign);
            _storageSigns?.Remove(sign);
            _storageSigns?.Add(replacement);
            sign.Destroy();
            Logger.LogInfo("Moved a generated storage label from the back to the decorated front of its chest.");
        }
    }

    /// <summary>
    /// The offset of 0.35 up and 0.65 forward is in chest space and is turned by the chest's
    /// rotation, so it follows the chest's facing.
    /// </summary>
    private static Vector3 AutomaticLabelPosition(ServersideQoLZDO chest) =>
        chest.ZDO.GetPosition() + chest.ZDO.GetRotation() * new Vector3(0f, 0.35f, 0.65f);

    /// <summary>
    /// Stores the chest link, the managed flag and the item token. A null token is stored as empty.
    /// </summary>
    private static void MarkAutomaticLabel(ServersideQoLZDO sign, ServersideQoLZDO chest, string itemToken)
    {
        var position = chest.ZDO.GetPosition();
        sign.ZDO.Set(AutoChestXKey, position.x);
        sign.ZDO.Set(AutoChestYKey, position.y);
        sign.ZDO.Set(AutoChestZKey, position.z);
        sign.ZDO.Set(AutoLabelManagedKey, true);
        sign.ZDO.Set(AutoLabelItemKey, itemToken ?? string.Empty);
    }

    /// <summary>
    /// Refreshes every automatic label from current content and preferred
    /// language, while leaving player-authored signs untouched.
    /// </summary>
    private void RefreshAutomaticLabels(List<ServersideQoLZDO> containers, float range2,
        ContainerRegistryProcessor registry, string language)
    {
        foreach (var sign in StorageSigns)
        {
            string itemToken = sign.ZDO.GetString(AutoLabelItemKey);
            bool managed = sign.ZDO.GetBool(AutoLabelManagedKey);
            bool linked = !float.IsNaN(sign.ZDO.GetFloat(AutoChestXKey, float.NaN));
            // A sign counts as automatic when it is flagged as managed or carries a stored chest
            // link.
            if (!managed && !linked) continue;
            var chest = LinkedOrNearestContainer(sign, containers, range2);
            if (chest is null || _localStorage is not null && !_localStorage.Contains(chest)) continue;
            // A missing token is recovered from the chest's first non-empty stack, or else by
            // matching the sign text to a known display name. Signs that still have no token are
            // skipped.
            if (string.IsNullOrWhiteSpace(itemToken))
            {
                var item = InventoryFor(registry, chest)?.Items.FirstOrDefault(x => x is not null && x.m_stack > 0 && x.m_shared is not null);
                itemToken = item?.m_shared?.m_name;
                if (string.IsNullOrWhiteSpace(itemToken))
                    itemToken = FindTokenByDisplayName(PlainText(sign.Vars.GetText()));
                if (string.IsNullOrWhiteSpace(itemToken)) continue;
                // The recovered token is saved so later refreshes can skip the lookup.
                MarkAutomaticLabel(sign, chest, itemToken);
            }
            var localized = LocalizedTokenName(itemToken, language);
            string desired = "<color=white>" + localized;
            // Text is written only when it differs, which avoids repeated writes.
            if (!string.Equals(sign.Vars.GetText(), desired, StringComparison.Ordinal))
            {
                if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
                sign.Vars.SetText(desired);
            }
        }
    }

    private static string FindTokenByDisplayName(string displayName)
    {
        // German names are checked before English ones, and the first matching token wins. If
        // nothing matches, the result is null.
        var normalized = Normalize(displayName);
        return GermanDisplayNames.Concat(EnglishDisplayNames)
            .Where(x => Normalize(x.Value) == normalized)
            .Select(x => x.Key)
            .FirstOrDefault();
    }

    private static string LocalizedTokenName(string token, string language)
    {
        // Lookup order is the localized display name, then the prefab name, then the token itself.
        // A null token gives an empty string.
        var names = WarehouseLocalization.Resolve(language) == "de"
            ? GermanDisplayNames : EnglishDisplayNames;
        if (!string.IsNullOrWhiteSpace(token) && names.TryGetValue(token, out var name)
            && !string.IsNullOrWhiteSpace(name))
            return name;
        return !string.IsNullOrWhiteSpace(token) && PrefabNames.TryGetValue(token, out var prefabName) && !string.IsNullOrWhiteSpace(prefabName)
            ? prefabName
            : token ?? string.Empty;
    }
}
