using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Einherjar.Core
{
    /// <summary>
    /// One merchant offer. ParseMerchant keeps it only with a non-empty Prefab, Amount &gt; 0 and
    /// Hours &gt; 0.
    /// </summary>
    public class MerchantItem
    {
        /// <summary>Prefab name of the item, e.g. "Hammer".</summary>
        public string Prefab { get; set; }
        public int Amount { get; set; }
        /// <summary>Price in hours of work, converted into Echoes.</summary>
        public double Hours { get; set; }
        /// <summary>Global key the purchase is tied to (e.g. "defeated_bonemass"), empty = available right away.</summary>
        public string RequiredKey { get; set; } = "";
    }

    /// <summary>bosses.yaml: the lord and mini-boss lists.</summary>
    public class BossList
    {
        public List<string> Lords { get; set; }
        public List<string> MiniBosses { get; set; }
    }

    /// <summary>item_tiers.yaml - material -> tier.</summary>
    public class ItemTierFile
    {
        public Dictionary<string, int> Materials { get; set; }
    }

    public static class Catalog
    {
        /// <summary>
        /// A single shared deserializer. YAML keys are camelCase (for example "requiredKey" and
        /// "miniBosses"), and unknown keys are ignored rather than failing the file.
        /// </summary>
        static readonly IDeserializer Yaml = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        /// <summary>Deserializes YAML with camelCase names, ignoring unknown keys; error is set when the file is empty or invalid.</summary>
        static T Parse<T>(string yaml, out string error) where T : class
        {
            error = null;
            // Whitespace-only text is caught here. A document that still deserializes to null is
            // reported the same way on the next lines.
            if (string.IsNullOrWhiteSpace(yaml)) { error = "file is empty"; return null; }
            try
            {
                T data = Yaml.Deserialize<T>(yaml);
                if (data == null) error = "file is empty";
                return data;
            }
            catch (Exception e) { error = e.Message; return null; }
        }

        public static List<MerchantItem> ParseMerchant(string yaml, out string error)
        {
            // On error the result is an empty list, and the error is still passed out.
            var raw = Parse<List<MerchantItem>>(yaml, out error) ?? new List<MerchantItem>();
            // Invalid entries are dropped without a warning. A null RequiredKey becomes "", which
            // Available treats as "no key". The items are changed in place.
            return raw.Where(i => i != null
                && !string.IsNullOrEmpty(i.Prefab) && i.Amount > 0 && i.Hours > 0)
                .Select(i => { i.RequiredKey = i.RequiredKey ?? ""; return i; })
                .ToList();
        }

        /// <summary>Boss file: empty lists on error, missing lists are filled in empty.</summary>
        public static BossList ParseBosses(string yaml, out string error)
        {
            var b = Parse<BossList>(yaml, out error);
            // A file that parses but has neither list counts as an error. One list alone is
            // accepted, and the other is filled in empty.
            if (error == null && b != null && b.Lords == null && b.MiniBosses == null)
                error = "no 'lords' or 'miniBosses' list";
            if (error != null || b == null)
                return new BossList { Lords = new List<string>(), MiniBosses = new List<string>() };
            b.Lords = b.Lords ?? new List<string>();
            b.MiniBosses = b.MiniBosses ?? new List<string>();
            return b;
        }

        /// <summary>Material prefab -> tier (e.g. IronOre 2); empty on error.</summary>
        public static Dictionary<string, int> ParseItemTiers(string yaml, out string error)
        {
            var f = Parse<ItemTierFile>(yaml, out error);
            if (error == null && f?.Materials == null) error = "no 'materials' map";
            return error != null ? new Dictionary<string, int>() : f.Materials;
        }

        /// <summary>
        /// equip_load.yaml: per-prefab load overrides. An empty or missing file yields no overrides;
        /// values that are not numbers >= 0 are skipped with a warning.
        /// </summary>
        public static EquipLoadFile ParseEquipLoad(string yaml, out string error, out List<string> warnings)
        {
            warnings = new List<string>();
            var f = new EquipLoadFile();
            error = null;
            // An empty file is not an error here, unlike Parse, which would report "file is
            // empty".
            if (string.IsNullOrWhiteSpace(yaml)) return f;
            var raw = Parse<EquipLoadRaw>(yaml, out error);
            if (error == null && raw?.Overrides == null) error = "no 'overrides' map";
            if (error != null) return f;
            foreach (var kv in raw.Overrides)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // Values are read as strings, so one bad value is skipped instead of failing the
                // whole file. InvariantCulture means "0.5" parses under any system locale, while
                // "0,5" does not.
                if (double.TryParse(kv.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double load) && load >= 0)
                    f.Overrides[kv.Key] = load;
                else warnings.Add($"override '{kv.Key}': load '{kv.Value}' is not a number >= 0; ignored");
            }
            return f;
        }

        class EquipLoadRaw
        {
            public Dictionary<string, string> Overrides { get; set; }
        }

        /// <summary>scaling.yaml: family settings and per-prefab overrides over WeaponScaling.DefaultFamilies. Unknown families and bad letters are skipped and out-of-range tiers clamped, each with a warning.</summary>
        public static ScalingFile ParseScaling(string yaml, out string error)
        {
            var discard = new List<string>();
            return ParseScaling(yaml, out error, out discard);
        }

        public static ScalingFile ParseScaling(string yaml, out string error, out List<string> warnings)
        {
            warnings = new List<string>();
            var raw = Parse<ScalingFile>(yaml, out error);
            // On an error the defaults are still returned, with no overrides, so the caller always
            // gets a usable file.
            if (error == null && raw != null && raw.Families == null && raw.Overrides == null)
                error = "no 'families' or 'overrides' map";
            var families = WeaponScaling.DefaultFamilies;
            // Override prefab names are matched case-insensitively.
            var overrides = new Dictionary<string, ScalingRule>(StringComparer.OrdinalIgnoreCase);
            if (error == null && raw != null)
            {
                foreach (var kv in raw.Families ?? new Dictionary<string, ScalingRule>())
                {
                    if (kv.Value == null) continue;
                    // Only known families can be changed, and new families cannot be added.
                    if (!families.TryGetValue(kv.Key, out ScalingRule d))
                    { warnings.Add($"unknown family '{kv.Key}' ignored (families: {string.Join(", ", families.Keys)})"); continue; }
                    // Only the fields the file sets replace the defaults. An absent attribute or
                    // letter keeps its default.
                    if (kv.Value.Attribute.HasValue) d.Attribute = kv.Value.Attribute;
                    if (!string.IsNullOrEmpty(kv.Value.Letter))
                    {
                        if (WeaponScaling.IsLetter(kv.Value.Letter)) d.Letter = kv.Value.Letter;
                        else warnings.Add($"family '{kv.Key}': letter '{kv.Value.Letter}' is not S, A, B, C, D, E or -; kept {d.Letter}");
                    }
                }
                foreach (var kv in raw.Overrides ?? new Dictionary<string, ScalingRule>())
                {
                    if (kv.Value == null || string.IsNullOrEmpty(kv.Key)) continue;
                    var r = kv.Value;
                    if (!string.IsNullOrEmpty(r.Letter) && !WeaponScaling.IsLetter(r.Letter))
                    { warnings.Add($"override '{kv.Key}': letter '{r.Letter}' is not S, A, B, C, D, E or -; ignored"); r.Letter = null; }
                    if (r.Tier.HasValue && (r.Tier.Value < 0 || r.Tier.Value > 7))
                    { warnings.Add($"override '{kv.Key}': tier {r.Tier.Value} is outside 0..7; clamped"); r.Tier = Math.Max(0, Math.Min(7, r.Tier.Value)); }
                    overrides[kv.Key] = r;
                }
            }
            return new ScalingFile { Families = families, Overrides = overrides };
        }

        /// <summary>shop.yaml: per-material tiers, the block list, minutes and hours per item and per-item tiers. Tiers are clamped to 0..7; invalid numbers are skipped with a warning.</summary>
        public static ShopFile ParseShop(string yaml, out string error, out List<string> warnings)
        {
            warnings = new List<string>();
            var f = new ShopFile();
            error = null;
            if (string.IsNullOrWhiteSpace(yaml)) return f;
            var raw = Parse<ShopRaw>(yaml, out error);
            // A parse error returns an empty file with the error set.
            if (error != null || raw == null) return f;
            foreach (var kv in raw.Materials ?? new Dictionary<string, int>())
                if (!string.IsNullOrEmpty(kv.Key)) f.Materials[kv.Key] = Math.Max(0, Math.Min(7, kv.Value));
            foreach (string name in raw.Blocked ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(name)) f.Blocked.Add(name.Trim());
            foreach (var kv in raw.Minutes ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // Zero minutes is accepted here, while hours below must be greater than zero.
                if (double.TryParse(kv.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double m) && m >= 0) f.Minutes[kv.Key] = m;
                else warnings.Add($"minutes '{kv.Key}': '{kv.Value}' is not a number >= 0; ignored");
            }
            foreach (var kv in raw.Hours ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                if (double.TryParse(kv.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double h) && h > 0) f.Hours[kv.Key] = h;
                else warnings.Add($"hours '{kv.Key}': '{kv.Value}' is not a number > 0; ignored");
            }
            foreach (var kv in raw.Tiers ?? new Dictionary<string, int>())
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                if (kv.Value < 0 || kv.Value > 7) warnings.Add($"tier '{kv.Key}': {kv.Value} is outside 0..7; clamped");
                f.Tiers[kv.Key] = Math.Max(0, Math.Min(7, kv.Value));
            }
            return f;
        }

        class ShopRaw
        {
            public Dictionary<string, int> Materials { get; set; }
            public List<string> Blocked { get; set; }
            public Dictionary<string, string> Minutes { get; set; }
            public Dictionary<string, string> Hours { get; set; }
            public Dictionary<string, int> Tiers { get; set; }
        }

        /// <summary>Default file text embedded in the assembly, or null if there is none.</summary>
        public static string DefaultText(string fileName)
        {
            // The resource name is "Einherjar.defaults." followed by the file name as given, so
            // the caller passes the full file name, for example "shop.yaml".
            using (var s = typeof(Catalog).Assembly.GetManifestResourceStream("Einherjar.defaults." + fileName))
            {
                if (s == null) return null;
                using (var r = new System.IO.StreamReader(s)) return r.ReadToEnd();
            }
        }

        /// <summary>Items that are available now: no key, or the key is already set.</summary>
        public static IEnumerable<MerchantItem> Available(List<MerchantItem> all, Func<string, bool> hasGlobalKey)
            => (all ?? new List<MerchantItem>()).Where(i => i.RequiredKey == "" || hasGlobalKey(i.RequiredKey));
    }
}
