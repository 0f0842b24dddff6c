/*
 * Keeps the warehouse network consistent around IN marker signs. A rename rewrites every linked
 * sign key, marker text and help sign from the old id to the new one, then moves per-warehouse
 * runtime state. Discovery pairs each IN marker with the nearest loaded container. Validation
 * compares a cheap set of per-pass facts with stored ones and runs a full persisted-world scan
 * only when GlobalScanPolicy asks; that scan records rejection codes in _globalInputErrors.
 * Validation must run before the help-sign updates, because it sets node.Valid and node.Error,
 * which they render as status or localized errors.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// The radius argument only appears in the log line; linked signs are found by stored keys,
        /// group identity and marker text, not by distance.
        /// </summary>
        private void MigrateWarehouseSigns(ServersideQoLZDO inputSign, string oldId, string newId, float radius)
        { int touched=0; string thisGroup=inputSign.ZDO.GetString(HelpGroupKey,string.Empty);
          // Both group sets are built before the loop changes any keys, so a board group counts
          // whether its warehouse key still says oldId or already says newId. Ids match ignoring
          // case, but group names match ordinally.
          HashSet<string> wantedBoardGroups=new HashSet<string>(_signs.Where(sign=>sign.ZDO.GetString(BoardWarehouseKey,string.Empty).Equals(oldId,StringComparison.OrdinalIgnoreCase)||sign.ZDO.GetString(BoardWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)).Select(sign=>sign.ZDO.GetString(BoardGroupKey,string.Empty)).Where(group=>!String.IsNullOrWhiteSpace(group)),StringComparer.Ordinal);
          HashSet<string> wantedStatisticsGroups=new HashSet<string>(_signs.Where(sign=>sign.ZDO.GetString(StatsWarehouseKey,string.Empty).Equals(oldId,StringComparison.OrdinalIgnoreCase)||sign.ZDO.GetString(StatsWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)).Select(sign=>sign.ZDO.GetString(StatsGroupKey,string.Empty)).Where(group=>!String.IsNullOrWhiteSpace(group)),StringComparer.Ordinal);
          // ToList takes a snapshot because the loop writes to sign ZDOs. The renamed input sign
          // is skipped here and gets its help warehouse key only after the loop.
          foreach(ServersideQoLZDO sign in _signs.Where(sign=>!ReferenceEquals(sign,inputSign)).ToList())
          { bool signTouched=false; foreach(int key in new[]{RequestWarehouseKey,InfoWarehouseKey,BoardWarehouseKey,StatsWarehouseKey,HelpWarehouseKey,AutoLabelWarehouseKey})
            { if(sign.ZDO.GetString(key,string.Empty).Equals(oldId,StringComparison.OrdinalIgnoreCase)){SetWarehouseKey(sign,key,newId);signTouched=true;} }
            string boardGroup=sign.ZDO.GetString(BoardGroupKey,string.Empty);
            // A board sign whose own key is unset or stale still follows the rename when its group
            // matched a board of either id. For example, a group "g1" with one sign on "old" and
            // one on "" moves both to newId.
            if(!String.IsNullOrWhiteSpace(boardGroup)&&wantedBoardGroups.Contains(boardGroup)&&!sign.ZDO.GetString(BoardWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)){SetWarehouseKey(sign,BoardWarehouseKey,newId);signTouched=true;}
            string statisticsGroup=sign.ZDO.GetString(StatsGroupKey,string.Empty);
            if(!String.IsNullOrWhiteSpace(statisticsGroup)&&wantedStatisticsGroups.Contains(statisticsGroup)&&!sign.ZDO.GetString(StatsWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)){SetWarehouseKey(sign,StatsWarehouseKey,newId);signTouched=true;}
            // Only help child signs that share this input's non-blank help group are redirected.
            if(!String.IsNullOrWhiteSpace(thisGroup)&&sign.ZDO.GetBool(HelpChildKey,false)&&sign.ZDO.GetString(HelpGroupKey,string.Empty)==thisGroup&&!sign.ZDO.GetString(HelpWarehouseKey,string.Empty).Equals(newId,StringComparison.OrdinalIgnoreCase)){SetWarehouseKey(sign,HelpWarehouseKey,newId);signTouched=true;}
            ServersideQoLZDO.ZDOVars vars=sign.Vars;
            string text=PlainText(vars.GetText());
            Match marker=Marker.Match(text);
            // IN markers are left alone. Every other marker naming oldId is rewritten, so OUT,
            // info and board markers point at the new name.
            if(marker.Success&&!marker.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase)&&marker.Groups["id"].Value.Equals(oldId,StringComparison.OrdinalIgnoreCase))
            {
                // The text is rebuilt from the PlainText result, with the role uppercased and the
                // payload appended after the bracket. For example, role "out" and payload " x"
                // with newId "north" give "[WH:north:OUT] x".
                string replacement="[WH:"+newId+":"+marker.Groups["role"].Value.ToUpperInvariant()+"]"+marker.Groups["payload"].Value;
                if(!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
                
            // Vars is read again after a possible ownership claim, before the text is written.
            vars = sign.Vars;
            vars.SetText(replacement);
                signTouched=true;
            }
            if(signTouched)touched++; }
          // The new id is marked dirty even if the old one was not. The input sign's key is set
          // directly, without claiming ownership.
          MigrateWarehouseRuntimeState(oldId,newId); _warehousesDirty.Add(newId); inputSign.ZDO.Set(HelpWarehouseKey,newId);
          Logger.LogInfo($"Warehouse renamed '{oldId}' -> '{newId}': migrated {touched} linked sign(s), including {wantedBoardGroups.Count} stock-board and {wantedStatisticsGroups.Count} statistics-board group(s) by persistent group identity (legacy radius {radius:0.#} m); board state and statistics history retained.") ; }
        /// <summary>
        /// Two collisions are resolved differently. For snapshots and stock times, any existing
        /// newId entry is dropped so the old warehouse's data wins. MoveRuntimeValue keeps an
        /// existing newId entry instead. Performance and panel data for the old id are discarded,
        /// not moved.
        /// </summary>
        private void MigrateWarehouseRuntimeState(string oldId,string newId)
        { bool hadSnapshot=_warehouseStockSnapshots.TryGetValue(oldId,out Dictionary<string,int> snapshot); if(hadSnapshot){_warehouseStockSnapshots.Remove(oldId);_warehouseStockSnapshots.Remove(newId);_warehouseStockSnapshots[newId]=snapshot;}
          // The stock time for newId is removed even when oldId had none, so a stale time never
          // survives on the new name.
          DateTime stockTime=DateTime.MinValue; bool hadStockTime=_warehouseStockTimes.TryGetValue(oldId,out stockTime); _warehouseStockTimes.Remove(oldId); _warehouseStockTimes.Remove(newId); if(hadStockTime)_warehouseStockTimes[newId]=stockTime;
          // The stock cache is saved only when a snapshot or time actually moved.
          if(hadSnapshot||hadStockTime)SaveStockCache();
          MoveRuntimeValue(_warehouseNextRun,oldId,newId); MoveRuntimeValue(_lastAwake,oldId,newId); MoveRuntimeValue(_lastCompleted,oldId,newId);
          _slowCycleLoggedAt.Remove(oldId); _slowSampleAt.Remove(oldId); _performanceWindows.Remove(oldId); _knownNodes.Remove(oldId);
          // Panel positions are cleared for both ids. Entries in the accepted-id list that match
          // oldId, ignoring case, become newId in place.
          _panelPositions.Remove(oldId); _acceptedWarehouseIds=_acceptedWarehouseIds.Select(known=>known.Equals(oldId,StringComparison.OrdinalIgnoreCase)?newId:known).ToList(); _panelPositions.Remove(newId);
          bool dirty=_warehousesDirty.Remove(oldId); MoveRuntimeValue(_deliveryNotices,oldId,newId); MoveRuntimeValue(_noSpace,oldId,newId); MoveRuntimeValue(_noSpaceNotices,oldId,newId); MoveRuntimeValue(_requestSearchNotices,oldId,newId); if(dirty)_warehousesDirty.Add(newId);
          // Clearing the cached overview and setting the dirty flag make the network overview
          // rebuild under the new name.
          if(_freshlyReadWarehouses.Remove(oldId))_freshlyReadWarehouses.Add(newId); _networkOverview=null; _networkOverviewDirty=true; }
        /// <summary>
        /// The oldId entry is always removed. Its value lands under newId only if that key is free.
        /// For example, {old:5,new:7} becomes {new:7}, and {old:5} becomes {new:5}.
        /// </summary>
        private static void MoveRuntimeValue<T>(Dictionary<string,T> values,string oldId,string newId)
        { if(values.TryGetValue(oldId,out T value)){values.Remove(oldId); if(!values.ContainsKey(newId))values[newId]=value;} }
        /// <summary>
        /// Returns false without claiming ownership when the key already holds the id, ignoring
        /// case. This avoids ownership churn on signs that need no change.
        /// </summary>
        private static bool SetWarehouseKey(ServersideQoLZDO sign,int key,string id)
        { if(sign.ZDO.GetString(key,string.Empty).Equals(id,StringComparison.OrdinalIgnoreCase))return false;
          if(!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership(); sign.ZDO.Set(key,id); return true; }
        /// <summary>
        /// markerRange2 is a squared distance; the NO_INPUT warning takes its square root for
        /// display. IN markers with no container in range produce no node. Each paired sign gets
        /// its parsed radius written to InputRadiusKey.
        /// </summary>
        private List<WarehouseNode> DiscoverWarehouseNodes(List<ServersideQoLZDO> containers,float markerRange2)
        { List<WarehouseNode> result=new List<WarehouseNode>();
          foreach(ServersideQoLZDO sign in _signs)
          { ServersideQoLZDO.ZDOVars vars=sign.Vars;
            Match match=Marker.Match(PlainText(vars.GetText()));
            if(!match.Success||!match.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
            ServersideQoLZDO input=NearestContainer(sign,containers,markerRange2);
            if(input==null)continue; float radius=ParseInputRadius(match.Groups["payload"].Value); sign.ZDO.Set(InputRadiusKey,radius); result.Add(new WarehouseNode(match.Groups["id"].Value,sign,input,radius,ResolveLanguage(match.Groups["payload"].Value))); }
          return result; }
        /// <summary>
        /// Facts are keyed "CFG" for the minimum distance, "M:uid" for each loaded IN marker (id,
        /// position, radius), and "N:uid" for each pairing (chest uid, position). A changed fact or
        /// a new IN marker can trigger a full scan.
        /// </summary>
        private void ValidateWarehouseNodes(List<WarehouseNode> nodes,float markerRange2)
        { HashSet<string> inputUids=new HashSet<string>(StringComparer.Ordinal);
          Dictionary<string,string> facts=new Dictionary<string,string>(StringComparer.Ordinal)
          { {"CFG",WarehouseConfig.Instance.MinimumWarehouseDistance.Value.ToString("R",CultureInfo.InvariantCulture)} };
          foreach(ServersideQoLZDO sign in _signs)
          { ServersideQoLZDO.ZDOVars vars=sign.Vars;
            Match match=Marker.Match(PlainText(vars.GetText()));
            if(!match.Success||!match.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
            string key=sign.ZDO.m_uid.ToString(); inputUids.Add(key);
            facts["M:"+key]=$"{match.Groups["id"].Value}:{sign.ZDO.GetPosition().ToString("R")}:{ParseInputRadius(match.Groups["payload"].Value).ToString("R",CultureInfo.InvariantCulture)}"; }
          foreach(WarehouseNode node in nodes)
            facts["N:"+node.Sign.ZDO.m_uid.ToString()]=$"{node.Input.ZDO.m_uid.ToString()}:{node.Input.ZDO.GetPosition().ToString("R")}";
          // A fact counts as changed when it is new, when it differs from a stored fact that is
          // not a pending "~" value, or when a fact of the last pass is gone (a removed IN marker
          // or input chest). A pending node fact is tolerated until the fast path promotes it.
          // With nothing changed, FirstOrDefault gives a default pair whose Key is null.
          KeyValuePair<string,string> changedFact=facts.FirstOrDefault(pair=>!_validatedTopologyParts.TryGetValue(pair.Key,out string previousFact)||(previousFact!=pair.Value&&!previousFact.StartsWith("~",StringComparison.Ordinal)));
          // When no current fact changed, the first key from the last pass that is now missing is
          // reported, such as a marker that was removed.
          string changed=changedFact.Key??_localTopologyKeys.FirstOrDefault(key=>!facts.ContainsKey(key));
          // This pass's keys become the baseline for detecting removals on the next pass.
          _localTopologyKeys.Clear(); _localTopologyKeys.UnionWith(facts.Keys);
          // An IN marker is pending when a full scan has never recorded it. Accepted markers store
          // an empty error string, so they are not pending.
          bool hasPendingIn=inputUids.Any(id=>!_globalInputErrors.ContainsKey(id));
          bool full=GlobalScanPolicy.ShouldValidateTopology(hasPendingIn,changed!=null,WarehouseClock.UtcNow,_globalInputValidationAt);
          if(full)
          { if(_validatedTopologyParts.Count>0&&(changed!=null||hasPendingIn))Logger.LogInfo("Warehouse topology revalidation: "+(changed!=null?$"changed '{changed}'":"new IN marker")+".");
            Dictionary<string,string> revalidated=new Dictionary<string,string>(StringComparer.Ordinal);
            // The full scan writes its own M facts and "~"-prefixed N facts. Those overwrite
            // stored values, and local facts only fill keys the scan did not produce.
            RefreshGlobalInputValidation(markerRange2,revalidated);
            foreach(KeyValuePair<string,string> validated in revalidated)_validatedTopologyParts[validated.Key]=validated.Value;
            foreach(KeyValuePair<string,string> fact in facts)if(!revalidated.ContainsKey(fact.Key))_validatedTopologyParts[fact.Key]=fact.Value;
          }
          else
          {
            foreach(KeyValuePair<string,string> fact in facts)
            {
              // Keys with no stored fact are skipped; new facts are stored only during a full
              // pass.
              if(!_validatedTopologyParts.TryGetValue(fact.Key,out string previousFact))continue;
              // A pending "~" fact is promoted once the current fact matches it.
              if(previousFact.Length==fact.Value.Length+1&&previousFact.StartsWith("~",StringComparison.Ordinal)&&String.CompareOrdinal(previousFact,1,fact.Value,0,fact.Value.Length)==0)_validatedTopologyParts[fact.Key]=fact.Value;
            }
          }
          // A known persisted rejection for a marker wins over a fast IN parse.
          foreach(WarehouseNode node in nodes)
          { string error;
            // A marker with an empty stored error keeps the node's own validity. Any non-blank
            // code marks it invalid.
            if(_globalInputErrors.TryGetValue(node.Sign.ZDO.m_uid.ToString(),out error)&&!String.IsNullOrWhiteSpace(error)){node.Valid=false;node.Error=error;} }
        }
        /// <summary>
        /// Works on the persisted world returned by ScanWorld rather than the loaded _signs. If
        /// ScanWorld fails, errors and the validation time stay unchanged. Failures are logged, not
        /// rethrown.
        /// </summary>
        private void RefreshGlobalInputValidation(float markerRange2,Dictionary<string,string> facts)
        { try
          { if(!ScanWorld(out List<ZDO> containers,out List<PersistedSign> signs)) return;
            PersistedContainerSpatialLookup spatialLookup=new PersistedContainerSpatialLookup(containers);
            List<PersistedInputCandidate> candidates=new List<PersistedInputCandidate>();
            int inputsWithoutChest=0;
            // Errors are rebuilt from scratch, so markers gone from the world lose their entries.
            _globalInputErrors.Clear();
            foreach(PersistedSign persisted in signs)
            { Match match=Marker.Match(persisted.Text);
              if(!match.Success||!match.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
              ZDO input=spatialLookup.Nearest(persisted.Zdo,markerRange2); string id=match.Groups["id"].Value.Trim();
              // The M fact uses the untrimmed id and the same format as the local pass, so
              // unchanged markers compare equal there.
              string zdoId=persisted.Zdo.m_uid.ToString(); facts["M:"+zdoId]=$"{match.Groups["id"].Value}:{persisted.Zdo.GetPosition().ToString("R")}:{ParseInputRadius(match.Groups["payload"].Value).ToString("R",CultureInfo.InvariantCulture)}";
              if(input!=null){ facts["N:"+zdoId]="~"+input.m_uid.ToString()+":"+input.GetPosition().ToString("R"); }
              if(input==null)
              { _globalInputErrors[persisted.Zdo.m_uid.ToString()]="NO_INPUT"; inputsWithoutChest++; Logger.LogWarning($"IN '{id}' rejected: no input chest found within {Mathf.Sqrt(markerRange2):0.#} m."); continue; }
              candidates.Add(new PersistedInputCandidate(id,persisted.Zdo,input,persisted.Zdo.GetBool(InputCanonicalKey,false))); }
            // The minimum distance is clamped to at least 1 m; a configured 0 becomes 1.
            List<PersistedInputCandidate> accepted=new List<PersistedInputCandidate>(); float minimum=Mathf.Max(1f,WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
            // The sort order decides which candidate wins a name or distance conflict. Earlier
            // candidates are accepted first and block later ones.
            candidates.Sort((left,right)=>WarehouseDuplicatePolicy.Compare(left.Canonical,left.Sign.m_uid.ToString(),right.Canonical,right.Sign.m_uid.ToString()));
            foreach(PersistedInputCandidate candidate in candidates)
            { if(accepted.FirstOrDefault(item=>item.Id.Equals(candidate.Id,StringComparison.OrdinalIgnoreCase))!=null)
              { _globalInputErrors[candidate.Sign.m_uid.ToString()]="DUPLICATE"; Logger.LogWarning($"IN '{candidate.Id}' rejected: warehouse name already exists."); continue; }
              PersistedInputCandidate conflict=accepted.FirstOrDefault(item=>WarehouseDistancePolicy.IsTooClose(Vector3.Distance(item.Input.GetPosition(),candidate.Input.GetPosition()),minimum));
              if(conflict!=null)
              { float gap=Vector3.Distance(conflict.Input.GetPosition(),candidate.Input.GetPosition()); _globalInputErrors[candidate.Sign.m_uid.ToString()]=$"TOO_CLOSE|{conflict.Id.ToUpperInvariant()}|{gap:0}|{minimum:0}"; Logger.LogWarning($"IN '{candidate.Id}' rejected: {gap:0.#} m from '{conflict.Id}', minimum is {minimum:0.#} m."); continue; }
              // A winner is flagged canonical, which the comparer receives on later scans. An
              // empty error string marks the marker as validated and accepted.
              accepted.Add(candidate); if(!candidate.Canonical)candidate.Sign.Set(InputCanonicalKey,true); _globalInputErrors[candidate.Sign.m_uid.ToString()]=string.Empty; }
            _acceptedWarehouseIds=accepted.Select(item=>item.Id).ToList();
            HashSet<string> acceptedIds=new HashSet<string>(accepted.Select(item=>item.Id),StringComparer.OrdinalIgnoreCase); bool cacheChanged=false;
            // Stock data for any id no longer accepted is dropped, together with its time and
            // freshness marks.
            foreach(string staleId in _warehouseStockSnapshots.Keys.Where(id=>!acceptedIds.Contains(id)).ToList()){ _warehouseStockSnapshots.Remove(staleId); _warehouseStockTimes.Remove(staleId); _freshlyReadWarehouses.Remove(staleId); cacheChanged=true; }
            if(cacheChanged)SaveStockCache();
            _globalInputValidationAt=WarehouseClock.UtcNow;
            // The blocked count adds rejected candidates to markers that had no chest.
            Logger.LogInfo($"Global warehouse topology: {accepted.Count} accepted, {candidates.Count - accepted.Count + inputsWithoutChest} blocked IN marker(s).");
          } catch(Exception error){ Logger.LogWarning("Global warehouse topology validation failed: "+error.Message); } }
        /// <summary>
        /// A node's help sign is the help child sharing its non-blank help group. Nodes without one
        /// are skipped after the text is built. The sign is written only when its text differs.
        /// </summary>
        private void UpdateInputHelpSigns(List<WarehouseNode> nodes)
        { float minimum = Mathf.Max(1f,WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
          foreach(WarehouseNode node in nodes)
          { string group=node.Sign.ZDO.GetString(HelpGroupKey,string.Empty);
            ServersideQoLZDO help=_signs.FirstOrDefault(sign=>!String.IsNullOrWhiteSpace(group)&&sign.ZDO.GetBool(HelpChildKey,false)&&sign.ZDO.GetString(HelpGroupKey,string.Empty)==group);
            // Only a language that resolves to "de" gives German text; anything else gives
            // English.
            bool german=WarehouseLocalization.Resolve(node.Language)=="de";
            string localizedError=FormatInputError(node.Error,german,minimum,WarehouseConfig.Instance.MarkerDistance.Value);
            string text=node.Valid?$"<color=#80ffff>{(german?"LAGER":"WAREHOUSE")} {node.Id.ToUpperInvariant()}\n<color=white>RADIUS {node.Radius:0.#} M\n<color=#80ff80>{(german?"ABSTAND OK":"DISTANCE OK")}\n<color=white>REQ: {WarehouseLocalization.Text(node.Language,"request.example_item").ToUpperInvariant()} 100":$"<color=#ff6666>{(german?"LAGER GESPERRT":"WAREHOUSE LOCKED")}\n{localizedError}\n<color=white>MIN {minimum:0} M\n{(german?"IN KORRIGIEREN":"CORRECT IN MARKER")}"; if(help==null)continue;
            if(help.Vars.GetText()!=text){ if(!help.IsOwnerOrUnassigned())help.ClaimOwnership(); help.Vars.SetText(text); }
          }
        }
        /// <summary>
        /// Maps stored error codes to sign text; unknown codes, including null, are returned
        /// unchanged. For example, "TOO_CLOSE|NORTH|12|30" in English gives "TOO CLOSE TO NORTH: 12
        /// M (MIN. 30 M)".
        /// </summary>
        private static string FormatInputError(string error,bool german,float minimum,float markerDistance)
        { if(string.Equals(error,"DUPLICATE",StringComparison.Ordinal))return german?"NAME BEREITS VERGEBEN":"NAME ALREADY EXISTS";
          if(string.Equals(error,"NO_INPUT",StringComparison.Ordinal))return german?$"KEINE IN-KISTE INNERHALB {markerDistance:0.#} M":$"NO INPUT CHEST WITHIN {markerDistance:0.#} M";
          if(!String.IsNullOrWhiteSpace(error)&&error.StartsWith("TOO_CLOSE|",StringComparison.Ordinal))
          { string[] parts=error.Split('|'); if(parts.Length>=3)
            { float parsed;
              // A missing or unparsable fourth field falls back to the current minimum. With fewer
              // than three fields, the raw code is returned.
              float displayedMinimum=parts.Length>=4&&float.TryParse(parts[3],NumberStyles.Float,CultureInfo.InvariantCulture,out parsed)?parsed:minimum;
              return german?$"ZU NAH AN {parts[1]}: {parts[2]} M (MIN. {displayedMinimum:0} M)":$"TOO CLOSE TO {parts[1]}: {parts[2]} M (MIN. {displayedMinimum:0} M)"; } }
          return error; }
        /// <summary>
        /// Covers IN signs that got no node, such as markers with no loaded chest in range, but do
        /// have a non-blank persisted error. Their help sign gets the same locked text that
        /// UpdateInputHelpSigns shows for invalid nodes.
        /// </summary>
        private void UpdateUnpairedInputSigns(List<WarehouseNode> nodes)
        { HashSet<string> paired=new HashSet<string>(nodes.Select(node=>node.Sign.ZDO.m_uid.ToString()),StringComparer.Ordinal);
          float minimum=Mathf.Max(1f,WarehouseConfig.Instance.MinimumWarehouseDistance.Value),markerDistance=WarehouseConfig.Instance.MarkerDistance.Value;
          foreach(ServersideQoLZDO sign in _signs)
          { string key=sign.ZDO.m_uid.ToString(); string error;
            if(paired.Contains(key)||!_globalInputErrors.TryGetValue(key,out error)||String.IsNullOrWhiteSpace(error))continue;
            ServersideQoLZDO.ZDOVars vars=sign.Vars;
            Match match=Marker.Match(PlainText(vars.GetText()));
            if(!match.Success||!match.Groups["role"].Value.Equals("IN",StringComparison.OrdinalIgnoreCase))continue;
            bool german=WarehouseLocalization.Resolve(ResolveLanguage(match.Groups["payload"].Value))=="de"; string localizedError=FormatInputError(error,german,minimum,markerDistance);
            string group=sign.ZDO.GetString(HelpGroupKey,string.Empty);
            ServersideQoLZDO help=_signs.FirstOrDefault(item=>!String.IsNullOrWhiteSpace(group)&&item.ZDO.GetBool(HelpChildKey,false)&&item.ZDO.GetString(HelpGroupKey,string.Empty)==group);
            if(help==null)continue;
            // The layout matches the locked branch used for paired nodes, so either path renders
            // the same text for a given error.
            string text="<color=#ff6666>"+(german?"LAGER GESPERRT":"WAREHOUSE LOCKED")+"\n"+localizedError+"\n"+string.Format("<color=white>MIN {0:0} M\n{1}",minimum,german?"IN KORRIGIEREN":"CORRECT IN MARKER");
            ServersideQoLZDO.ZDOVars helpVars=help.Vars;
            if(helpVars.GetText()!=text){ if(!help.IsOwnerOrUnassigned())help.ClaimOwnership();
              helpVars.SetText(text); }
          } }
    }
}
