/*
 * Checks the element stone feature end to end in a running game, then the pure ElementMath rules
 * it rests on. Each job test builds its own Scene, spawns lox, gives the scene's player stones and
 * uses them through Tameable, the saddle or the hotbar. It then reads the result back from the
 * creature's ZDO, level, health, light and hover text. Tests that change ElementStones settings
 * restore them in a finally block, and most also remove any stones left in the player's inventory.
 * The ElementMath theories feed fixed numbers straight into Decide, Damage, ResistanceFor, Better,
 * Drops, ParseBiomeMap and Kind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    /// <summary>
    /// Being in the "Game" collection, these tests share one GameFixture and are not run in
    /// parallel with the other tests in that collection.
    /// </summary>
    [Collection("Game")]
    public class ElementStoneTests
    {
        /// <summary>
        /// The fixture is kept so T1 can search the log lines it collects for the drop message.
        /// </summary>
        private readonly GameFixture m_game;

        public ElementStoneTests(GameFixture game) { m_game = game; }

        // ---- helpers ----

        private static void Kill(Character c) =>
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e6f } });

        // The element stones lying in the world; each is kept by the scene, so it goes with it.
        private static List<ItemDrop> StonesLying(Scene scene)
        {
            // Scans every networked instance for an ItemDrop whose item StoneOf reports as an
            // element, where 0 means not a stone.
            var found = ZNetScene.instance.m_instances.Values
                .Where(v => v != null && v.GetComponent<ItemDrop>() != null && ElementStones.StoneOf(v.GetComponent<ItemDrop>().m_itemData) != 0)
                .Select(v => v.GetComponent<ItemDrop>()).ToList();
            // Keeping each found drop hands it to the scene, so it is destroyed when the scene is
            // disposed.
            foreach (ItemDrop d in found) scene.Keep(d);
            return found;
        }

        private static ItemDrop.ItemData GiveStone(Player p, int element)
        {
            // AddItem must succeed. The returned item is the first stack of that element in the
            // inventory, which may already hold more than one stone.
            Assert.True(p.GetInventory().AddItem(ElementStones.Items[element], 1));
            return p.GetInventory().GetAllItems().First(i => ElementStones.StoneOf(i) == element);
        }

        /// <summary>
        /// Sums stack sizes rather than counting entries, so one stack of two stones counts as 2.
        /// </summary>
        private static int StonesHeld(Player p) =>
            p.GetInventory().GetAllItems().Where(i => ElementStones.StoneOf(i) != 0).Sum(i => i.m_stack);

        private static void DropStones(Player p)
        {
            // The matching items are copied with ToList first, so the inventory is not changed
            // while it is being enumerated.
            foreach (var i in p.GetInventory().GetAllItems().Where(i => ElementStones.StoneOf(i) != 0).ToList())
                p.GetInventory().RemoveItem(i);
        }

        private static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The creature's element is an int in its ZDO under KeyElement; 0, also returned when
        /// nothing is stored, means none.
        /// </summary>
        private static int ElementIn(Character c) => Zdo(c).GetInt(ElementStones.KeyElement, 0);

        // A tamed lox given an element the way a player gives one: a stone used on it.
        private static Character ElementLox(Scene scene, int element, int level = 1, string prefab = "Lox")
        {
            // The creature is spawned 2 m along z from the origin.
            Character lox = scene.Spawn(prefab, new Vector3(0f, 0f, 2f)).GetComponent<Character>();
            lox.GetComponent<Tameable>().Tame();
            lox.SetLevel(level);
            // Using the stone is what stores the element and adds a star. A default level of 1
            // becomes 2, as T5 and T7 rely on.
            Assert.True(lox.GetComponent<Tameable>().UseItem(scene.Player, GiveStone(scene.Player, element)));
            return lox;
        }

        // ---- jobs ----

        [Fact]
        public void T1_StonesDropOnDeath()
        {
            using var scene = new Scene();
            // With DropChance at 100, every death drops a stone, since Drops is true only while
            // the roll is below the chance.
            ElementStones.DropChance.Value = 100f;
            try
            {
                Kill(scene.Lox(tamed: false));
                List<ItemDrop> dropped = StonesLying(scene);
                // Exactly one stone for one death. Its element lies between Fire and Spirit
                // because the kind setting is still Random here.
                Assert.Single(dropped);
                Assert.InRange(ElementStones.StoneOf(dropped[0].m_itemData), ElementMath.Fire, ElementMath.Spirit);

                // Stone kind Biome: the biome the creature died in, by the default Stone by biome. Far from
                // the stand-in world's centre lies the Swamp, whose stone is Poison.
                ElementStones.KindSetting.Value = ElementStones.StoneKind.Biome;
                Kill(scene.Spawn("Lox", new Vector3(2500f, 0f, 0f)).GetComponent<Character>());
                // The count is 2 because the first stone is still lying there alongside the new
                // one.
                Assert.Equal(2, StonesLying(scene).Count);
                Assert.Contains(StonesLying(scene), d => d.transform.position.x > 2000f && ElementStones.StoneOf(d.m_itemData) == ElementMath.Poison);
                // The drop is also logged with the creature's level, its biome and the reason the
                // element was chosen.
                Assert.Contains(m_game.Lines, l => l.Contains("the Lox (level 1, Swamp) dropped a Poison stone") && l.Contains("its biome's element"));

                // None from tames while "No stones from tames", nor from summoned ones.
                Kill(scene.Lox(tamed: true));
                Character summoned = scene.Lox(tamed: false);
                // An unsummon distance above zero is what marks this lox as summoned for the drop
                // rule.
                summoned.GetComponent<Tameable>().m_unsummonDistance = 50f;
                Kill(summoned);
                // Still two stones: neither the tame nor the summoned lox dropped one.
                Assert.Equal(2, StonesLying(scene).Count);

                ElementStones.NoTameDrops.Value = false;
                Kill(scene.Lox(tamed: true));
                // With the tame rule turned off, the tamed lox now drops a third stone.
                Assert.Equal(3, StonesLying(scene).Count);
            }
            finally
            {
                // These settings belong to the shared game, so they are put back even when an
                // assert above fails.
                ElementStones.DropChance.Value = 0.5f;
                ElementStones.KindSetting.Value = ElementStones.StoneKind.Random;
                ElementStones.NoTameDrops.Value = true;
            }
        }

        [Fact]
        public void T2_StoneItemsMade()
        {
            GameObject crystal = ZNetScene.instance.GetPrefab("Crystal");
            // The crystal's colour is read before the loop, so it can be compared at the end to
            // show the stone materials did not alter it.
            Color crystalColour = crystal.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetColor("_Color");
            for (int e = ElementMath.Fire; e <= ElementMath.Spirit; e++)
            {
                GameObject stone = ZNetScene.instance.GetPrefab(ElementStones.PrefabPrefix + ElementMath.Name(e));
                // The prefab looked up by PrefabPrefix plus the element's name must be the very
                // object listed in Items.
                Assert.Same(ElementStones.Items[e], stone);
                ItemDrop.ItemData.SharedData shared = stone.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(20, shared.m_maxStackSize);
                Assert.Equal(0.2f, shared.m_weight);

                Material look = stone.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
                float[] c = ElementMath.Colour(e);
                // Each stone's material colour is the element's RGB from ElementMath.Colour with
                // alpha 1.
                Assert.Equal(new Color(c[0], c[1], c[2], 1f), look.GetColor("_Color"));
                Assert.EndsWith("_" + ElementMath.Name(e), look.name);
                Assert.NotNull(stone.transform.Find("sylero_pb_stone_light"));

                // Its icon is the e-th square of the bundled picture.
                Sprite icon = ElementStones.Icons[e];
                Assert.NotNull(icon);
                Assert.Same(icon, shared.m_icons[0]);
                // Icons are cut in a row from one picture, so each element's square starts one
                // square width further right than the one before it.
                Assert.Equal(icon.rect.width * (e - 1), icon.rect.x);
            }
            // The gem it was copied from keeps its own colour.
            Assert.Equal(crystalColour, crystal.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetColor("_Color"));
        }

        [Fact]
        public void T3_StoneUsedOnTame()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            try
            {
                Character lox = scene.Lox(saddled: true);
                Tameable tame = lox.GetComponent<Tameable>();
                float max = lox.GetMaxHealth();
                // Health is set to half, so the test can check that the ratio survives the extra
                // star.
                lox.SetHealth(max / 2f);
                // Used from the hotbar while looking at it.
                scene.LookAt(lox.GetCenterPoint());
                scene.UseFromHotbar(GiveStone(p, ElementMath.Fire));
                Assert.Equal(ElementMath.Fire, ElementIn(lox));
                // The stone adds a star, raising the level from 1 to 2.
                Assert.Equal(2, lox.GetLevel());
                // A star more: its maximum health grows, and the half it had left stays half.
                Assert.True(lox.GetMaxHealth() > max);
                // Current health is rescaled with the new maximum, so half stays half within 0.01.
                Assert.Equal(lox.GetMaxHealth() / 2f, lox.GetHealth(), 0.01f);
                // The level is also written to the ZDO's s_level, where other games read it.
                Assert.Equal(2, Zdo(lox).GetInt(ZDOVars.s_level));
                Assert.Equal(0, StonesHeld(p));
                Assert.Contains("Fire", MessageHud.instance.m_lastText);

                // On the saddle: acts on the creature it sits on.
                Assert.True(tame.m_saddle.UseItem(p, GiveStone(p, ElementMath.Frost)));
                Assert.Equal(ElementMath.Frost, ElementIn(lox));
                // A stone of a different element replaces Fire with Frost and still adds a star,
                // giving level 3.
                Assert.Equal(3, lox.GetLevel());

                // At "Most stars from stones" a stone of its own element is refused: you keep it.
                ElementStones.MaxStars.Value = 2;
                Assert.True(tame.UseItem(p, GiveStone(p, ElementMath.Frost)));
                Assert.Equal(1, StonesHeld(p));
                Assert.Equal(3, lox.GetLevel());
                Assert.Contains("already", MessageHud.instance.m_lastText);
                // The refused stone is removed so the next held count starts from zero.
                DropStones(p);

                // The creature went to another game just then: that game refuses, the stone comes back.
                Zdo(lox).SetOwner(ZDOMan.GetSessionID() + 1);
                Assert.True(tame.UseItem(p, GiveStone(p, ElementMath.Poison)));
                Assert.Equal(1, StonesHeld(p));
                Assert.Equal(ElementMath.Frost, ElementIn(lox));
                Assert.Contains("try again", MessageHud.instance.m_lastText);
                // Ownership is given back so the rest of the test runs the creature locally.
                Zdo(lox).SetOwner(ZDOMan.GetSessionID());

                // Not on a wild one.
                Character wild = scene.Lox(tamed: false);
                // Any stone held is used on a wild lox; the call still returns true, but no
                // element is stored and the stone stays.
                Assert.True(wild.GetComponent<Tameable>().UseItem(p, p.GetInventory().GetAllItems().First(i => ElementStones.StoneOf(i) != 0)));
                Assert.Equal(0, ElementIn(wild));
                Assert.Equal(1, StonesHeld(p));
            }
            finally
            {
                // The cap is restored to 10, the value the other tests rely on.
                ElementStones.MaxStars.Value = 10;
                DropStones(p);
            }
        }

        [Fact]
        public void T4_ElementDamagePerStar()
        {
            using var scene = new Scene();
            try
            {
                Character lox = ElementLox(scene, ElementMath.Poison, level: 2); // level 3: two stars
                scene.Frames(1); // its bite is handed out
                Character foe = scene.Spawn("Troll", new Vector3(0f, 0f, 5f)).GetComponent<Character>();
                // The identity rotation faces +z, towards the troll spawned 3 m further along z.
                lox.transform.rotation = Quaternion.identity;
                Assert.True(((Humanoid)lox).StartAttack(foe, false));
                // 40 blunt from the bite, and 5 poison per star.
                Assert.Equal(600f - 40f - 10f, foe.GetHealth(), 3);
            }
            finally
            {
                DropStones(scene.Player);
            }
        }

        [Fact]
        public void T5_ElementResistance()
        {
            using var scene = new Scene();
            try
            {
                // Builds a fresh hit of 100 fire for each Damage call.
                HitData Fire() => new HitData { m_damage = new HitData.DamageTypes { m_fire = 100f } };
                Character lox = ElementLox(scene, ElementMath.Fire); // level 2: one star
                lox.SetHealth(1000f);
                lox.Damage(Fire());
                // One star makes the lox resistant to its own element, halving 100 fire to 50.
                Assert.Equal(1000f - 50f, lox.GetHealth(), 3);

                // At six stars the very-resistant step is reached, so the same hit now costs 25.
                lox.SetLevel(7); // six stars: very resistant
                lox.SetHealth(1000f);
                lox.Damage(Fire());
                Assert.Equal(1000f - 25f, lox.GetHealth(), 3);

                // An immune one stays immune; other elements are as before.
                lox.m_damageModifiers.m_fire = HitData.DamageModifier.Immune;
                lox.Damage(Fire());
                lox.Damage(new HitData { m_damage = new HitData.DamageTypes { m_frost = 100f } });
                Assert.Equal(1000f - 25f - 100f, lox.GetHealth(), 3);
            }
            finally
            {
                DropStones(scene.Player);
            }
        }

        [Fact]
        public void T6_GlowAndLevelSync()
        {
            using var scene = new Scene();
            try
            {
                Character lox = ElementLox(scene, ElementMath.Lightning);
                Light light = lox.GetComponentInChildren<Light>();
                float[] c = ElementMath.Colour(ElementMath.Lightning);
                Assert.True(light.enabled);
                Assert.Equal(new Color(c[0], c[1], c[2], 1f), light.color);

                // On a game that doesn't run it, the stored level and element are copied every 2 s.
                Zdo(lox).SetOwner(ZDOMan.GetSessionID() + 1);
                Zdo(lox).Set(ZDOVars.s_level, 5);
                Zdo(lox).Set(ElementStones.KeyElement, ElementMath.Spirit);
                scene.Frames(500); // past the stone's three quiet checks (2 s apart, the first after 1-3 s)
                // After the periodic copy, the level and the light colour follow the ZDO values
                // written above.
                Assert.Equal(5, lox.GetLevel());
                c = ElementMath.Colour(ElementMath.Spirit);
                Assert.Equal(new Color(c[0], c[1], c[2], 1f), light.color);

                // Glow off: the light goes out.
                ElementStones.Glow.Value = false;
                Assert.False(light.enabled);
                Zdo(lox).SetOwner(ZDOMan.GetSessionID());
            }
            finally
            {
                ElementStones.Glow.Value = true;
                DropStones(scene.Player);
            }
        }

        [Fact]
        public void T7_ElementHoverLine()
        {
            using var scene = new Scene();
            try
            {
                Character lox = ElementLox(scene, ElementMath.Poison);
                // The hover text gains a line with the element's name in its colour, as a hex
                // colour tag.
                Assert.Contains("\n<color=" + ElementMath.Hex(ElementMath.Poison) + ">Poison</color> element",
                    lox.GetComponent<Tameable>().GetHoverText());
                // A fresh lox with no element shows no element line.
                Assert.DoesNotContain("element", scene.Lox().GetComponent<Tameable>().GetHoverText());
            }
            finally
            {
                DropStones(scene.Player);
            }
        }

        [Fact]
        public void T8_HighStarsKeepTheTopLook()
        {
            using var scene = new Scene();
            try
            {
                // A stone raises it to 4 stars; the game has looks for one star and two.
                Character lox = ElementLox(scene, ElementMath.Fire, level: 4);
                LevelEffects look = lox.GetComponent<LevelEffects>();
                LevelEffects.LevelSetup top = look.m_levelSetups[1];
                Assert.Equal(2, look.m_levelSetups.Count);
                Assert.Equal(5, lox.GetLevel());
                // One frame lets LevelEffects apply its look.
                scene.Frames(1);
                Assert.Same(top, look.m_current);
                look.GetColorChanges(out float hue, out float saturation, out float value);
                // The hue, saturation and value in use are those of the top setup, the two-star
                // look.
                Assert.Equal((top.m_hue, top.m_saturation, top.m_value), (hue, saturation, value));

                // With TopLook off, the next stone raises the lox to level 6 and no look is
                // applied at all.
                ElementStones.TopLook.Value = false;
                Assert.True(lox.GetComponent<Tameable>().UseItem(scene.Player, GiveStone(scene.Player, ElementMath.Fire)));
                Assert.Equal(6, lox.GetLevel());
                Assert.Null(look.m_current);
            }
            finally
            {
                ElementStones.TopLook.Value = true;
                DropStones(scene.Player);
            }
        }

        [Fact]
        public void T9_ElementKeptOnGrowingUp()
        {
            using var scene = new Scene();
            try
            {
                Character young = ElementLox(scene, ElementMath.Frost, prefab: "YoungLox");
                // A snapshot of the characters taken before growing, so the grown lox can be found
                // as the only new one.
                var before = Character.GetAllCharacters().ToList();
                scene.Frames(3250); // it grows up at the first grow check (one every 5 s) after its 60 s
                Character grown = Character.GetAllCharacters().Single(c => !before.Contains(c));
                scene.Keep(grown);
                // The young lox has been destroyed; a destroyed Unity object compares equal to
                // null.
                Assert.True(young == null);
                Assert.Equal(ElementMath.Frost, ElementIn(grown));
                // The grown lox keeps both the element and the star the stone gave.
                Assert.Equal(2, grown.GetLevel());
            }
            finally
            {
                DropStones(scene.Player);
            }
        }

        [Fact]
        public void T10_ElementKeptInPalStones()
        {
            using var scene = new Scene();
            GameObject host = new GameObject("PortablePals");
            // Adding the plugin component and listing it in Chainloader.PluginInfos makes the
            // other mod appear installed.
            var pals = host.AddComponent<PortablePals.PortablePalsPlugin>();
            Chainloader.PluginInfos[PortablePals.PortablePalsPlugin.Guid] = pals.Info;
            try
            {
                // The private static KeepElementInPalStones is called through reflection. It must
                // add KeyElement to the values PortablePals saves with a creature.
                typeof(ElementStones).GetMethod("KeepElementInPalStones", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Contains(ElementStones.KeyElement, PortablePals.API.SavedValues);

                Character lox = ElementLox(scene, ElementMath.Fire);
                var stone = new ItemDrop.ItemData();
                // The creature is saved into a plain item and released from it after a frame, and
                // the released one must carry the element.
                Assert.True(PortablePals.CatchPal.SaveCreatureToItem(lox, stone));
                scene.Frames(1);
                Character back = scene.Keep(PortablePals.CatchPal.ReleaseCreature(scene.Player, stone));
                Assert.Equal(ElementMath.Fire, ElementIn(back));
                // It wakes with its element, so it glows at once.
                Light light = back.GetComponentInChildren<Light>();
                float[] c = ElementMath.Colour(ElementMath.Fire);
                Assert.True(light.enabled);
                Assert.Equal(new Color(c[0], c[1], c[2], 1f), light.color);
            }
            finally
            {
                // The plugin registration and the added saved key are undone so other tests see
                // neither.
                Chainloader.PluginInfos.Remove(PortablePals.PortablePalsPlugin.Guid);
                PortablePals.API.SavedValues.Remove(ElementStones.KeyElement);
                Object.Destroy(host);
                DropStones(scene.Player);
            }
        }
    
        // ---- the rules they rest on ----

        [Theory]
        [InlineData(1, 0, 1, 10, true, (int)ElementMath.Result.Raised, 2, 1)]
        [InlineData(0, 0, 1, 10, true, (int)ElementMath.Result.Raised, 2, 1)] // below level 1 counts as 1
        [InlineData(5, 9, 2, 10, true, (int)ElementMath.Result.Raised, 6, 2)] // a stored element that isn't one counts as none
        [InlineData(3, 1, 2, 10, false, (int)ElementMath.Result.Locked, 3, 1)]
        [InlineData(3, 1, 1, 10, false, (int)ElementMath.Result.Raised, 4, 1)]
        [InlineData(11, 1, 1, 10, true, (int)ElementMath.Result.SameAtCap, 11, 1)]
        [InlineData(11, 1, 2, 10, true, (int)ElementMath.Result.ElementOnly, 11, 2)]
        [InlineData(12, 0, 3, 10, true, (int)ElementMath.Result.ElementOnly, 12, 3)] // stars from elsewhere are kept
        [InlineData(1, 0, 4, 0, true, (int)ElementMath.Result.ElementOnly, 1, 4)] // 0: stones never add stars
        [InlineData(1, 0, 6, 10, true, (int)ElementMath.Result.NoStone, 1, 0)]
        public void ElementMath_Decide(int level, int current, int stone, int maxStars, bool replace, int result, int newLevel, int newElement)
        {
            // Decide(level, current element, stone, max stars, replace) returns the result, the
            // new level and the new element. For example, (3, 1, 2, 10, false) is Locked because
            // replacing is off and the stone differs, while (11, 1, 2, 10, true) is at the cap and
            // only changes the element.
            ElementMath.Outcome o = ElementMath.Decide(level, current, stone, maxStars, replace);
            Assert.Equal(((ElementMath.Result)result, newLevel, newElement), (o.Result, o.Level, o.Element));
        }

        [Theory]
        [InlineData(1, 5f, 5f)] // level 1 still counts one step
        [InlineData(4, 5f, 15f)]
        [InlineData(4, 0f, 0f)]
        public void ElementMath_DamagePerStar(int level, float perStar, float damage)
        {
            // Damage is the per-star value times the number of stars, counted as at least one.
            // Level 4 is three stars, so 3 × 5 = 15.
            Assert.Equal(damage, ElementMath.Damage(level, perStar));
        }

        [Theory]
        [InlineData(1, 6, ElementMath.Normal, ElementMath.Resistant)]
        [InlineData(6, 6, ElementMath.Normal, ElementMath.VeryResistant)]
        [InlineData(20, 0, ElementMath.Normal, ElementMath.Resistant)] // 0: never very resistant
        [InlineData(1, 6, ElementMath.Weak, ElementMath.Resistant)]
        [InlineData(1, 6, ElementMath.VeryResistant, ElementMath.VeryResistant)] // never more vulnerable
        [InlineData(6, 6, ElementMath.Immune, ElementMath.Immune)]
        [InlineData(6, 6, ElementMath.Ignore, ElementMath.Ignore)]
        public void ElementMath_Resistance(int stars, int veryFrom, int own, int taken)
        {
            // ResistanceFor grants Resistant below veryFrom stars and VeryResistant from it on,
            // where 0 means never very resistant. Better never makes the creature weaker than its
            // own modifier and leaves Immune and Ignore as they are.
            Assert.Equal(taken, ElementMath.Better(own, ElementMath.ResistanceFor(stars, veryFrom)));
        }

        [Fact]
        public void ElementMath_DropsAndKinds()
        {
            // Drops is true only when the roll is strictly below the chance: 49.9 against 50
            // drops, while 50 against 50 does not.
            Assert.False(ElementMath.Drops(0f, 0f));
            Assert.True(ElementMath.Drops(49.9f, 50f));
            Assert.False(ElementMath.Drops(50f, 50f));

            var bad = new List<string>();
            // Entries are split on ';' and ','. An entry needs one colon, a non-empty biome and a
            // known element name or number, or it goes to the bad list. Biome lookups ignore case,
            // and a later entry for the same biome overrides an earlier one.
            Dictionary<string, int> map = ElementMath.ParseBiomeMap("Meadows:Fire; swamp:2, Bad, Plains:Water, :Fire, A:B:Frost, Meadows:Spirit", bad);
            Assert.Equal(new[] { "Bad", "Plains:Water", ":Fire", "A:B:Frost" }, bad);
            Assert.Equal(ElementMath.Spirit, map["Meadows"]); // the last one for a biome counts
            Assert.Equal(ElementMath.Frost, map["SWAMP"]);

            // With the biome kind on and the biome in the map, the map decides. Otherwise the
            // random number picks an element, wrapping around, so 2 and 7 both give Lightning and
            // -1 gives Spirit.
            Assert.Equal(ElementMath.Spirit, ElementMath.Kind(true, map, "Meadows", 0));
            Assert.Equal(ElementMath.Lightning, ElementMath.Kind(true, map, "Mistlands", 2)); // not in the map: random
            Assert.Equal(ElementMath.Fire, ElementMath.Kind(false, map, "Meadows", 0)); // Random ignores the biome
            Assert.Equal(ElementMath.Spirit, ElementMath.Kind(false, map, "", -1));
            Assert.Equal(ElementMath.Lightning, ElementMath.Kind(false, map, "", 7));
        }
    }
}
