/*
 * Declares the data shapes for economy anomaly scans: a four-level severity, one anomaly record
 * whose string fields default to empty, a report holding scan totals, per-severity counts and the
 * anomaly list, and thresholds an operator can tune.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Ordered from least to most serious; the report keeps a separate count for each level.
    /// </summary>
    public enum WTEconomyAnomalySeverity
    {
        Info,
        Warning,
        High,
        Critical
    }

    public sealed class WTEconomyAnomaly
    {
        public WTEconomyAnomalyType type;
        public WTEconomyAnomalySeverity severity;
        public WTEconomyAnomalyKind kind;
        public long detectedUnixMs;
        public long snapshotId;
        public long snapshotIdTo;
        public string character = "";
        public string account = "";
        public string itemInstanceId = "";
        public string expected = "";
        public string observed = "";
        public string evidence = "";
        public string correlationIds = "";
    }

    public sealed class WTEconomyScanReport
    {
        public int charactersScanned;
        public int itemsScanned;
        public int infoCount;
        public int warningCount;
        public int highCount;
        public int criticalCount;
        public List<WTEconomyAnomaly> anomalies = new List<WTEconomyAnomaly>();
    }

    // Operator-tunable thresholds.
    public sealed class WTEconomyAnomalyThresholds
    {
        public bool EnableGoldVelocity;
        public long GoldVelocityWindowMs = 60L * 60L * 1000L; // one hour
        public long LargeSingleGoldGain;
        public long LargeWindowGoldGain;
        public long LargeUnscopedPositiveDelta;
        public int RepeatedUnscopedCount;
        /// <summary>
        /// On by default, while gold velocity starts disabled and the numeric limits start at zero
        /// until they are set.
        /// </summary>
        public bool ReportAdminGoldWithoutContext = true;
    }
}
