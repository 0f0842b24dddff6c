/*
 * Returns UTC time through the replaceable Source delegate; assigning Source changes what every
 * UtcNow read returns.
 */
using System;

namespace BririVel
{
    internal static class WarehouseClock
    {
        internal static Func<DateTime> Source = () => DateTime.UtcNow;

        internal static DateTime UtcNow
        {
            get { return Source(); }
        }
    }
}
