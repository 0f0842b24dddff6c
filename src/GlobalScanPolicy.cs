/*
 * Decides when scans redo costly work: topology is rechecked when unknown, when its signature
 * changed or once 30 minutes have passed, and world stock refreshes at most every 10 seconds.
 */
using System;

namespace BririVel
{
    internal static class GlobalScanPolicy
    {
        internal const double TopologySafetyMinutes = 30d;
        internal const double WorldStockCooldownSeconds = 10d;

        internal static bool ShouldValidateTopology(
            bool unknown,
            bool signatureChanged,
            DateTime now,
            DateTime lastValidation)
        {
            // The checks use >=, so a gap of exactly 30 minutes already triggers validation.
            return unknown || signatureChanged ||
                   (now - lastValidation).TotalMinutes >= TopologySafetyMinutes;
        }

        internal static bool ShouldRefreshWorldStock(DateTime now, DateTime lastRefresh)
        {
            return (now - lastRefresh).TotalSeconds >= WorldStockCooldownSeconds;
        }
    }
}
