/*
 * Before the scheduled time, a run is allowed only when forced, woken, or dirty with at least one
 * second since completion.
 */
using System;

namespace BririVel
{
    internal static class WarehouseSchedule
    {
        internal static bool CanRun(DateTime now, DateTime next, DateTime completed, bool force, bool woke, bool dirty)
        {
            if (!force && !woke && now < next) return dirty && (now - completed).TotalSeconds >= 1;
            return true;
        }
    }
}
