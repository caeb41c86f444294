/*
 * Reads the editable YAML catalogues into typed data and always returns something usable: on a
 * parse failure or a missing required section, the out error is set and an empty or default object
 * comes back. One camel-case deserializer that ignores unknown fields backs every parser through
 * Parse<T>. The lenient formats read values as strings where needed, so a bad entry becomes a
 * warning instead of failing the whole file. DefaultText supplies the bundled text from embedded
 * resources, and Available filters merchant items by the keys the world holds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Einherjar.Core
{
    // Files are the live catalog: readable and editable.
    public class MerchantItem
    {
        public string Prefab { get; set; }
        /// <summary>
        /// ParseMerchant keeps only items whose Amount and Hours are both above 0.
        /// </summary>
        public int Amount { get; set; }
        public double Hours { get; set; }
        // What has to be beaten before the item stocks at all: a locked item is absent
        // from the merchant's roll. Trophy or world key; empty means always.
        public string RequiredKey { get; set; } = "";
    }

    // The two lists that steer world spawns at their own level.
    public class BossList
    {
        public List<string> Lords { get; set; }
        public List<string> MiniBosses { get; set; }
    }

    // Item prefab -> tier.
    public class ItemTierFile
    {
        /// <summary>
        /// Returned as is by ParseItemTiers; tiers are not clamped there.
        /// </summary>
        public Dictionary<string, int> Materials { get; set; }
    }

    public static class Catalog
    {
        /// <summary>
        /// camelCase naming maps YAML keys such as requiredKey or miniBosses onto these properties.
        /// Unmatched keys are skipped rather than failing the file.
        /// </summary>
        private static readonly IDeserializer Yaml = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

        /// <summary>
        /// Returns either a parsed object with error null, or null with error set.
        /// </summary>
        private static T Parse<T>(string yaml, out string error) where T : class
        {
            error = null;
            // Whitespace-only text is reported as empty without calling the deserializer.
            if (string.IsNullOrWhiteSpace(yaml)) { error = "file is empty"; return null; }
            try
            {
                var result = Yaml.Deserialize<T>(yaml);
                // A document that holds only comments or null deserializes to null and is reported
                // as empty.
                if (result == null) error = "file is empty";
                return result;
            }
            catch (System.Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Drops null entries, entries with no prefab, and entries with a non-positive amount or
        /// hours. A null RequiredKey becomes "", so the Available test finds it. On failure the
        /// list is empty and the error is kept.
        /// </summary>
        public static List<MerchantItem> ParseMerchant(string yaml, out string error) =>
            (Parse<List<MerchantItem>>(yaml, out error) ?? new List<MerchantItem>())
            .Where(i => i != null && !string.IsNullOrEmpty(i.Prefab) && i.Amount > 0 && i.Hours > 0)
            .Select(i => { if (i.RequiredKey == null) i.RequiredKey = ""; return i; }).ToList();

        // At least one list is required; a missing one comes back empty.
        public static BossList ParseBosses(string yaml, out string error)
        {
            var list = Parse<BossList>(yaml, out error);
            // A file that parses but holds neither list is an error; either list alone is enough.
            if (error == null && list != null && list.Lords == null && list.MiniBosses == null)
                error = "no 'lords' or 'miniBosses' list";
            // On any error, both lists come back empty rather than null.
            if (error != null || list == null)
                return new BossList { Lords = new List<string>(), MiniBosses = new List<string>() };
            list.Lords = list.Lords ?? new List<string>();
            list.MiniBosses = list.MiniBosses ?? new List<string>();
            return list;
        }

        public static Dictionary<string, int> ParseItemTiers(string yaml, out string error)
        {
            var f = Parse<ItemTierFile>(yaml, out error);
            // The ?. guards against a null result; a file without a materials map is an error.
            if (error == null && f?.Materials == null) error = "no 'materials' map";
            // An error yields an empty map, never null.
            return error != null ? new Dictionary<string, int>() : f.Materials;
        }

        // Parse a user file onto the defaults (a missing slot keeps its default).
        private class EquipLoadRaw { public Dictionary<string, string> Overrides { get; set; } }
        /// <summary>
        /// Minutes and Hours are read as strings, so a bad number turns into a per-entry warning.
        /// Materials and Tiers are ints, so a non-integer there fails the whole file.
        /// </summary>
        private class ShopRaw
        {
            public Dictionary<string, int> Materials { get; set; }
            public List<string> Blocked { get; set; }
            public Dictionary<string, string> Minutes { get; set; }
            public Dictionary<string, string> Hours { get; set; }
            public Dictionary<string, int> Tiers { get; set; }
        }
        public static EquipLoadFile ParseEquipLoad(string yaml, out string error, out List<string> warnings)
        {
            warnings = new List<string> { };
            var f = new EquipLoadFile();
            error = null;
            // Unlike Parse, empty text is no error here: the defaults come back with error null.
            if (string.IsNullOrWhiteSpace(yaml)) return f;
            var raw = Parse<EquipLoadRaw>(yaml, out error);
            // A file without an overrides map keeps every default and reports the error.
            if (error == null && raw?.Overrides == null) error = "no 'overrides' map";
            if (error != null) return f;
            foreach (var kv in raw.Overrides)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // Invariant culture means "0.5" parses and "0,5" does not. Negative or non-numeric
                // values, such as "-1" or "heavy", are warned about and leave the slot at its
                // default.
                if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0)
                    f.Overrides[kv.Key] = v;
                else warnings.Add("override '" + kv.Key + "': load '" + kv.Value + "' is not a number >= 0; ignored");
            }
            return f;
        }

        // Parse a merchant user file onto the defaults: each slot puts exactly what it
        // says, and anything wrong is skipped with a warning.
        public static ShopFile ParseShop(string yaml, out string error, out List<string> warnings)
        {
            warnings = new List<string> { };
            var f = new ShopFile();
            error = null;
            // Empty text is no error here either; the shop defaults come back.
            if (string.IsNullOrWhiteSpace(yaml)) return f;
            var raw = Parse<ShopRaw>(yaml, out error);
            // A parse error leaves every default in place.
            if (error != null || raw == null) return f;
            // Material tiers are clamped to 0..7 without a warning: 9 is stored as 7.
            foreach (var kv in raw.Materials ?? new Dictionary<string, int>())
                if (!string.IsNullOrEmpty(kv.Key)) f.Materials[kv.Key] = System.Math.Max(0, System.Math.Min(WeaponScaling.MaxTier, kv.Value));
            // Blank names are skipped and the others trimmed.
            foreach (var prefab in raw.Blocked ?? new List<string>()) if (!string.IsNullOrWhiteSpace(prefab)) f.Blocked.Add(prefab.Trim());
            foreach (var kv in raw.Minutes ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // Minutes accept 0, whereas hours below require a value above 0.
                if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0) f.Minutes[kv.Key] = v;
                else warnings.Add("minutes '" + kv.Key + "': '" + kv.Value + "' is not a number >= 0; ignored");
            }
            foreach (var kv in raw.Hours ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0) f.Hours[kv.Key] = v;
                else warnings.Add("hours '" + kv.Key + "': '" + kv.Value + "' is not a number > 0; ignored");
            }
            foreach (var kv in raw.Tiers ?? new Dictionary<string, int>())
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // An out-of-range tier is still stored after clamping: -2 becomes 0, along with a
                // warning.
                if (kv.Value < 0 || kv.Value > WeaponScaling.MaxTier) warnings.Add("tier '" + kv.Key + "': " + kv.Value + " is outside 0..7; clamped");
                f.Tiers[kv.Key] = System.Math.Max(0, System.Math.Min(WeaponScaling.MaxTier, kv.Value));
            }
            return f;
        }

        // Bundled defaults ship as embedded resources, so installing the bundle alone is
        // enough - no deploy-time file copying that a manual install would miss.
        public static string DefaultText(string fileName)
        {
            // Resources are looked up as "Einherjar.defaults." plus the file name; a missing one
            // gives null.
            using (var stream = typeof(Catalog).Assembly.GetManifestResourceStream("Einherjar.defaults." + fileName))
            {
                if (stream == null) return null;
                // Reads the whole resource as text with StreamReader's default UTF-8 decoding.
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        // The items a merchant stocks: only what the world has earned.
        public static IEnumerable<MerchantItem> Available(List<MerchantItem> all, System.Func<string, bool> hasGlobalKey) =>
            (all ?? new List<MerchantItem>()).Where(i => i.RequiredKey == "" || hasGlobalKey(i.RequiredKey));

        // Parse a user file onto the default families. A missing or invalid slot keeps
        // its default; a family not among the defaults is ignored with a warning.
        public static ScalingFile ParseScaling(string yaml, out string error) =>
            ParseScaling(yaml, out error, out _);

        public static ScalingFile ParseScaling(string yaml, out string error, out List<string> warnings)
        {
            warnings = new List<string>();
            // Empty text counts as an error here, and the defaults are returned with no overrides.
            var data = Parse<ScalingFile>(yaml, out error);
            if (error == null && data != null && data.Families == null && data.Overrides == null)
                error = "no 'families' or 'overrides' map";
            // Starts from the default families; a rule is only changed where the file names its
            // family.
            var families = WeaponScaling.DefaultFamilies;
            // Override keys match regardless of case, so keys that differ only in case collapse
            // and the last one wins.
            var overrides = new Dictionary<string, ScalingRule>(System.StringComparer.OrdinalIgnoreCase);
            if (error == null && data != null)
            {
                foreach (var kv in data.Families ?? new Dictionary<string, ScalingRule>())
                {
                    if (kv.Value == null) continue;
                    // Unknown families are skipped, with the valid names listed in the warning.
                    if (!families.TryGetValue(kv.Key, out var rule))
                    {
                        warnings.Add("unknown family '" + kv.Key + "' ignored (families: "
                            + System.String.Join(", ", families.Keys) + ")");
                        continue;
                    }
                    // A null attribute keeps the default.
                    if (kv.Value.Attribute != null) rule.Attribute = kv.Value.Attribute;
                    if (!string.IsNullOrEmpty(kv.Value.Letter))
                    {
                        // A letter is taken only if WeaponScaling.IsLetter accepts it; otherwise
                        // the default letter stays.
                        if (WeaponScaling.IsLetter(kv.Value.Letter)) rule.Letter = kv.Value.Letter;
                        else warnings.Add("family '" + kv.Key + "': letter '" + kv.Value.Letter
                            + "' is not S, A, B, C, D, E or -; kept " + rule.Letter);
                    }
                }
                foreach (var kv in data.Overrides ?? new Dictionary<string, ScalingRule>())
                {
                    if (kv.Value == null || string.IsNullOrEmpty(kv.Key)) continue;
                    var rule = kv.Value;
                    if (!string.IsNullOrEmpty(rule.Letter) && !WeaponScaling.IsLetter(rule.Letter))
                    {
                        warnings.Add("override '" + kv.Key + "': letter '" + rule.Letter
                            + "' is not S, A, B, C, D, E or -; ignored");
                        // A bad letter is cleared, but the override is still kept for its other
                        // fields.
                        rule.Letter = null;
                    }
                    if (rule.Tier.HasValue && (rule.Tier < 0 || rule.Tier > WeaponScaling.MaxTier))
                    {
                        warnings.Add("override '" + kv.Key + "': tier " + rule.Tier
                            + " is outside 0..7; clamped");
                        // Example: tier 9 is stored as 7, with a warning.
                        rule.Tier = System.Math.Max(0, System.Math.Min(WeaponScaling.MaxTier, rule.Tier.Value));
                    }
                    overrides[kv.Key] = rule;
                }
            }
            // Returned even on error, in which case it holds the defaults and no overrides.
            return new ScalingFile { Families = families, Overrides = overrides };
        }
    }
}
