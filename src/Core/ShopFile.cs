using System;
using System.Collections.Generic;

namespace Einherjar.Core
{
    /// <summary>
    /// shop.yaml: per-material tiers, the items the shop refuses, and per-item minutes, hours and tiers.
    /// All lookups are case-insensitive.
    /// </summary>
    public class ShopFile
    {
        /// <summary>material prefab -> tier 0..7.</summary>
        public Dictionary<string, int> Materials { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>prefab names the shop does not sell.</summary>
        public HashSet<string> Blocked { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>prefab -> minutes of work for one unit, hours = minutes/60.</summary>
        public Dictionary<string, double> Minutes { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>prefab -> hours of work for one unit.</summary>
        public Dictionary<string, double> Hours { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>prefab -> tier 0..7.</summary>
        public Dictionary<string, int> Tiers { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
