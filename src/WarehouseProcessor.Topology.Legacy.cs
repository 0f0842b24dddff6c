/*
 * Keeps sign-to-warehouse links consistent as warehouses are renamed, discovered and validated.
 * DiscoverWarehouseNodes turns IN-marked signs that have a nearby container into nodes.
 * ValidateWarehouseNodes marks those nodes invalid using a cached global check, which
 * RefreshGlobalInputValidation rebuilds from persisted world signs and chests.
 * ReconcileLegacyWarehouseSigns reattaches stale links on other signs to the nearest valid node,
 * and MigrateWarehouseSigns rewrites links from an old name to a new one and passes per-warehouse
 * caches to MigrateWarehouseRuntimeState. Link writes go through SetWarehouseKey, which claims
 * ownership of a sign before changing its ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Moves every sign linked to oldId over to newId after the input sign is renamed; radius only
    /// appears in the log line. Board and stats groups are collected first from signs already
    /// pointing at either name, so a group whose members were only partly migrated still moves as a
    /// whole.
    /// </summary>
    private void MigrateWarehouseSigns(ServersideQoLZDO inputSign, string oldId, string newId, float radius)
    {
        int touched=0;
        string inputHelpGroup = inputSign.ZDO.GetString(HelpGroupKey,string.Empty);
        // Group identities are compared ordinally while warehouse ids ignore case, so "Main" and
        // "MAIN" match as ids but groups "a" and "A" stay separate.
        var stockGroups=new HashSet<string>(_signs.Where(sign=>sign.ZDO.GetString(BoardWarehouseKey,string.Empty).Equals(oldId,StringComparison.OrdinalIgnoreCase)||sign.ZDO.GetString(BoardWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)).Select(sign=>sign.ZDO.GetString(BoardGroupKey,string.Empty)).Where(group=>!string.IsNullOrWhiteSpace(group)),StringComparer.Ordinal);
        var statsGroups=new HashSet<string>(_signs.Where(sign=>
            sign.ZDO.GetString(StatsWarehouseKey,string.Empty).Equals(oldId,StringComparison.OrdinalIgnoreCase)
            || sign.ZDO.GetString(StatsWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)).Select(sign=>sign.ZDO.GetString(StatsGroupKey,string.Empty)).Where(group=>!string.IsNullOrWhiteSpace(group)),StringComparer.Ordinal);
        // Iterates over a copy of _signs and skips the input sign, whose help key is set after the
        // loop.
        foreach(ServersideQoLZDO sign in _signs.ToList().Where(sign=>!ReferenceEquals(sign,inputSign)))
        {
            bool signTouched=false;
            // Any role key still holding the old name is rewritten; touched counts signs rather
            // than keys, so a sign changed on several keys counts once.
            foreach(string key in new[]{RequestWarehouseKey,InfoWarehouseKey,BoardWarehouseKey,StatsWarehouseKey,HelpWarehouseKey})
            {
                if(!sign.ZDO.GetString(key,string.Empty).Equals(oldId,StringComparison.OrdinalIgnoreCase)) continue;
                SetWarehouseKey(sign,key,newId);signTouched=true;
            }
            string boardGroup=sign.ZDO.GetString(BoardGroupKey,string.Empty);
            if(!string.IsNullOrWhiteSpace(boardGroup)&&stockGroups.Contains(boardGroup)&&!sign.ZDO.GetString(BoardWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)){SetWarehouseKey(sign,BoardWarehouseKey,newId);signTouched=true;}
            string statsGroup=sign.ZDO.GetString(StatsGroupKey,string.Empty);
            if(!string.IsNullOrWhiteSpace(statsGroup)&&statsGroups.Contains(statsGroup)
                &&!sign.ZDO.GetString(StatsWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase))
            {SetWarehouseKey(sign,StatsWarehouseKey,newId);signTouched=true;}
            // Only update helpers in the input sign's own help group; do not copy the help target across an
            // entire board group.
            if(!string.IsNullOrWhiteSpace(inputHelpGroup)&&sign.ZDO.GetBool(HelpChildKey,false)
                &&sign.ZDO.GetString(HelpGroupKey,string.Empty)==inputHelpGroup
                &&!sign.ZDO.GetString(HelpWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase))
            {
                SetWarehouseKey(sign,HelpWarehouseKey,newId);signTouched=true;
            }
            // The text marker is checked separately because a sign may carry the old id in its
            // text without any matching ZDO key. IN markers are left alone because they define
            // warehouse names rather than link to them.
            var vars=sign.Vars;
            string authoritativeText=PlainText(vars.GetText());
            Match marker=Marker.Match(authoritativeText);
            if(marker.Success&&!marker.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase)
                &&marker.Groups["id"].Value.Equals(oldId,StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the payload verbatim and upper-cases the role, e.g. "[WH:old:board]x"
                // becomes "[WH:new:BOARD]x" when newId is "new".
                string rewritten=$"[WH:{newId}:{marker.Groups["role"].Value.ToUpperInvariant()}]{marker.Groups["payload"].Value}";
                // Ownership is claimed before the text is written, as SetWarehouseKey does for ZDO
                // keys.
                if(!sign.IsOwnerOrUnassigned())sign.ClaimOwnership();
                vars=sign.Vars;
                vars.SetText(rewritten);
                signTouched=true;
            }
            if(signTouched)touched++;
        }
        MigrateWarehouseRuntimeState(oldId,newId);
        // Marks newId dirty unconditionally, so the renamed warehouse is processed again even if
        // oldId was not dirty.
        _warehousesDirty.Add(newId);
        inputSign.ZDO.Set(HelpWarehouseKey,newId);
        Logger.LogInfo($"Warehouse renamed '{oldId}' -> '{newId}': migrated {touched} linked sign(s), including {stockGroups.Count} stock-board and {statsGroups.Count} statistics-board group(s) by persistent group identity (legacy radius {radius:0.#} m); board state and statistics history retained.");
    }
    /// <summary>
    /// Carries oldId's cached runtime entries over to newId. The stock snapshot and its time
    /// overwrite whatever newId held, and newId's time is cleared even when oldId had none. The
    /// cache file is saved only when oldId had a snapshot or a time, and oldId's timing and
    /// performance data is discarded rather than moved.
    /// </summary>
    private void MigrateWarehouseRuntimeState(string oldId,string newId)
    {
        bool hadSnapshot=_warehouseStockSnapshots.TryGetValue(oldId,out var snapshot);
        bool hadTime=_warehouseStockTimes.TryGetValue(oldId,out var snapshotTime);
        _warehouseStockSnapshots.Remove(oldId);
        _warehouseStockTimes.Remove(oldId);
        if(hadSnapshot){_warehouseStockSnapshots.Remove(newId);_warehouseStockSnapshots[newId]=snapshot;}
        _warehouseStockTimes.Remove(newId);
        if(hadTime){_warehouseStockTimes[newId]=snapshotTime;}
        if(hadSnapshot||hadTime)SaveStockCache();

        MoveRuntimeValue(_warehouseNextRun,oldId,newId);
        MoveRuntimeValue(_lastAwake,oldId,newId);
        MoveRuntimeValue(_lastCompleted,oldId,newId);
        _slowCycleLoggedAt.Remove(oldId);
        _slowSampleAt.Remove(oldId);
        _performanceWindows.Remove(oldId);
        _knownNodes.Remove(oldId);
        bool wasDirty=_warehousesDirty.Remove(oldId);
        MoveRuntimeValue(_deliveryNotices,oldId,newId);
        MoveRuntimeValue(_requestSearchNotices,oldId,newId);
        MoveRuntimeValue(_boardAwakeUntil,oldId,newId);
        if(wasDirty)_warehousesDirty.Add(newId);
        if(_freshlyReadWarehouses.Remove(oldId))_freshlyReadWarehouses.Add(newId);
        _networkOverview=null;
        _networkOverviewDirty=true;
    }
    /// <summary>
    /// Moves one entry from oldId to newId without overwriting. If newId already has a value, the
    /// old one is dropped, e.g. {old:1,new:2} becomes {new:2}. Nothing happens when oldId is
    /// absent.
    /// </summary>
    private static void MoveRuntimeValue<T>(Dictionary<string,T> values,string oldId,string newId)
    {
        if(!values.TryGetValue(oldId,out var value))return;
        values.Remove(oldId);
        if(!values.ContainsKey(newId))values[newId]=value;
    }
    /// <summary>
    /// Reattaches sign links to the nearest valid warehouse input within GroupRecoveryDistance. The
    /// method returns early when there are no valid nodes, so nothing is rewritten while every
    /// warehouse is invalid.
    /// </summary>
    private void ReconcileLegacyWarehouseSigns(List<WarehouseNode> network)
    {
        var valid=network.Where(node=>node.Valid).ToList();
        if(valid.Count==0)return;
        const float maximumDiscoveryDistance=GroupRecoveryDistance;
        float maximumDiscoveryDistance2=maximumDiscoveryDistance*maximumDiscoveryDistance;
        // A name counts as assigned if it belongs to a valid node, is stored as a sign's explicit
        // input key, or appears in any IN marker. Request, info and marker links to such names are
        // kept even when another warehouse is nearer.
        var assignedIds=new HashSet<string>(valid.Select(node=>node.Id),StringComparer.OrdinalIgnoreCase);
        foreach(ServersideQoLZDO sign in _signs)
        {
            string explicitInput=sign.ZDO.GetString(InputWarehouseKey,string.Empty);
            if(!string.IsNullOrWhiteSpace(explicitInput))assignedIds.Add(explicitInput.Trim());
            Match marker=Marker.Match(PlainText(sign.Vars.GetText()));
            if(marker.Success&&marker.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))
                assignedIds.Add(marker.Groups["id"].Value.Trim());
        }
        int recovered=0;
        // Each board group is placed by its anchor cell sign only, and every member gets the
        // anchor's warehouse. A group without an anchor yields null and is skipped. Groups are
        // repointed to the nearest warehouse even when their current name is assigned.
        foreach(var group in _signs.Where(sign=>!string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardGroupKey,string.Empty))).GroupBy(sign=>sign.ZDO.GetString(BoardGroupKey,string.Empty)).ToList())
        {
            var anchor=group.FirstOrDefault(sign=>sign.ZDO.GetInt(BoardCellKey,-1)==BoardAnchorCell);
            var target=NearestUnambiguousWarehouse(anchor,valid,maximumDiscoveryDistance2);
            if(target==null)continue;
            foreach(ServersideQoLZDO sign in group)if(SetWarehouseKey(sign,BoardWarehouseKey,target.Id))recovered++;
        }
        foreach(var group in _signs.Where(sign=>!string.IsNullOrWhiteSpace(sign.ZDO.GetString(StatsGroupKey,string.Empty))).GroupBy(sign=>sign.ZDO.GetString(StatsGroupKey,string.Empty)).ToList())
        {
            var anchor=group.FirstOrDefault(sign=>sign.ZDO.GetInt(StatsCellKey,-1)==StatsAnchorCell);
            var target=NearestUnambiguousWarehouse(anchor,valid,maximumDiscoveryDistance2);
            if(target==null)continue;
            foreach(ServersideQoLZDO sign in group)if(SetWarehouseKey(sign,StatsWarehouseKey,target.Id))recovered++;
        }
        // Signs are judged here by their own position, and help children always follow the nearest
        // warehouse.
        foreach(var sign in _signs)
        {
            var target=NearestUnambiguousWarehouse(sign,valid,maximumDiscoveryDistance2);
            if(target==null)continue;
            if(sign.ZDO.GetBool(HelpChildKey,false)&&SetWarehouseKey(sign,HelpWarehouseKey,target.Id))recovered++;
            foreach(string key in new[]{RequestWarehouseKey,InfoWarehouseKey})
            {
                string current=sign.ZDO.GetString(key,string.Empty);
                // Empty request or info keys stay empty, so recovery never links a sign that had
                // no link before.
                if(!string.IsNullOrWhiteSpace(current)&&!assignedIds.Contains(current)&&SetWarehouseKey(sign,key,target.Id))recovered++;
            }
            Match marker=Marker.Match(PlainText(sign.Vars.GetText()));
            if(marker.Success&&!marker.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))
            {
                var old=marker.Groups["id"].Value.Trim();
                if(!old.Equals(target.Id,StringComparison.OrdinalIgnoreCase)&&!assignedIds.Contains(old))
                {
                    string role=marker.Groups["role"].Value.ToUpperInvariant();
                    // OUT markers have no ZDO key and only get their text rewritten. Roles other
                    // than STATS, BOARD, INFO, REQ and OUT are left untouched and not counted.
                    string? key=role=="STATS"?StatsWarehouseKey:role=="BOARD"?BoardWarehouseKey:role=="INFO"?InfoWarehouseKey:role=="REQ"?RequestWarehouseKey:null;
                    bool unknownRole=role!="OUT"&&key==null;
                    if(!unknownRole)
                    {
                        if(!sign.IsOwnerOrUnassigned())sign.ClaimOwnership();
                        sign.Vars.SetText($"[WH:{target.Id}:{role}]"+marker.Groups["payload"].Value);
                        if(key!=null)SetWarehouseKey(sign,key,target.Id);
                        recovered++;
                    }
                }
            }
        }
        if(recovered>0)
            Logger.LogInfo($"Recovered {recovered} stale sign link(s) by nearby warehouse identity (within {GroupRecoveryDistance:0} m); board groups and sleep/wake panels reattached.");
    }
    /// <summary>
    /// Returns the warehouse whose input container is nearest the sign within maxDistance2, or null
    /// when the two nearest are too close to call. The tie test compares squared distances, so 10 m
    /// and 10.04 m (100 and about 100.8) are ambiguous, while 30 m and 30.1 m (900 and about 906)
    /// are not.
    /// </summary>
    private static WarehouseNode? NearestUnambiguousWarehouse(ServersideQoLZDO? sign,List<WarehouseNode> warehouses,float maxDistance2)
    {
        if(sign==null)return null;
        var nearest=warehouses.Select(node=>new{Node=node,Distance2=Distance2(sign,node.Input)}).Where(item=>item.Distance2<=maxDistance2).OrderBy(item=>item.Distance2).Take(2).ToList();
        if(nearest.Count==0)return null;
        if(nearest.Count>1&&Mathf.Abs(nearest[1].Distance2-nearest[0].Distance2)<1f)return null;
        return nearest[0].Node;
    }
    /// <summary>
    /// Writes a link only when the value changes, ignoring case, and reports whether it did.
    /// Callers count recovered links from the result, so "main" over "Main" is neither written nor
    /// counted.
    /// </summary>
    private static bool SetWarehouseKey(ServersideQoLZDO sign,string key,string id)
    {
        if(sign.ZDO.GetString(key,string.Empty).Equals(id,StringComparison.OrdinalIgnoreCase))return false;
        if(!sign.IsOwnerOrUnassigned())sign.ClaimOwnership();
        sign.ZDO.Set(key,id);
        return true;
    }
    /// <summary>
    /// Builds one node per IN-marked sign that has a container within markerRange2; IN signs
    /// without one produce no node. As a side effect, the radius parsed from the payload is stored
    /// on the sign's ZDO.
    /// </summary>
    private List<WarehouseNode> DiscoverWarehouseNodes(List<ServersideQoLZDO> containers,float markerRange2)
    {
        var nodes=new List<WarehouseNode>();
        foreach(ServersideQoLZDO sign in _signs)
        {
            var vars=sign.Vars;
            Match match=Marker.Match(PlainText(vars.GetText()));
            if(!match.Success||!match.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
            ServersideQoLZDO? input=NearestContainer(sign,containers,markerRange2);
            if(input==null)continue;
            float radius=ParseInputRadius(match.Groups["payload"].Value);
            sign.ZDO.Set(InputRadiusKey,radius);
            nodes.Add(new WarehouseNode(match.Groups["id"].Value,sign,input,radius,ResolveLanguage(match.Groups["payload"].Value)));
        }
        return nodes;
    }

    /// <summary>
    /// Applies cached global validation results to nodes and refreshes the cache only when needed.
    /// The signature combines the nodes, all IN signs and the minimum distance setting, each sorted
    /// ordinally so the order of _signs does not matter. A rebuild happens when the signature
    /// changes, when an IN sign has no cached result, or after five minutes.
    /// </summary>
    private void ValidateWarehouseNodes(List<WarehouseNode> nodes,float markerRange2)
    {
        var inputUids=new HashSet<string>(StringComparer.Ordinal);
        var inputTopology=new List<string>();
        foreach(ServersideQoLZDO sign in _signs)
        {
            Match marker=Marker.Match(PlainText(sign.Vars.GetText()));
            if(!marker.Success||!marker.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
            string uid=sign.ZDO.m_uid.ToString();
            inputUids.Add(uid);
            inputTopology.Add(uid+":"+marker.Groups["id"].Value+":"+sign.ZDO.GetPosition().ToString("R"));
        }
        string topologySignature=string.Join(";",nodes.Select(node=>$"{node.Sign.ZDO.m_uid}:{node.Id}:{node.Input.ZDO.m_uid}:{node.Input.ZDO.GetPosition().ToString("R")}:{node.Radius.ToString("R",CultureInfo.InvariantCulture)}").OrderBy(result=>result,StringComparer.Ordinal))+"|"+string.Join(";",inputTopology.OrderBy(result=>result,StringComparer.Ordinal))+"|"+WarehouseConfig.Instance.MinimumWarehouseDistance.Value.ToString("R",CultureInfo.InvariantCulture);
        if(inputUids.Any(uid=>!_globalInputErrors.ContainsKey(uid))||topologySignature!=_validatedTopology||(WarehouseClock.UtcNow-_globalInputValidationAt).TotalMinutes>=5d)
        {
            // If the refresh returns early or fails, _globalInputValidationAt is not advanced. The
            // five-minute condition then stays true, so the next call retries even though the
            // signature was stored.
            RefreshGlobalInputValidation(markerRange2);
            _validatedTopology=topologySignature;
        }
        foreach(WarehouseNode node in nodes)
        {
            // An empty error string marks an accepted input; nodes with no entry keep their
            // current validity.
            if(_globalInputErrors.TryGetValue(node.Sign.ZDO.m_uid.ToString(),out string? error)&&!string.IsNullOrWhiteSpace(error))
            {
                node.Valid=false;node.Error=error;
            }
        }
    }
    /// <summary>
    /// Validates every IN marker in the persisted world, not only loaded signs, and caches results
    /// in _globalInputErrors keyed by sign uid. Each result is empty when accepted, or NO_INPUT,
    /// DUPLICATE or a TOO_CLOSE record. Exceptions are logged and leave the cache filled only as
    /// far as it got.
    /// </summary>
    private void RefreshGlobalInputValidation(float markerRange2)
    {
        try
        {
            var persistedContainers=new List<ZDO>();var persistedSigns=new List<PersistedSign>();
            if(!ReadWorldChestsAndSigns(persistedContainers,persistedSigns))return;
            var persistedLookup=new PersistedContainerSpatialLookup(persistedContainers);
            var candidates=new List<PersistedInputCandidate>();
            int inputsWithoutChest=0;
            _globalInputErrors.Clear();
            foreach(PersistedSign sign in persistedSigns)
            {
                Match match=Marker.Match(sign.Text);
                if(!match.Success||!match.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
                ZDO? input=persistedLookup.Nearest(sign.Zdo,markerRange2);
                string requestedId=match.Groups["id"].Value.Trim();
                if(input==null){_globalInputErrors[sign.Zdo.m_uid.ToString()]="NO_INPUT";inputsWithoutChest++;Logger.LogWarning($"IN '{requestedId}' rejected: no input chest found within {Mathf.Sqrt(markerRange2):0.#} m.");continue;}
                // Counts signs linking boards, stats, requests or info to this name within 120 m
                // of the chest (14400 is 120 squared). This count and the canonical flag feed the
                // ordering below.
                int protection=persistedSigns.Count(other=>(other.Zdo.GetString(BoardWarehouseKey,string.Empty).Equals(requestedId,StringComparison.OrdinalIgnoreCase)
                    ||other.Zdo.GetString(StatsWarehouseKey,string.Empty).Equals(requestedId,StringComparison.OrdinalIgnoreCase)
                    ||other.Zdo.GetString(RequestWarehouseKey,string.Empty).Equals(requestedId,StringComparison.OrdinalIgnoreCase)
                    ||other.Zdo.GetString(InfoWarehouseKey,string.Empty).Equals(requestedId,StringComparison.OrdinalIgnoreCase))
                    &&(other.Zdo.GetPosition()-input.GetPosition()).sqrMagnitude<=14400f);
                candidates.Add(new PersistedInputCandidate(requestedId,sign.Zdo,input,protection,sign.Zdo.GetBool(InputCanonicalKey,false)));
            }
            var accepted=new List<PersistedInputCandidate>();
            float minimum=Mathf.Max(1f,WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
            // Acceptance is greedy in the order set by WarehouseDuplicatePolicy, so an earlier
            // candidate keeps its name and position and later ones are rejected against it.
            candidates.Sort((left,right)=>WarehouseDuplicatePolicy.Compare(left.Canonical,left.Infrastructure,left.Sign.m_uid.ToString(),right.Canonical,right.Infrastructure,right.Sign.m_uid.ToString()));
            foreach(PersistedInputCandidate candidate in candidates)
            {
                // Names clash ignoring case, so "Mine" after "MINE" is a DUPLICATE.
                if(accepted.FirstOrDefault(item=>item.Id.Equals(candidate.Id,StringComparison.OrdinalIgnoreCase))!=null){_globalInputErrors[candidate.Sign.m_uid.ToString()]="DUPLICATE";Logger.LogWarning($"IN '{candidate.Id}' rejected: warehouse name already exists.");continue;}
                // Distance is checked only against accepted inputs, so a rejected candidate blocks
                // nobody. The minimum is at least 1 m even if the setting is lower.
                PersistedInputCandidate? conflict=accepted.FirstOrDefault(item=>WarehouseDistancePolicy.IsTooClose(Vector3.Distance(item.Input.GetPosition(),candidate.Input.GetPosition()),minimum));
                // The error packs the conflicting name in upper case plus the distance and minimum
                // rounded to whole metres, e.g. "TOO_CLOSE|MAIN|12|20".
                if(conflict!=null){var distance=Vector3.Distance(conflict.Input.GetPosition(),candidate.Input.GetPosition());_globalInputErrors[candidate.Sign.m_uid.ToString()]=$"TOO_CLOSE|{conflict.Id.ToUpperInvariant()}|{distance:0}|{minimum:0}";Logger.LogWarning($"IN '{candidate.Id}' rejected: {distance:0.#} m from '{conflict.Id}', minimum is {minimum:0.#} m.");continue;}
                accepted.Add(candidate);
                // Accepted inputs are flagged canonical on the persisted ZDO, so later sorts see
                // the flag.
                if(!candidate.Canonical)candidate.Sign.Set(InputCanonicalKey,true);
                _globalInputErrors[candidate.Sign.m_uid.ToString()]=string.Empty;
            }
            var acceptedIds=new HashSet<string>(accepted.Select(item=>item.Id),StringComparer.OrdinalIgnoreCase);
            bool snapshotChanged=false;
            // Stock snapshots for names no longer accepted are purged, and the cache is saved once
            // if any were removed.
            foreach(string id in _warehouseStockSnapshots.Keys.Where(item=>!acceptedIds.Contains(item)).ToList())
            {
                _warehouseStockSnapshots.Remove(id);
                _warehouseStockTimes.Remove(id);
                _freshlyReadWarehouses.Remove(id);
                snapshotChanged=true;
            }
            if(snapshotChanged)SaveStockCache();
            _globalInputValidationAt=WarehouseClock.UtcNow;
            // The blocked count adds IN markers with no chest, which never became candidates, to
            // the rejected candidates.
            Logger.LogInfo($"Global warehouse topology: {accepted.Count} accepted, "
                +$"{candidates.Count-accepted.Count+inputsWithoutChest} blocked IN marker(s).");
        }
        catch(Exception ex){Logger.LogWarning("Global warehouse topology validation failed: "+ex.Message);}
    }
}
