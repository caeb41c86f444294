/*
 * Builds the boss reward items by cloning vanilla prefabs through Jotunn, swapping in bundle
 * meshes, tuning their stats, and queueing icon renders from the finished prefabs. Create drives
 * everything: it makes the trophy and soul, the maul, the three armour pieces sharing one set
 * effect, and the timed power. It then registers each gift with SoulAltar before creating the
 * altar and the arena props. Item returns null when its base prefab is absent, so every later step
 * checks for null. Swap, LocalBounds and Far fit a custom mesh to the vanilla item's bounds, while
 * Material and Tint build new material instances rather than editing existing ones.
 */
using System.Linq;
using BepInEx.Configuration;
using Einherjar.Bosses.Gates;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Bosses
{
    internal static class WardenRewards
    {
        public const string Soul = "Einherjar_SoulBarrowWarden";
        public const string Trophy = "Einherjar_TrophyBarrowWarden";
        public const string Maul = "Einherjar_SledgeBarrow";
        public const string Helm = "Einherjar_HelmetBarrow";
        public const string Chest = "Einherjar_ArmorBarrowChest";
        public const string Legs = "Einherjar_ArmorBarrowLegs";
        public const string Power = "GP_Einherjar_BarrowWarden";
        public const string SetEffect = "SetEffect_Einherjar_Barrow";
        public const float ParryStamina = 15f;

        /// <summary>
        /// Assigned near the end of Create, after the trophy is built; the trophy's icon callback
        /// reads it to reuse the trophy icon for the power.
        /// </summary>
        internal static StatusEffect PowerSE;     // filled by Create()
        internal static GameObject TrophyPrefab;
        internal static GameObject SoulPrefab;

        public static void Create(AssetBundle bundle)
        {
            // Bundle assets are looked up by a "BarrowReward_" prefix plus a short key.
            GameObject Model(string key) => bundle.LoadAsset<GameObject>("BarrowReward_" + key);

            // Has no recipe, so Item disables its config; it stays null if the base prefab is
            // missing.
            TrophyPrefab = Item(Trophy, "TrophyEikthyr", Model("trophy"),
                    "Barrow Warden trophy",
                    "The crowned head of Haugbui, the Barrow Warden. A trophy to hang on your wall.",
                    Fit.Free, null)
                ?.ItemPrefab;

            // Soul = a worded clone: honest name, tinted soul-light.
            CustomItem soul = Item(Soul, "DragonTear", null,
                "Soul of the Barrow Warden",
                "The bound souls that kept Haugbui walking. Offer it at a soul altar for one of the Warden's gifts.",
                Fit.Free, null);
            // The soul has no custom model, so Item queues no render for it; the render below runs
            // after tinting so the icon shows the tint.
            if (soul != null)
            {
                var sd = soul.ItemDrop.m_itemData.m_shared;
                sd.m_maxStackSize = 10;
                sd.m_teleportable = true;
                sd.m_value = 0;
                Tint(soul.ItemPrefab, new Color(0.6f, 1f, 0.5f), 2.5f);  // straw-green soul-light
                // The callback runs when the render completes and writes the icon into the
                // captured shared data; a null sprite leaves the existing icons in place.
                RenderManager.Instance.EnqueueRender(new RenderManager.RenderRequest(soul.ItemPrefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128, Height = 128
                }, s => { if (s != null) { sd.m_icons = new[] { s }; } });
                SoulPrefab = soul.ItemPrefab;
            }

            var maul = Item(Maul, "SledgeIron", Model("maul"),
                "Barrow maul", "Haugbui's grave-maul, cut down to a living hand. Its secondary attack brings it down with the barrow's soul-fire.",
                Fit.Grip, new[] { ("Bronze", 1, 4), ("Einherjar_EchoShard", 1, 3) });
            if (maul != null)
            {
                var sd = maul.ItemDrop.m_itemData.m_shared;
                // Chop and pickaxe are zeroed so the cloned sledge no longer does those damage
                // types.
                sd.m_damages = new HitData.DamageTypes { m_blunt = 28f, m_spirit = 8f, m_chop = 0f, m_pickaxe = 0f };
                sd.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 6f, m_spirit = 2f };
                // The secondary attack is derived from the primary attack's settings and then
                // scaled: with a primary stamina cost of 20, the secondary costs 30.
                var secondary = sd.m_attack.Clone();
                sd.m_secondaryAttack = secondary;
                secondary.m_attackStamina *= 1.5f;
                // Assigned, not multiplied, so the secondary's damage multiplier is 1.6 whatever
                // the primary's was.
                secondary.m_damageMultiplier = 1.6f;
                secondary.m_forceMultiplier *= 1.5f;
                secondary.m_staggerMultiplier *= 1.5f;
                secondary.m_attackRange *= 1.4f;
                secondary.m_attackRayWidth *= 1.4f;
                GameObject novaRing =
                    PrefabManager.Instance.GetPrefab("fx_DvergerMage_Nova_ring");
                if (novaRing != null)
                {
                    // Appends the nova ring to any existing trigger effects, starting from an
                    // empty array when the list is null.
                    secondary.m_triggerEffect = new EffectList
                    {
                        m_effectPrefabs = (secondary.m_triggerEffect?.m_effectPrefabs ?? new EffectList.EffectData[0])
                            .Concat(new[]
                            {
                                new EffectList.EffectData { m_prefab = novaRing, m_enabled = true },
                            }).ToArray()
                    };
                }
            }

            // The same requirement list is passed to all three pieces; each tuple goes to
            // AddRequirement in order.
            var armorRecipe = new[] { ("Bronze", 1, 3), ("TrollHide", 1, 1), ("Einherjar_EchoShard", 1, 2) };
            var helmet = Item(Helm, "HelmetBronze", Model("helm"),
                "Barrow crown helm", "The Barrow Warden's iron crown on a helm cut to a mortal head.", Fit.Free,
                armorRecipe);
            var chest = Item(Chest, "ArmorBronzeChest", null,
                "Barrow plate", "Bronze plates blackened in the barrow's soul-fire.", Fit.Free,
                armorRecipe);
            var legs = Item(Legs, "ArmorBronzeLegs", null,
                "Barrow greaves", "Bronze greaves blackened in the barrow's soul-fire.", Fit.Free,
                armorRecipe);

            // One status effect instance is shared by all three pieces as their set effect.
            var setBonus = ScriptableObject.CreateInstance<SE_Stats>();
            setBonus.name = SetEffect;
            setBonus.m_name = "Barrow-bound";
            setBonus.m_tooltip = "The barrow's dead don't bite as deep: spirit damage halved, stamina returns 15% faster.";
            setBonus.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Resistant }
            };
            // With a base regeneration of 10 stamina per second, this multiplier gives 11.5.
            setBonus.m_staminaRegenMultiplier = 1.15f;   // +15% stamina return
            // One shared registration — three pieces reference the object.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(setBonus, false));
            // Each piece gets 10 armour plus 2 per upgrade level; the shared set name and a size
            // of 3 tie the pieces together.
            foreach (var set in new[] { (helmet, 10f), (chest, 10f), (legs, 10f) })
            {
                // A piece whose base prefab was missing is skipped.
                if (set.Item1 == null)
                {
                    continue;
                }
                var sd = set.Item1.ItemDrop.m_itemData.m_shared;
                sd.m_armor = set.Item2;
                sd.m_armorPerLevel = 2f;
                sd.m_setName = "einherjar_barrow";
                sd.m_setSize = 3;
                sd.m_setStatusEffect = setBonus;
            }

            // Chest and greaves keep the vanilla mesh; recolour them to the barrow's iron-grey.
            foreach (var piece in new[] { chest, legs })
            {
                if (piece != null)
                {
                    // A glow of 0 makes Tint change only the colour and leave emission alone.
                    Tint(piece.ItemPrefab, new Color(0.42f, 0.45f, 0.52f), 0f);
                }
            }

            var power = ScriptableObject.CreateInstance<SE_Stats>();
            power.name = Power;
            power.m_name = "Unbroken Poise";
            power.m_tooltip = "The Warden's stance is yours: you cannot be staggered, and every parry gives back stamina.";
            // Lasts 300 seconds with a 1200-second cooldown.
            power.m_ttl = 300f;
            power.m_cooldown = 1200f;
            power.m_staggerModifier = -1f;
            // If GP_Eikthyr exists, its start effects, icon and message type are reused; otherwise
            // the power has none of them.
            var eikthyrPower = PrefabManager.Cache.GetPrefab<StatusEffect>("GP_Eikthyr");
            if (eikthyrPower != null)
            {
                power.m_startEffects = eikthyrPower.m_startEffects;
                power.m_icon = eikthyrPower.m_icon;
                power.m_startMessage = "$se_gp_activated";
                power.m_startMessageType = eikthyrPower.m_startMessageType;
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(power, false));
            PowerSE = power;

            // Registered in this fixed order, and only for pieces that were actually created.
            foreach (var (piece, title) in new[]
                     {
                         (maul, "Barrow maul"),
                         (helmet, "Barrow crown helm"),
                         (chest, "Barrow plate"),
                         (legs, "Barrow greaves")
                     })
            {
                if (piece != null)
                {
                    SoulAltar.Register(Soul, title, piece.ItemPrefab.name, null);
                }
            }
            // The power entry passes a status effect name instead of an item prefab name.
            SoulAltar.Register(Soul, "Unbroken Poise (Forsaken power)", null, Power);
            // All registrations above happen before the altar is created.
            SoulAltar.Create(bundle.LoadAsset<GameObject>("BarrowReward_altar"));

            ArenaProps.Create(
                bundle.LoadAsset<GameObject>("BarrowReward_urn"),
                bundle.LoadAsset<GameObject>("BarrowReward_pillar"));
        }

        internal static bool HasPower(Character c)
        {
            // Matches the active effect by the stable hash of its name; anything other than a
            // Player always yields false.
            return c is Player p && p.GetSEMan().HaveStatusEffect(Power.GetStableHashCode());
        }

        // `fit`: how the render mesh meets the vanilla mesh:
        //   Free — uniform scale to the vanilla bounds, centers aligned.
        //   Grip — rotate the render's center direction onto vanilla's and scale by
        //          the furthest extent along it.
        private enum Fit { Free, Grip }

        private static CustomItem Item(string name, string baseItem, GameObject model, string title, string desc,
            Fit fit, (string reqItem, int qty, int level)[] recipe)
        {
            // Returning null here is how a missing vanilla item removes a reward without failing
            // the rest of Create.
            if (PrefabManager.Instance.GetPrefab(baseItem) == null)
            {
                Plugin.Log.LogInfo($"Barrow rewards: no {baseItem} to clone, {title} skipped.");
                return null;
            }

            // No recipe: the item is disabled so no default recipe is built for it.
            var config = new ItemConfig { Name = title, Description = desc };
            if (recipe != null)
            {
                // Items with a recipe are made at the forge, station level 1 or higher.
                config.CraftingStation = "forge";
                config.MinStationLevel = 1;
                foreach (var (reqItem, qty, level) in recipe)
                {
                    config.AddRequirement(reqItem, qty, level);
                }
            }
            else
            {
                config.Enabled = false;
            }

            var prefab = new CustomItem(name, baseItem, config);
            if (model != null)
            {
                // Runs before AddItem so the registered prefab already carries the custom mesh.
                Swap(prefab.ItemPrefab, model, fit);
            }
            if (recipe != null)
            {
                // Sets the recipe's m_noCraftOnlyUpgrade flag when Jotunn built a recipe.
                if (prefab.Recipe?.Recipe != null)
                {
                    prefab.Recipe.Recipe.m_noCraftOnlyUpgrade = true;
                }
            }

            ItemManager.Instance.AddItem(prefab);

            // Render the icon from this exact prefab once the custom mesh is on.
            var sd = prefab.ItemDrop.m_itemData.m_shared;
            if (model != null)
            {
                // Only items with a custom model get a render here; the soul is rendered
                // separately in Create.
                RenderManager.Instance.EnqueueRender(new RenderManager.RenderRequest(prefab.ItemPrefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128
                }, s =>
                {
                    if (s != null)
                    {
                        sd.m_icons = new[] { s };
                        // The trophy icon replaces the power's icon only if PowerSE has been
                        // assigned by the time the render completes.
                        if (name == Trophy && PowerSE != null)
                        {
                            PowerSE.m_icon = s;
                        }
                    }
                });
            }
            return prefab;
        }

        // The child carries the custom mesh; the vanilla renderers are disabled, not destroyed.
        private static void Swap(GameObject item, GameObject model, Fit fit)
        {
            // Takes the first mesh renderer and mesh filter in the model, including inactive ones;
            // without either the item keeps its vanilla look.
            var renderer = model.GetComponentInChildren<MeshRenderer>(true);
            var mesh = model.GetComponentInChildren<MeshFilter>(true)?.sharedMesh;
            if (renderer == null || mesh == null)
            {
                return;
            }

            var attach = item.transform.Find("attach");
            // Two passes: the item root, always with the free fit, then the "attach" child, using
            // the grip fit only for Fit.Grip. With no attach child, only the root pass runs.
            foreach (var (root, grip) in new[] {
                         (item.transform, false),
                         (attach, fit == Fit.Grip)})
            {
                if (root == null)
                {
                    continue;
                }
                // On the root pass, renderers under attach are excluded so the root fit is
                // measured without them.
                var vanilla = root.GetComponentsInChildren<Renderer>(true)
                    .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer)
                        && (root != item.transform || attach == null || !r.transform.IsChildOf(attach)))
                    .ToList();
                if (vanilla.Count == 0)
                {
                    continue;
                }
                var vb = LocalBounds(root, vanilla);
                // The first vanilla renderer supplies the material's shader and the layer.
                var srcMat = vanilla[0].sharedMaterial;
                foreach (var r in vanilla)
                {
                    r.enabled = false;
                }
                var host = new GameObject("barrow_model");
                host.transform.SetParent(root, false);
                host.AddComponent<MeshFilter>().sharedMesh = mesh;
                host.AddComponent<MeshRenderer>().sharedMaterial = Material(srcMat, renderer.sharedMaterial);
                host.layer = vanilla[0].gameObject.layer;

                var mb = mesh.bounds;
                if (grip)
                {
                    // The grip directions point from the local origin to each bounds centre,
                    // falling back to up when that centre lies within 0.01 of the origin.
                    var vd = vb.center.sqrMagnitude > 0.0001f ? vb.center.normalized : Vector3.up;
                    var md = mb.center.sqrMagnitude > 0.0001f ? mb.center.normalized : Vector3.up;
                    float vf = Far(vb, vd), mf = Far(mb, md);
                    host.transform.localRotation = Quaternion.FromToRotation(md, vd);
                    // Scales so the furthest corners match: a vanilla reach of 1.2 and a model
                    // reach of 0.6 give a scale of 2. The 0.01 floor avoids dividing by zero.
                    host.transform.localScale = Vector3.one * (vf / Mathf.Max(0.01f, mf));
                }
                else
                {
                    // Scales by the largest dimension: vanilla 2 tall and model 0.5 tall give s =
                    // 4.
                    float s = Max(vb.size) / Mathf.Max(0.01f, Max(mb.size));
                    host.transform.localScale = Vector3.one * s;
                    // Puts the scaled model centre on the vanilla centre: a vanilla centre at
                    // (0,1,0) and a model centre at (0,0.1,0) with s = 4 give (0,0.6,0).
                    host.transform.localPosition = vb.center - mb.center * s;
                }
                Plugin.Log.LogInfo($"Barrow rewards: {item.name}/{root.name} fitted to vanilla bounds {vb.size} at {vb.center}");
            }
        }

        // Vanilla bounds in root-local space, sampled from the renderers' mesh corners.
        private static Bounds LocalBounds(Transform root, System.Collections.Generic.List<Renderer> rs)
        {
            // Tracks whether any corner has been seen, so the first corner seeds the bounds and
            // the origin is not included by accident.
            bool any = false;
            Bounds b = default;
            foreach (var r in rs)
            {
                // Skinned renderers hold their mesh directly; plain mesh renderers need their
                // MeshFilter.
                var mesh = r is SkinnedMeshRenderer smr
                    ? smr.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                var lb = mesh.bounds;
                // The three low bits of i choose the sign on x, y and z, so i = 5 is the corner
                // (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var p = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Moves the corner from the renderer's space to world space, then into the
                    // root's local space.
                    var l = root.InverseTransformPoint(r.transform.TransformPoint(p));
                    if (!any)
                    {
                        b = new Bounds(l, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(l);
                    }
                }
            }
            // Returns default bounds, centred on the origin with zero size, if no renderer had a
            // mesh.
            return b;
        }

        private static float Far(Bounds b, Vector3 dir)
        {
            // Starting at 0 means the result is never negative, even when every corner lies behind
            // the direction.
            float m = 0f;
            for (int i = 0; i < 8; i++)
            {
                var p = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Projects each corner onto dir and keeps the largest projection.
                m = Mathf.Max(m, Vector3.Dot(p, dir));
            }
            return m;
        }

        /// <summary>
        /// Returns the largest component; the free fit uses it to compare the longest sides of two
        /// bounds.
        /// </summary>
        private static float Max(Vector3 v) => Mathf.Max(v.x, Mathf.Max(v.y, v.z));

        // Keeps the vanilla material's shader and properties but takes our painted textures.
        internal static Material Material(Material vanilla, Material ours)
        {
            // Without a vanilla material, the result is a copy of ours and the texture steps copy
            // its own textures onto itself.
            var m = vanilla != null ? new Material(vanilla) : new Material(ours);
            void Tex(string p)
            {
                // A texture is copied only when both materials have the property, so shaders
                // without it are left unchanged.
                if (m.HasProperty(p) && ours.HasProperty(p))
                {
                    m.SetTexture(p, ours.GetTexture(p));
                }
            }
            Tex("_MainTex");
            Tex("_BumpMap");
            Tex("_EmissionMap");
            if (m.HasProperty("_Color"))
            {
                // White keeps the painted albedo texture from being tinted by the vanilla colour.
                m.SetColor("_Color", Color.white);
            }
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is set to 1.2 times white and the keyword enabled, so the emission map,
                // where copied, glows.
                m.SetColor("_EmissionColor", Color.white * 1.2f);
                m.EnableKeyword("_EMISSION");
            }
            if (m.HasProperty("_MetallicGlossMap"))
            {
                // Clearing the metallic map keeps the vanilla surface map from applying to our
                // textures.
                m.SetTexture("_MetallicGlossMap", null);
            }
            return m;
        }

        // Recolours each material's albedo on fresh copies; emission only when glow > 0.
        private static void Tint(GameObject item, Color c, float glow)
        {
            foreach (var r in item.GetComponentsInChildren<Renderer>(true))
            {
                // Every non-null slot gets a fresh copy, so the original material assets are not
                // changed; null slots stay null.
                r.sharedMaterials = r.sharedMaterials.Select(mat =>
                {
                    if (mat == null)
                    {
                        return mat;
                    }
                    var copy = new Material(mat);
                    if (copy.HasProperty("_Color"))
                    {
                        copy.SetColor("_Color", c);
                    }
                    if (glow > 0f && copy.HasProperty("_EmissionColor"))
                    {
                        // Emission is the colour times glow; the soul's (0.6, 1, 0.5) at 2.5 gives
                        // (1.5, 2.5, 1.25).
                        copy.SetColor("_EmissionColor", c * glow);
                        copy.EnableKeyword("_EMISSION");
                    }
                    return copy;
                }).ToArray();
            }
        }
    }
}
