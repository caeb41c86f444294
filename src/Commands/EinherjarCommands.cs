/*
 * Console commands built on Jotunn's ConsoleCommand, each printing to the in-game console or the
 * BepInEx log and reading or changing Einherjar state. The give and givexp commands check
 * SynchronizationManager.PlayerIsAdmin themselves before they touch the wallet or EpicMMO XP. The
 * mark-clearing command hands its argument to MarkServer. The debug and equip-load reports read
 * Wallet, CatalogSync and EinherjarConfig.Settings. The prefab dump and the equip-load dump write
 * their long output to Plugin.Log and print only a short confirmation.
 */
using System;
using System.Text;
using System.Linq;
using Einherjar.Core;
using Einherjar.EchoLevel;
using Einherjar.Integration;
using static Einherjar.Tombstones.RecipeBook;
using UnityEngine;
using BepInEx;
using Jotunn.Entities;

using Einherjar.Mark;
using Jotunn.Managers;


namespace Einherjar.Commands
{
    public class ClearMarksCommand : ConsoleCommand
    {
        public override string Name => "einherjar_clearmarks";
        public override string Help => "Einherjar (admin): remove all Echo marks, or only those of [player name]";
        public override void Run(string[] args)
        {
            // The console splits input on spaces, so the arguments are joined back together to
            // keep a name that contains spaces whole. With no arguments, an empty string is
            // passed.
            MarkServer.RequestClear(string.Join(" ", args));
        }
    }

    public class DebugCommand : ConsoleCommand
    {
        public override string Name => "einherjar_debug";
        public override string Help => "Einherjar: show settings and your Einherjar data";

        public override void Run(string[] args)
        {
            var s = EinherjarConfig.Settings;
            // The wallet tier goes through Balance.ClampTier with the current settings before it
            // is used as the index into IncomePerHour.
            Console.instance.Print($"Einherjar: tier={Wallet.Tier} incomePerHour[T]={s.IncomePerHour[Balance.ClampTier(Wallet.Tier, s)]} merchant={CatalogSync.Merchant.Count} lords={CatalogSync.Bosses.Lords.Count} itemTiers={CatalogSync.ItemTiers.Count}");
            foreach (var kv in Wallet.State.ToDictionary())
                Console.instance.Print($"  {kv.Key} = {kv.Value}");
        }
    }

    public class GiveCommand : ConsoleCommand
    {
        public override string Name => "einherjar_give";
        public override string Help => "Einherjar (admin): einherjar_give <echoes>";

        public override void Run(string[] args)
        {
            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Console.instance.Print("Admins only.");
                return;
            }
            // A missing or non-numeric amount prints the help text and stops. Zero and negative
            // amounts are accepted.
            if (args.Length < 1 || !long.TryParse(args[0], out long amount)) { Console.instance.Print(Help); return; }
            // Only positive amounts go through Wallet.Earn. Otherwise the amount is added straight
            // to Echoes, floored at 0, and saved. For example, 30 echoes given -50 gives Max(0,
            // -20) = 0. Debt is not changed on that path.
            if (amount > 0) Wallet.Earn(amount);
            else
            {
                Wallet.State.Echoes = Math.Max(0, Wallet.State.Echoes + amount);
                Wallet.Save();
            }
            Console.instance.Print($"Echoes: {Wallet.State.Echoes}  Debt: {Wallet.State.Debt}");
        }
    }

    public class GiveXpCommand : ConsoleCommand
    {
        public override string Name => "einherjar_givexp";
        public override string Help => "Einherjar (admin): einherjar_givexp <xp> - raw EpicMMO XP, levels up as needed";

        public override void Run(string[] args)
        {
            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Console.instance.Print("Admins only.");
                return;
            }
            var xp = Plugin.Xp;
            if (xp == null || !xp.Available)
            {
                Console.instance.Print("EpicMMO not available.");
                return;
            }
            // Unlike einherjar_give, the amount must be strictly positive here.
            if (args.Length < 1 || !long.TryParse(args[0], out long amount) || amount <= 0)
            {
                Console.instance.Print(Help);
                return;
            }
            xp.AddExp(amount);
            Console.instance.Print($"Level {xp.Level}");
        }
    }


    public class DumpCommand : ConsoleCommand
    {
        public override string Name => "einherjar_dump";
        public override string Help => "Einherjar (dev): einherjar_dump <prefab> - log its object tree";

        public override void Run(string[] args)
        {
            if (args.Length < 1) { Console.instance.Print(Help); return; }
            // The prefab is looked up by its exact name through Jotunn's PrefabManager.
            var prefab = PrefabManager.Instance.GetPrefab(args[0]);
            if (prefab == null) { Console.instance.Print("No prefab " + args[0]); return; }
            var sb = new StringBuilder("Prefab tree of " + args[0] + ":\n");
            // The walk starts at depth 0 on the prefab root. The whole tree goes to the log, and
            // the console gets a one-line confirmation.
            Walk(prefab.transform, 0, sb);
            Plugin.Log.LogInfo(sb.ToString());
            Console.instance.Print("Logged tree of " + args[0]);
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            // Each line is indented two spaces per depth level. The marker is "+" when the
            // object's own active flag is set and "-" when it is not; activeSelf ignores the
            // parents' state.
            sb.Append(' ', depth * 2).Append(t.gameObject.activeSelf ? "+ " : "- ").Append(t.name);
            sb.Append(" pos=").Append(t.localPosition.ToString("F2"))
              .Append(" scale=").Append(t.localScale.ToString("F2"));
            foreach (var c in t.GetComponents<Component>())
            {
                // Transform is skipped because its position and scale are already printed on the
                // line.
                if (c is Transform) continue;
                string ct = c.GetType().Name;
                // Disabled renderers are tagged "(off)", mesh filters show their shared mesh name
                // in brackets, and lights show their colour.
                if (c is Renderer r) ct += r.enabled ? "" : "(off)";
                if (c is MeshFilter mf && mf.sharedMesh != null) ct += "[" + mf.sharedMesh.name + "]";
                if (c is Light l) ct += "(" + l.color + ")";
                sb.Append(' ').Append(ct);
            }
            sb.Append('\n');
            // The walk is depth-first, so each child's line follows its parent and the child's
            // whole subtree comes before the next sibling.
            foreach (Transform child in t) Walk(child, depth + 1, sb);
        }
    }

    public class EquipLoadCommand : ConsoleCommand
    {
        public override string Name => "einherjar_equipload";
        public override string Help => "Einherjar: show your equip load and roll class; 'dump' writes every gear item's weight to the BepInEx log";

        /// <summary>
        /// These are the item types the dump counts as gear. Weapons and shields are not included.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Gear =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
        };

        public override void Run(string[] args)
        {
            // Only "dump" as the first argument switches modes. Any other arguments are ignored
            // and the normal report runs.
            if (args.Length != 0 && args[0] == "dump") { Dump(); return; }

            Player p = Player.m_localPlayer;
            // The same message is printed when the player exists but the wallet is not ready yet.
            if (p == null || !Wallet.Ready) { Console.instance.Print("No local player."); return; }
            var s = EinherjarConfig.Settings;
            double load = LoadTracker.Current(p);
            double max = LoadTracker.Max();
            // The load class comes from the load, the maximum and the settings, and the roll
            // factors come from that class.
            LoadClass cls = EquipLoad.Classify(load, max, s);
            RollFactors rf = EquipLoad.Roll(cls, s);
            Console.instance.Print($"Equip load {load:0.0} / {max:0.0} ({EquipLoad.Ratio(load, max) * 100:0}%) {cls}: " +
                (rf.CanRoll ? $"roll speed x{rf.Speed}, distance x{rf.Distance}, invincible x{rf.Invincible}, stamina x{rf.Stamina}" : "cannot roll"));
            foreach (var worn in LoadTracker.Worn(p))
                Console.instance.Print($"  {(worn.m_dropPrefab != null ? worn.m_dropPrefab.name : worn.m_shared.m_name)}: {LoadTracker.ItemLoad(worn):0.0}");
        }

        private static void Dump()
        {
            // This guards against being called before ObjectDB exists.
            if (ObjectDB.instance == null) { Console.instance.Print("No ObjectDB yet."); return; }
            // Null entries and objects without an ItemDrop are dropped. Over stays null when
            // CatalogSync has no equip-load override for that prefab name. Rows are sorted by
            // type, then weight, then name.
            var rows = ObjectDB.instance.m_items
                .Select(go => go != null ? go.GetComponent<ItemDrop>() : null)
                .Where(d => d != null && Gear.Contains(d.m_itemData.m_shared.m_itemType))
                .Select(d => (
                    name: d.name,
                    m_itemType: d.m_itemData.m_shared.m_itemType,
                    m_weight: d.m_itemData.m_shared.m_weight,
                    m_armor: d.m_itemData.m_shared.m_armor,
                    m_movementModifier: d.m_itemData.m_shared.m_movementModifier,
                    m_skillType: d.m_itemData.m_shared.m_skillType,
                    Tier: Valuation.TierOf(d.name),
                    Over: CatalogSync.EquipLoad.Overrides.TryGetValue(d.name, out double o) ? (double?)o : null))
                .OrderBy(x => x.m_itemType).ThenBy(x => x.m_weight).ThenBy(x => x.name).ToList();
            Plugin.Log.LogInfo("Einherjar equip load dump: prefab, type, weight, override, armor, movement, skill, tier");
            foreach (var x in rows)
                Plugin.Log.LogInfo($"EQUIPLOAD\t{x.name}\t{x.m_itemType}\t{x.m_weight:0.##}\t{(x.Over.HasValue ? x.Over.Value.ToString("0.##") : "")}\t{x.m_armor:0.#}\t{x.m_movementModifier:0.###}\t{x.m_skillType}\t{(x.Tier.HasValue ? x.Tier.Value.ToString() : "?")}");
            Console.instance.Print($"{rows.Count} gear items written to the BepInEx log (lines start with EQUIPLOAD).");
        }
    }
}
