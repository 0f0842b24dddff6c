/*
 * Decides which containers around a warehouse node count as its stores, and keeps the sign labels
 * on those containers up to date. StoresForNode joins three kinds of sign. Marker signs mark
 * endpoints, ignore markers exclude containers, and label or blank signs opt containers in. It
 * then filters by container policy, node radius and inventory contents. DiscoverLabels fills the
 * per-chest item-token, warehouse-id and priority caches only when rememberItemTokens is true, and
 * FillPriority reads only those caches. Automatic labels go onto blank signs through
 * CreateAutomaticLabel and MarkAutomaticLabel, and RefreshAutomaticLabels rewrites them later from
 * the values stored on the sign's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using static ServersideQoL.Processors.ContainerState;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Keeps a container only if all of these hold: a label or blank sign near the node opts it
        /// in, the policy allows it given its endpoint, ignored and private flags, it lies within
        /// the node radius of the input, and it holds nothing but warehouse items. The result keeps
        /// the order of the containers list.
        /// </summary>
        private List<ServersideQoLZDO> StoresForNode(
            WarehouseNode node,
            List<ServersideQoLZDO> containers,
            float markerRange2,
            ContainerRegistryProcessor registry)
        {
            // Seeded with the input so the input counts as an endpoint even when no marker sign
            // points at it.
            HashSet<ServersideQoLZDO> endpoints = new HashSet<ServersideQoLZDO> { node.Input };
            foreach (ServersideQoLZDO sign in _signs)
            {
                // The marker id is matched to the node id without regard to case. The role is
                // upper-cased, so "in", "Out" and "FILL" are all accepted.
                var match = Marker.Match(PlainText(sign.Vars.GetText()));
                if (!match.Success
                    || !match.Groups["id"].Value.Equals(
                        node.Id,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                string role = match.Groups["role"].Value.ToUpperInvariant();
                if (role != "IN"
                    && role != "OUT"
                    && role != "FILL")
                    continue;

                // A marker binds to the closest container within markerRange2, which is a squared
                // distance. If no container is in range, the marker adds nothing.
                ServersideQoLZDO chest = NearestContainer(
                    sign, containers, markerRange2);
                if (chest != null)
                    endpoints.Add(chest);
            }
            // Ignore markers bind using the marker range, not the label distance.
            var ignored = DiscoverIgnored(containers, markerRange2);
            List<ServersideQoLZDO> warehouseSigns = StorageSignsForNode(node);
            // rememberItemTokens is false here so these lookups leave the shared label caches
            // untouched. Passing node.Id drops managed labels that belong to other warehouses.
            var optedIn = new HashSet<ServersideQoLZDO>(
                DiscoverLabels(
                    containers,
                    WarehouseConfig.Instance.LabelDistance.Value
                        * WarehouseConfig.Instance.LabelDistance.Value,
                    warehouseSigns,
                    false,
                    node.Id).Keys);
            // A blank sign in front of a chest opts that chest in just as a written label does.
            optedIn.UnionWith(
                DiscoverBlankSigns(
                    containers,
                    WarehouseConfig.Instance.LabelDistance.Value
                        * WarehouseConfig.Instance.LabelDistance.Value,
                    warehouseSigns,
                    node.Id).Keys);

            // All distance checks compare squares to avoid a square root. A radius of 10 is
            // compared against a squared distance of at most 100.
            float radius2 = node.Radius * node.Radius;
            return containers.Where(chest =>
                optedIn.Contains(chest)
                && WarehouseContainerPolicy.CanManage(
                    endpoints.Contains(chest),
                    ignored.Contains(chest),
                    IsPrivateContainer(chest), false, true)
                && Distance2(chest, node.Input) <= radius2
                && ContainsOnlyWarehouseItems(InventoryFor(registry, chest))).ToList();
        }

        /// <summary>
        /// Keeps signs near enough to the input to reach a store at the edge of the radius.
        /// Example: Radius 20, LabelDistance 3, MarkerDistance 5 gives 20+5+2 = 27, so the squared
        /// limit is 729. A sign farther away is still kept if the chest position stored on it lies
        /// inside the node radius.
        /// </summary>
        private List<ServersideQoLZDO> StorageSignsForNode(
            WarehouseNode node)
        {
            float signRadius = node.Radius
                + Math.Max(
                    WarehouseConfig.Instance.LabelDistance.Value,
                    WarehouseConfig.Instance.MarkerDistance.Value)
                + 2f;
            float signRadius2 = signRadius * signRadius;
            return _signs
                .Where(sign => Distance2(sign, node.Input) <= signRadius2
                    || LinkedInside(sign, node))
                .ToList();
        }

        /// <summary>
        /// Maps each chest to its label text. When several signs resolve to the same chest, their
        /// texts are joined with LabelSeparator. When signs is null, StorageSigns is scanned.
        /// </summary>
        private Dictionary<ServersideQoLZDO, string> DiscoverLabels(
            List<ServersideQoLZDO> containers,
            float range2,
            IEnumerable<ServersideQoLZDO> signs = null,
            bool rememberItemTokens = true,
            string warehouseId = null)
        {
            var labels = new Dictionary<ServersideQoLZDO, string>();
            // The caches are cleared only on a remembering pass, so per-node lookups made with
            // false never wipe them.
            if (rememberItemTokens)
            {
                _labelItemTokens.Clear();
                _labelWarehouseIds.Clear();
                _labelPriorities.Clear();
            }
            foreach (ServersideQoLZDO sign in signs ?? StorageSigns)
            {
                string labelWarehouseId = sign.ZDO.GetString(
                    AutoLabelWarehouseKey, string.Empty);
                // A managed label is skipped only if it names a warehouse and that warehouse
                // differs from the one asked for. Unmanaged labels, labels with no id, and calls
                // with no warehouseId all pass.
                if (sign.ZDO.GetBool(AutoLabelManagedKey, false)
                    && !string.IsNullOrWhiteSpace(labelWarehouseId)
                    && !string.IsNullOrWhiteSpace(warehouseId)
                    && !labelWarehouseId.Equals(
                        warehouseId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // Request, info, board and stats signs, as well as help children, are never
                // treated as store labels.
                if (IsRememberedRequest(sign)
                    || IsRememberedInfo(sign)
                    || IsRememberedBoard(sign)
                    || IsRememberedStats(sign)
                    || sign.ZDO.GetBool(HelpChildKey))
                    continue;
                string text = sign.Vars.GetText() ?? string.Empty;
                if (IsContainerSignsList(text)) continue;
                string plain = PlainText(text);
                // Blank signs and marker signs are not labels here. Blank ones are collected by
                // DiscoverBlankSigns.
                if (IsBlankLabel(plain)
                    || Marker.IsMatch(plain)
                    || IgnoreMarker.IsMatch(plain)
                    || DeleteMarker.IsMatch(plain)
                    || CleanMarker.IsMatch(plain))
                    continue;
                // A label carrying a content count is used without it. The sign text itself is
                // rewritten only when caches are being rebuilt and this server owns the sign or
                // can claim it. On a managed label the number is its fill priority ("Wood 3"),
                // kept by RefreshAutomaticLabels, so it is not stripped.
                if (!sign.ZDO.GetBool(AutoLabelManagedKey, false)
                    && TryStripContentCount(plain, out string cleaned))
                {
                    // The returned text carries the cleaned label even on a non-remembering pass,
                    // where the sign itself is left unchanged.
                    text = "<color=white>" + cleaned;
                    if (rememberItemTokens)
                    {
                        // Ownership is checked again after the claim. If the server still does not
                        // hold the sign, the rewrite is skipped on this pass.
                        if (!sign.IsOwnerOrUnassigned())
                            sign.ClaimOwnership();
                        if (sign.IsOwnerOrUnassigned())
                        {
                            sign.Vars.SetText(text);
                            Logger.LogInfo("Label '" + plain
                                + "' cleaned to '" + cleaned + "'.");
                        }
                    }
                }
                // A sign that resolves to no container within range2 contributes no label.
                ServersideQoLZDO chest = LinkedOrNearestContainer(
                    sign, containers, range2);
                if (chest == null) continue;
                // Example: signs "Wood" and "Stone" at one chest produce "Wood" + LabelSeparator +
                // "Stone" under that chest.
                labels[chest] = labels.TryGetValue(chest, out string old)
                    ? old + LabelSeparator + text
                    : text;
                // When several signs point to one chest, the token from the last sign scanned
                // wins.
                string itemToken = sign.ZDO.GetString(AutoLabelItemKey, string.Empty);
                if (rememberItemTokens && !string.IsNullOrWhiteSpace(itemToken))
                    _labelItemTokens[chest] = itemToken;
                if (rememberItemTokens
                    && sign.ZDO.GetBool(AutoLabelManagedKey, false))
                {
                    // Warehouse id and priority are cached only for managed signs. FillPriority
                    // therefore returns int.MaxValue for chests whose labels were typed by hand.
                    _labelWarehouseIds[chest] = sign.ZDO.GetString(
                        AutoLabelWarehouseKey, string.Empty);
                    _labelPriorities[chest] = sign.ZDO.GetInt(
                        AutoLabelPriorityKey, 0);
                }
            }
            return labels;
        }

        /// <summary>
        /// Maps each chest to the first blank or container-signs-list sign found for it, and
        /// ignores later ones. It uses the same warehouse and sign-kind filters as DiscoverLabels.
        /// Chests are found by nearest position only, not by any stored link.
        /// </summary>
        private Dictionary<ServersideQoLZDO, ServersideQoLZDO>
            DiscoverBlankSigns(
                List<ServersideQoLZDO> containers,
                float range2,
                IEnumerable<ServersideQoLZDO> signs = null,
                string warehouseId = null)
        {
            var blanks =
                new Dictionary<ServersideQoLZDO, ServersideQoLZDO>();
            foreach (ServersideQoLZDO sign in signs ?? StorageSigns)
            {
                string labelWarehouseId = sign.ZDO.GetString(
                    AutoLabelWarehouseKey, string.Empty);
                if (sign.ZDO.GetBool(AutoLabelManagedKey, false)
                    && !string.IsNullOrWhiteSpace(labelWarehouseId)
                    && !string.IsNullOrWhiteSpace(warehouseId)
                    && !labelWarehouseId.Equals(
                        warehouseId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                if (IsRememberedRequest(sign)
                    || IsRememberedInfo(sign)
                    || IsRememberedBoard(sign)
                    || IsRememberedStats(sign)
                    || sign.ZDO.GetBool(HelpChildKey))
                    continue;
                string text = sign.Vars.GetText();
                // A container-signs list counts as reusable even though its text is not blank.
                if (!IsBlankLabel(PlainText(text))
                    && !IsContainerSignsList(text))
                    continue;
                ServersideQoLZDO chest = NearestContainer(
                    sign, containers, range2);
                if (chest != null && !blanks.ContainsKey(chest))
                    blanks.Add(chest, sign);
            }
            return blanks;
        }

        /// <summary>
        /// Scans every known sign, not only storage signs. A chest is ignored if any ignore marker
        /// resolves to it.
        /// </summary>
        private HashSet<ServersideQoLZDO> DiscoverIgnored(
            List<ServersideQoLZDO> containers,
            float range2)
        {
            var ignored = new HashSet<ServersideQoLZDO>();
            foreach (ServersideQoLZDO sign in _signs)
            {
                if (!IgnoreMarker.IsMatch(
                    PlainText(sign.Vars.GetText())))
                    continue;
                ServersideQoLZDO chest = NearestContainer(
                    sign, containers, range2);
                if (chest != null) ignored.Add(chest);
            }
            return ignored;
        }

        /// <summary>
        /// Builds the spatial index once per containers list and reuses it on later calls with the
        /// same list.
        /// </summary>
        private SpatialLookup<ServersideQoLZDO> Lookup(
            List<ServersideQoLZDO> containers)
        {
            if (!_spatialLookups.TryGetValue(containers, out var lookup))
                return _spatialLookups[containers] = new(
                    containers,
                    c => c.ZDO.GetPosition().x,
                    c => c.ZDO.GetPosition().y,
                    c => c.ZDO.GetPosition().z);
            return lookup;
        }

        /// <summary>
        /// Results are memoised per containers list and per (sign, range2) pair, so the same sign
        /// asked about at a different range is looked up again. A null result is cached too.
        /// </summary>
        private ServersideQoLZDO NearestContainer(
            ServersideQoLZDO sign,
            List<ServersideQoLZDO> containers,
            float range2)
        {
            if (!_nearestMemo.TryGetValue(
                containers,
                out var memo))
                memo = _nearestMemo[containers] = new();
            if (memo.TryGetValue((sign, range2), out var cached))
                return cached;
            Vector3 position = sign.ZDO.GetPosition();
            var nearest = Lookup(containers).Nearest(
                position.x,
                position.y,
                position.z,
                range2);
            memo[(sign, range2)] = nearest;
            return nearest;
        }

        /// <summary>
        /// Reads the chest position that MarkAutomaticLabel stored on the sign. Missing keys
        /// default to NaN, so the distance comparison is false and a sign never linked is not
        /// counted as inside.
        /// </summary>
        private static bool LinkedInside(
            ServersideQoLZDO sign,
            WarehouseNode node)
        {
            Vector3 chestPosition = new Vector3(
                sign.ZDO.GetFloat(AutoChestXKey, float.NaN),
                sign.ZDO.GetFloat(AutoChestYKey, float.NaN),
                sign.ZDO.GetFloat(AutoChestZKey, float.NaN));
            return (chestPosition - node.Input.ZDO.GetPosition()).sqrMagnitude
                <= node.Radius * node.Radius;
        }

        /// <summary>
        /// Works only when a blank sign was found for the chest and returns null otherwise. The
        /// sign gets the localized item name and is marked managed with priority 0.
        /// </summary>
        private string CreateAutomaticLabel(
            string warehouseId,
            ServersideQoLZDO chest,
            ItemData item,
            Dictionary<ServersideQoLZDO, ServersideQoLZDO>
                blankSigns,
            string language)
        {
            ServersideQoLZDO sign;
            if (!blankSigns.TryGetValue(chest, out sign)) return null;
            string name = LocalizedItemName(item, language);
            if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
            sign.Vars.SetText("<color=white>" + name);
            MarkAutomaticLabel(
                sign,
                chest,
                item?.m_shared?.m_name,
                warehouseId,
                0);
            Logger.LogInfo("Reused blank sign and labeled chest '"
                + name + "'.");
            return name;
        }

        /// <summary>
        /// The stored chest position lets later passes link the sign to its chest by position. A
        /// priority outside 1 to 99 is stored as 0, so 150 becomes 0 and 42 stays 42.
        /// </summary>
        private static void MarkAutomaticLabel(
            ServersideQoLZDO sign,
            ServersideQoLZDO chest,
            string itemToken,
            string warehouseId,
            int priority)
        {
            var position = chest.ZDO.GetPosition();
            sign.ZDO.Set(AutoChestXKey, position.x);
            sign.ZDO.Set(AutoChestYKey, position.y);
            sign.ZDO.Set(AutoChestZKey, position.z);
            sign.ZDO.Set(AutoLabelManagedKey, true);
            sign.ZDO.Set(AutoLabelItemKey, itemToken ?? string.Empty);
            sign.ZDO.Set(
                AutoLabelWarehouseKey,
                warehouseId ?? string.Empty);
            sign.ZDO.Set(
                AutoLabelPriorityKey,
                priority >= 1
                    && priority <= 99
                        ? priority
                        : 0,
                false);
        }

        /// <summary>
        /// Handles only managed signs whose warehouse id matches this warehouse or is empty. An
        /// empty id is filled in, which adopts the sign into this warehouse. A reset text clears
        /// the token and priority but leaves the sign managed.
        /// </summary>
        private void RefreshAutomaticLabels(
            List<ServersideQoLZDO> containers,
            float range2,
            ContainerRegistryProcessor registry,
            string language,
            string warehouseId)
        {
            foreach (ServersideQoLZDO sign in StorageSigns)
            {
                string token = sign.ZDO.GetString(
                    AutoLabelItemKey, string.Empty);
                if (!sign.ZDO.GetBool(AutoLabelManagedKey, false)) continue;
                string labelWarehouseId = sign.ZDO.GetString(
                    AutoLabelWarehouseKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(labelWarehouseId)
                    && !labelWarehouseId.Equals(
                        warehouseId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(labelWarehouseId))
                    sign.ZDO.Set(AutoLabelWarehouseKey, warehouseId);
                if (WarehouseContainerPolicy.IsExplicitLabelReset(
                    PlainText(sign.Vars.GetText())))
                {
                    if (!sign.IsOwnerOrUnassigned())
                        sign.ClaimOwnership();
                    sign.ZDO.Set(
                        AutoLabelItemKey,
                        string.Empty);
                    sign.ZDO.Set(AutoLabelPriorityKey, 0, false);
                    continue;
                }
                ServersideQoLZDO chest = LinkedOrNearestContainer(
                    sign, containers, range2);
                // When _localStorage is set, only chests in it are refreshed.
                if (chest == null
                    || _localStorage != null
                        && !_localStorage.Contains(chest))
                    continue;

                if (string.IsNullOrWhiteSpace(token))
                {
                    // A missing token is recovered from the first non-empty stack in the chest. If
                    // that fails, it is looked up from the sign's own display text. If both fail,
                    // the sign is left as it is.
                    token = InventoryFor(registry, chest)
                        ?.Items
                        .FirstOrDefault(x=>x!=null
                            && x.m_stack>0
                            && x.m_shared!=null)?.m_shared?.m_name;
                    if (string.IsNullOrWhiteSpace(token))
                        token = FindTokenByDisplayName(
                            PlainText(sign.Vars.GetText()));
                    if (string.IsNullOrWhiteSpace(token)) continue;
                    MarkAutomaticLabel(
                        sign,
                        chest,
                        token,
                        warehouseId,
                        0);
                }

                int priority = sign.ZDO.GetInt(
                    AutoLabelPriorityKey);
                // A number the player added to the label becomes the stored priority, but only if
                // the name part still matches the token. Example: "Wood 3" on a sign whose token
                // matches "Wood" gives priority 3.
                if (WarehouseContainerPolicy.TryParseNumberedLabel(
                        PlainText(sign.Vars.GetText()),
                        out string labelName,
                        out int labelPriority)
                    && LabelNameMatchesToken(labelName, token))
                {
                    priority = labelPriority;
                    sign.ZDO.Set(AutoLabelPriorityKey, priority, false);
                }
                string text = FormatAutomaticLabel(
                    LocalizedTokenName(
                        token,
                        language),
                    priority);
                // The sign is rewritten only when the text differs exactly, which avoids an
                // ownership claim and a write on every pass.
                if (!string.Equals(
                    sign.Vars.GetText(),
                    text,
                    StringComparison.Ordinal))
                {
                    if (!sign.IsOwnerOrUnassigned())
                        sign.ClaimOwnership();
                    sign.Vars.SetText(text);
                }
            }
        }

        /// <summary>
        /// German names are searched before English ones, and the first entry whose normalised name
        /// matches gives the token.
        /// </summary>
        private static string FindTokenByDisplayName(string displayName)
        {
            string normalized = Normalize(displayName);
            return GermanDisplayNames
                .Concat(EnglishDisplayNames)
                .Where(x=>Normalize(x.Value)==normalized)
                .Select(x=>x.Key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Falls back from the display name for the resolved language, to the prefab name, to the
        /// raw token. A null token yields an empty string.
        /// </summary>
        private static string LocalizedTokenName(
            string token,
            string language)
        {
            var names = WarehouseLocalization.Resolve(language) == "de"
                ? GermanDisplayNames
                : EnglishDisplayNames;
            if (!string.IsNullOrWhiteSpace(token)
                && names.TryGetValue(
                    token,
                    out string name)
                && !string.IsNullOrWhiteSpace(name))
                return name;
            if (!string.IsNullOrWhiteSpace(token)
                && PrefabNames.TryGetValue(
                    token,
                    out string prefabName)
                && !string.IsNullOrWhiteSpace(prefabName))
                return prefabName;
            return token ?? string.Empty;
        }

        /// <summary>
        /// After normalising, the label matches if it equals the token, the token without "$item_",
        /// or its German, English or prefab name.
        /// </summary>
        private static bool LabelNameMatchesToken(
            string label,
            string token)
        {
            string normalizedLabel = Normalize(label);
            if (normalizedLabel == Normalize(token)
                || normalizedLabel == Normalize(
                    token?.Replace("$item_", string.Empty)))
                return true;
            if (GermanDisplayNames.TryGetValue(token ?? string.Empty, out string germanName)
                && normalizedLabel == Normalize(germanName))
                return true;
            if (EnglishDisplayNames.TryGetValue(
                    token ?? string.Empty,
                    out string englishName)
                && normalizedLabel == Normalize(englishName))
                return true;
            return PrefabNames.TryGetValue(
                    token ?? string.Empty,
                    out string prefabName)
                && normalizedLabel == Normalize(prefabName);
        }

        /// <summary>
        /// Example: ("Wood", 3) gives "&lt;color=white&gt;Wood &lt;size=60%&gt;3&lt;/size&gt;". A
        /// priority of 0 or 100 shows the name alone.
        /// </summary>
        private static string FormatAutomaticLabel(
            string name,
            int priority)
        {
            if (priority < 1
                || priority > 99)
                return "<color=white>" + name;
            return string.Format(
                "<color=white>{0} <size=60%>{1}</size>", name, priority);
        }

        /// <summary>
        /// Returns int.MaxValue unless the cache records this chest with the same item token (exact
        /// case) and the same warehouse (any case). Otherwise it passes the cached priority, or 0
        /// if none is cached, to the policy.
        /// </summary>
        private int FillPriority(
            ServersideQoLZDO chest,
            string warehouseId,
            string itemToken)
        {
            if (!_labelItemTokens.TryGetValue(chest, out string labelToken)
                || !string.Equals(
                    labelToken,
                    itemToken,
                    StringComparison.Ordinal)
                || !_labelWarehouseIds.TryGetValue(
                    chest,
                    out string labelWarehouseId)
                || !string.Equals(
                    labelWarehouseId,
                    warehouseId,
                    StringComparison.OrdinalIgnoreCase))
                return int.MaxValue;
            return WarehouseContainerPolicy.EffectiveFillPriority(
                _labelPriorities.TryGetValue(chest, out int priority)
                    ? priority
                    : 0);
        }

        /// <summary>
        /// Labels only unlabelled, registered chests that are not in use and whose non-empty stacks
        /// all share one item name. Empty chests are skipped. New names are added to labels so
        /// later steps in the same pass see them.
        /// </summary>
        private void LabelHomogeneousStores(
            string warehouseId,
            List<ServersideQoLZDO> stores,
            Dictionary<ServersideQoLZDO, string> labels,
            Dictionary<ServersideQoLZDO, ServersideQoLZDO>
                blankSigns,
            ContainerRegistryProcessor registry,
            string language)
        {
            if (!WarehouseConfig.Instance.AutoCreateLabels.Value) return;
            foreach (ServersideQoLZDO chest in stores)
            {
                if (labels.ContainsKey(chest)) continue;
                if (chest.Vars.GetInUse() || registry.GetState(chest) == null)
                    continue;
                List<ItemData> items = InventoryFor(registry, chest).Items
                    .Where(x=>x!=null && x.m_stack>0 && x.m_shared!=null)
                    .ToList();
                if (items.Count == 0) continue;
                string itemType = items[0].m_shared.m_name;
                if (items.Any(x=>x.m_shared.m_name != itemType)) continue;
                string name = CreateAutomaticLabel(
                    warehouseId,
                    chest,
                    items[0],
                    blankSigns,
                    language);
                if (!string.IsNullOrEmpty(name)) labels[chest] = name;
            }
        }

        private bool IsPrivateContainer(ServersideQoLZDO chest)
            => WarehouseContainerPolicy.IsPrivatePrefab(
                GetPrefabInfo(chest).PrefabName);

        /// <summary>
        /// Turns the label of each storage sign white when its nearest container is managed by the
        /// warehouse. Info, board, stats, blank, delete and clean signs are skipped.
        /// </summary>
        private void WhitenWarehouseLabels(
            List<ServersideQoLZDO> managed,
            List<ServersideQoLZDO> containers,
            float range2)
        {
            var inWarehouse = new HashSet<ServersideQoLZDO>(managed);
            foreach (ServersideQoLZDO sign in StorageSigns)
            {
                if (IsRememberedInfo(sign) || IsRememberedBoard(sign)
                    || IsRememberedStats(sign)) continue;
                string plain = PlainText(sign.Vars.GetText());
                if (IsBlankLabel(plain)
                    || DeleteMarker.IsMatch(plain)
                    || CleanMarker.IsMatch(plain))
                    continue;
                ServersideQoLZDO chest = NearestContainer(
                    sign, containers, range2);
                if (chest != null && inWarehouse.Contains(chest))
                    WriteWhite(sign, plain);
            }
        }

        private static void WriteWhite(
            ServersideQoLZDO sign,
            string plain)
        {
            // The prefix check ignores case, so signs that are already white are not claimed or
            // rewritten. A rewrite replaces the text with the plain text plus the white prefix.
            if (!(sign.Vars.GetText() ?? string.Empty)
                .StartsWith("<color=white>", StringComparison.OrdinalIgnoreCase))
            {
                if (!sign.IsOwnerOrUnassigned())
                    sign.ClaimOwnership();
                sign.Vars.SetText("<color=white>" + plain);
            }
        }

        /// <summary>
        /// True for an empty inventory, false for a null one. Otherwise every item must have the
        /// incoming item's name, with nulls compared as names.
        /// </summary>
        private static bool IsSingleItemType(
            IInventory inventory,
            ItemData incoming)
        {
            return inventory != null
                && (inventory.Items.Count == 0
                    || inventory.Items.All(x=>
                        x?.m_shared?.m_name
                            == incoming?.m_shared?.m_name));
        }

        /// <summary>
        /// Null entries and empty stacks are ignored, so an empty inventory counts as holding only
        /// warehouse items. A null inventory does not.
        /// </summary>
        private static bool ContainsOnlyWarehouseItems(
            IInventory inventory)
            => inventory != null
                && inventory.Items.All(item =>
                    item == null
                    || item.m_stack <= 0
                    || IsWarehouseItem(item));
    }
}
