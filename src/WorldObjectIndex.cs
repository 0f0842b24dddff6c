/*
 * Read fills the two caller lists with the indexed containers and signs, sorted by user ID and
 * then object ID. It gets them from a full pass over allObjects, or from queued creations plus a
 * recheck of the existing members. An object that passes both isContainer and isSign is indexed
 * only as a container.
 */
using System;
using System.Collections.Generic;

namespace BririVel;

// Cached container and sign membership for the periodic warehouse and queue scans.
// A full scan runs on the first read, or on every read when creations are not
// followed; otherwise created objects are added as candidates.
internal sealed class WorldObjectIndex
{
    private readonly Func<IEnumerable<ZDO>> allObjects;
    private readonly Func<ZDO, bool> isLive;
    private readonly Func<ZDO, bool> isContainer;
    private readonly Func<ZDO, bool> isSign;
    private readonly HashSet<ZDO> containers = [];
    private readonly HashSet<ZDO> signs = [];
    private readonly List<ZDO> created = [];
    private bool built;
    internal bool FollowsCreations { get; set; } = true;

    internal WorldObjectIndex(Func<IEnumerable<ZDO>> allObjects,
        Func<ZDO, bool> isLive, Func<ZDO, bool> isContainer,
        Func<ZDO, bool> isSign)
    {
        this.allObjects = allObjects;
        this.isLive = isLive;
        this.isContainer = isContainer;
        this.isSign = isSign;
    }

    /// <summary>
    /// Creations before the first build are ignored because the first Read scans everything anyway.
    /// </summary>
    internal void Created(ZDO zdo) { if (built && zdo is not null) created.Add(zdo); }
    /// <summary>
    /// Removal applies at once, whether or not a scan has run.
    /// </summary>
    internal void Destroyed(ZDO zdo) { containers.Remove(zdo); signs.Remove(zdo); }

    internal void Read(List<ZDO> chests, List<ZDO> signObjects)
    {
        if (!built || !FollowsCreations)
        {
            containers.Clear(); signs.Clear(); created.Clear();
            foreach (var zdo in allObjects()) Sort(zdo);
            built = true;
        }
        else
        {
            // Queued objects that are no longer live are dropped, and the RemoveWhere calls then
            // evict members that died or changed kind since they were added.
            foreach (var zdo in created) if (isLive(zdo)) Sort(zdo);
            created.Clear();
            containers.RemoveWhere(zdo => !isLive(zdo) || !isContainer(zdo));
            signs.RemoveWhere(zdo => !isLive(zdo) || isContainer(zdo) || !isSign(zdo));
        }
        InIdOrder(containers, chests);
        InIdOrder(signs, signObjects);
    }

    private void Sort(ZDO zdo)
    {
        if (zdo is null) return;
        if (isContainer(zdo)) containers.Add(zdo);
        else if (isSign(zdo)) signs.Add(zdo);
    }

    private static void InIdOrder(HashSet<ZDO> from, List<ZDO> to)
    {
        to.Clear(); to.AddRange(from);
        // Sorting gives a stable order that does not depend on HashSet enumeration order.
        to.Sort((left, right) =>
        {
            var user = left.m_uid.UserID.CompareTo(right.m_uid.UserID);
            return user != 0 ? user : left.m_uid.ID.CompareTo(right.m_uid.ID);
        });
    }
}
