/*
 * Checks the plug-in's saddlebags, recipes and pal-stone support against a running game world,
 * inside the xUnit "Game" collection, whose tests run one at a time. Many tests build a disposable
 * Scene holding a player and tamed lox. They act on the lox's bag Container, BagsState, Tameable
 * or ZDO, step frames, and then look at the inventory, the items lying in the world and the log
 * lines the shared GameFixture gathers. Plug-in settings, InventoryGui.instance and
 * Chainloader.PluginInfos are shared by all tests, so the tests that change them set them back in
 * finally blocks. The pal-stone tests add a live PortablePalsPlugin first and remove it
 * afterwards, with its saved keys and its config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PortablePals;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so one test's changes to static
    /// settings, the open inventory window or the plug-in list can't overlap another test that
    /// reads them.
    /// </summary>
    [Collection("Game")]
    public class BagsAndPalStonesTests
    {
        /// <summary>
        /// The fixture shared by the collection: it gives the running plugin (Plugin), the gathered
        /// log lines (Lines) and the path of the plugin's config file (ConfigFile).
        /// </summary>
        private readonly GameFixture m_game;

        public BagsAndPalStonesTests(GameFixture game) => m_game = game;

        // ------------------------------------------------------------ helpers

        // A tamed lox with its bags on (the flag set by the owner, as the bag item does).
        private static Character BagsLox(Scene scene, bool saddled = true, bool attached = true)
        {
            Character lox = scene.Lox(saddled: saddled);
            // With attached false the lox gets no flag at all, which B11 uses for a lox whose bags
            // hold items but are not marked as on.
            if (attached) lox.GetComponent<BagsState>().RequestSet(true);
            return lox;
        }

        private static Inventory Bags(Character c) => c.GetComponent<Container>().GetInventory();

        /// <summary>
        /// AddItem is asserted, so a bag that is full or refuses the item fails the test here
        /// rather than at a later count.
        /// </summary>
        private static void Put(Character c, string item, int amount) =>
            Assert.True(Bags(c).AddItem(ObjectDB.instance.GetItemPrefab(item), amount));

        // The live copies of an item prefab lying in the world, kept by the scene so they go with it.
        private static List<ItemDrop> Lying(Scene scene, string prefab)
        {
            // Only drops named as Unity names a prefab's copies, the prefab name plus "(Clone)",
            // are counted, in no particular order.
            var found = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.gameObject.name == prefab + "(Clone)").ToList();
            foreach (ItemDrop d in found) scene.Keep(d);
            return found;
        }

        /// <summary>
        /// The last text MessageHud showed; B9 reads it to see which message a refused action gave.
        /// </summary>
        private static string LastMessage => MessageHud.instance.m_lastText;

        // How many log lines so far hold the text.
        private int Logged(string text)
        {
            // Counts under a lock on the list itself. Callers compare a count taken before a call
            // with one taken after, to see that the call logged again (P1) or that it logged at
            // all.
            lock (m_game.Lines) return m_game.Lines.Count(l => l.Contains(text));
        }

        // ------------------------------------------------------------ B7: the bag window's reach

        [Fact]
        public void B7_BagWindowStaysOpenToReach()
        {
            using var scene = new Scene();
            Character lox = BagsLox(scene);
            InventoryGui gui = InventoryGui.instance;
            // The game's own close distance, kept so both checks below can show the bag window
            // leaves the shared InventoryGui setting as it found it.
            float vanilla = gui.m_autoCloseDistance;
            try
            {
                // 8 m off: past a chest's 4 m, inside the 10 m of "Window close distance".
                scene.Player.transform.position = lox.transform.position + new Vector3(8f, 0f, 0f);
                Assert.True(lox.GetComponent<Container>().Interact(scene.Player, false, false));
                // A few frames pass before visibility is checked, so the window has been through
                // its updates.
                scene.Frames(3);
                Assert.True(InventoryGui.IsVisible());
                Assert.Equal(vanilla, gui.m_autoCloseDistance);      // only borrowed during the call

                // 11 m lies past the 10 m reach, so a single frame's distance check is enough to
                // close the window.
                scene.Player.transform.position = lox.transform.position + new Vector3(11f, 0f, 0f);
                scene.Frames(1);
                Assert.False(InventoryGui.IsVisible());
                Assert.Equal(vanilla, gui.m_autoCloseDistance);
            }
            finally { gui.Hide(); }
        }

        [Fact]
        public void B7_ChestKeepsItsOwnReach()
        {
            using var scene = new Scene();
            Container chest = scene.Spawn("piece_chest_wood", new Vector3(6f, 0f, 0f)).GetComponent<Container>();
            InventoryGui gui = InventoryGui.instance;
            try
            {
                Assert.True(chest.Interact(scene.Player, false, false));
                scene.Frames(1);
                // Opening succeeds, yet the window is shut a frame later. The chest, spawned 6 m
                // along x, gets none of the wider reach the bags have.
                Assert.False(InventoryGui.IsVisible());
            }
            finally { gui.Hide(); }
        }

        // ------------------------------------------------------------ B8: bags saved wider than the grid

        [Fact]
        public void B8_WideSavedBagsKeepTheirItems()
        {
            using var scene = new Scene();
            Character lox = BagsLox(scene);
            Inventory bags = Bags(lox);
            // Before loading, the bags are exactly as wide as the Width setting.
            Assert.Equal(PackBeastsPlugin.Width.Value, bags.GetWidth());

            // Bags saved by a game with 7 columns: a wider lox saves them, and the ZDO data arrives here.
            Character wide = BagsLox(scene);
            Inventory other = Bags(wide);
            other.m_width = 7;
            // A ruby picked up from the world goes into them.
            Assert.True(scene.Spawn("Ruby", new Vector3(0f, 0.1f, 1f)).GetComponent<ItemDrop>().Interact(scene.Player, false, false));
            // The picked-up ruby is found in the player's inventory by its shared name. It is
            // taken out there so it exists only once, then set into the wide bags at a chosen
            // cell.
            ItemDrop.ItemData ruby = scene.Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_ruby");
            scene.Player.GetInventory().RemoveItem(ruby);
            // Column 6 is the seventh, so this cell exists only in a grid at least 7 wide. After
            // loading, the lox's bags must have grown to 7 to keep it.
            Assert.True(other.AddItem(ruby, new Vector2i(6, 1)));
            ZDO to = lox.GetComponent<ZNetView>().GetZDO();
            // The items string saved by the 7-wide bags is written into the lox's ZDO, which is
            // how saved data from another game reaches it.
            to.Set(ZDOVars.s_items, wide.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items, ""));
            scene.Frames(1);                                     // Container.Update sees the new data and loads it

            Assert.Equal(1, bags.NrOfItems());
            Assert.Equal(new Vector2i(6, 1), bags.GetAllItems()[0].m_gridPos);
            Assert.Equal(7, bags.GetWidth());                    // as wide as what it holds
        }

        [Fact]
        public void B8_ChestLoadsAsBefore()
        {
            using var scene = new Scene();
            Container chest = scene.Spawn("piece_chest_wood", new Vector3(3f, 0f, 0f)).GetComponent<Container>();
            Container wide = scene.Spawn("piece_chest_wood", new Vector3(5f, 0f, 0f)).GetComponent<Container>();
            wide.GetInventory().m_width = 8;
            // A clone of the prefab's item data, so the prefab's own ItemData is not the one
            // placed in the chest.
            ItemDrop.ItemData ruby = ObjectDB.instance.GetItemPrefab("Ruby").GetComponent<ItemDrop>().m_itemData.Clone();
            // Column 7 is the eighth and lies outside the receiving chest's 5 columns.
            Assert.True(wide.GetInventory().AddItem(ruby, new Vector2i(7, 0)));
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, wide.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items, ""));
            scene.Frames(1);

            // Only creatures' bags are widened: the chest's 5 columns can't hold column 8.
            Assert.Equal(0, chest.GetInventory().NrOfItems());
            Assert.Equal(5, chest.GetInventory().GetWidth());
        }

        // ------------------------------------------------------------ B9: the saddle guard

        [Fact]
        public void B9_SaddleGuard()
        {
            using var scene = new Scene();
            Character lox = BagsLox(scene);
            Tameable tame = lox.GetComponent<Tameable>();
            BagsState state = lox.GetComponent<BagsState>();
            Put(lox, "Crystal", 2);

            // Bags hold items: the saddle stays on.
            Assert.False(tame.m_saddle.Interact(scene.Player, false, true));
            Assert.True(tame.HaveSaddle());
            Assert.Equal("Empty the saddlebags before taking the saddle off", LastMessage);
            // DropSaddle is refused as well, so both ways of taking the saddle off are guarded.
            Assert.False(tame.DropSaddle(scene.Player.transform.position));
            Assert.True(tame.HaveSaddle());

            // Emptied: the saddle comes off, and the empty bags with it.
            Bags(lox).RemoveAll();
            // With the bags empty the saddle comes off. The flag clears, and exactly one bag item
            // and one lox saddle item lie in the world.
            Assert.True(tame.m_saddle.Interact(scene.Player, false, true));
            Assert.False(tame.HaveSaddle());
            Assert.False(state.Attached);
            Assert.Single(Lying(scene, PackBeastsPlugin.BagItemPrefab));
            Assert.Single(Lying(scene, "SaddleLox"));
        }

        // ------------------------------------------------------------ B10: death

        [Fact]
        public void B10_DeathDropsBagsAndContents()
        {
            using var scene = new Scene();
            Character lox = BagsLox(scene);
            Put(lox, "Crystal", 5);
            Put(lox, "Amber", 2);

            // 1e6 blunt damage is far beyond the lox's health, so one hit kills it.
            lox.Damage(new HitData { m_damage = { m_blunt = 1e6f } });

            Assert.True(lox.IsDead());
            Assert.Single(Lying(scene, PackBeastsPlugin.BagItemPrefab));
            // The 5 crystals fall as a single drop with a stack of 5, not as five separate drops.
            Assert.Equal(5, Lying(scene, "Crystal").Single().m_itemData.m_stack);
            Assert.Single(Lying(scene, "Amber"));
            Assert.True(Logged("Lox died; dropped its saddlebags.") > 0);
        }

        // ------------------------------------------------------------ B11: the owner's check

        [Fact]
        public void B11_OwnerCheckOnceASecond()
        {
            using var scene = new Scene();
            // Items but no flag: the flag comes back.
            Character full = BagsLox(scene, attached: false);
            Put(full, "Crystal", 1);
            // Empty bags on a lox without its saddle: they fall off.
            Character bare = BagsLox(scene, saddled: false);
            Assert.True(bare.GetComponent<BagsState>().Attached);

            scene.Frames(40);                                     // 0.8 s: within the first check's random start
            scene.Frames(40);                                     // 1.6 s: every first check has run
            // The lox holding items gets its flag back. The unsaddled lox loses its empty bags,
            // which leaves exactly one bag item lying in the world.
            Assert.True(full.GetComponent<BagsState>().Attached);
            Assert.False(bare.GetComponent<BagsState>().Attached);
            Assert.Single(Lying(scene, PackBeastsPlugin.BagItemPrefab));
            Assert.True(Logged("already had items in its saddlebags, so it keeps them.") > 0);
            Assert.True(Logged("has no saddle; its empty saddlebags fell off.") > 0);
        }
    

        // ------------------------------------------------------------ B12: the bags' look

        private static Transform Find(Character c, string name) =>
            c.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        // The length of a bag's leather, along the animal.
        private static float BagLength(Transform bag) =>
            bag.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "leather").sharedMesh.bounds.size.z;

        [Fact]
        public void B12_BagLookBuiltFittedAndRebuilt()
        {
            using var scene = new Scene();
            Character lox = BagsLox(scene);
            Transform saddle = lox.GetComponent<Tameable>().m_saddle.transform;
            try
            {
                scene.Frames(80);
                Assert.NotNull(saddle.Find("sylero_saddlebags"));
                // Searched through all of the lox's children, inactive ones too, because the frame
                // hangs under saddle_model rather than under the saddle's own transform.
                Transform frame = Find(lox, "sylero_saddlebags_frame");
                Assert.Equal("saddle_model", frame.parent.name);          // hung on what carries the saddle
                Transform left = frame.Find("sylero_saddlebag_left"), right = frame.Find("sylero_saddlebag_right");
                // Sides are compared in the lox's local space: each bag must sit more than 0.3 to
                // its own side of the saddle.
                float middle = lox.transform.InverseTransformPoint(saddle.position).x;
                Assert.True(lox.transform.InverseTransformPoint(left.position).x < middle - 0.3f);
                Assert.True(lox.transform.InverseTransformPoint(right.position).x > middle + 0.3f);
                MeshRenderer leather = left.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "leather");
                // StartsWith accepts anything after the name, so a suffix on the material's name
                // does not fail the check.
                Assert.StartsWith("sylero_saddlebag_leather", leather.sharedMaterial.name);
                Assert.True(leather.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                float before = BagLength(left);

                // A look setting rebuilds the bags: twice the size.
                PackBeastsPlugin.BagScale.Value = 2f;
                scene.Frames(1);
                // Unity's == counts a destroyed object as null. This passes once the old bag is
                // destroyed, even though the variable still refers to it.
                Assert.True(left == null);                               // the old look is gone
                Transform rebuilt = Find(lox, "sylero_saddlebag_left");
                // Compared to 2 decimal places, since the length comes from float bounds. With a
                // scale of 2, a leather 0.4 long must measure 0.8.
                Assert.Equal(2f * before, BagLength(rebuilt), 2);
            }
            finally { PackBeastsPlugin.BagScale.Value = 1f; }
        }

        // Bone names are split into words (non-letters, lower-to-upper case); short words match whole or with an s.
        [Theory]
        [InlineData("LeftFoot_2", true)]
        [InlineData("Neck1", true)]
        [InlineData("bits", true)]
        [InlineData("Orbit", false)]
        [InlineData("Spine1", false)]
        [InlineData("Hips", false)]
        [InlineData("ReinL", true)]
        [InlineData("", false)]
        public void B12_MovingPartWords(string bone, bool moving) => Assert.Equal(moving, BagsState.IsMovingPart(bone));

        // ------------------------------------------------------------ R1: recipes

        private static string Cost(Piece.Requirement[] reqs) =>
            string.Join(",", reqs.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));

        /// <summary>
        /// Single throws unless exactly one recipe makes the prefab, so a duplicate recipe also
        /// fails the test.
        /// </summary>
        private static Recipe RecipeOf(string prefab) =>
            ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject.name == prefab);

        /// <summary>
        /// The tie ring has no crafting recipe. Its cost lives on the Piece of its build prefab
        /// instead.
        /// </summary>
        private static Piece TieRing() => ZNetScene.instance.GetPrefab(TieRings.PiecePrefab).GetComponent<Piece>();

        [Fact]
        public void R1_RecipesFollowTheirSettings()
        {
            var settings = new[] { PackBeastsPlugin.BagRecipe, Leashes.Recipe, RidingHandles.Recipe, TieRings.Recipe };
            // Each setting's default, taken before any change, so finally can write all four back.
            string[] defaults = settings.Select(e => (string)e.DefaultValue).ToArray();
            try
            {
                // The library's events have run: each cost is its setting's.
                Assert.Equal("LeatherScraps:8,DeerHide:4,BronzeNails:10", Cost(RecipeOf(PackBeastsPlugin.BagItemPrefab).m_resources));
                Assert.Equal("Copper:1", Cost(TieRing().m_resources));

                PackBeastsPlugin.BagRecipe.Value = "Copper:3, Amber:2";
                Leashes.Recipe.Value = "DeerHide:1";
                RidingHandles.Recipe.Value = "Ruby:2";
                TieRings.Recipe.Value = "BronzeNails:6";
                Leashes.Enabled.Value = false;
                // The space after the comma is gone, so entries are read trimmed. Disabling
                // Leashes clears only that recipe's m_enabled; its cost still follows its setting.
                Assert.Equal("Copper:3,Amber:2", Cost(RecipeOf(PackBeastsPlugin.BagItemPrefab).m_resources));
                Assert.Equal("DeerHide:1", Cost(RecipeOf("sylero_Leash").m_resources));
                Assert.False(RecipeOf("sylero_Leash").m_enabled);
                Assert.Equal("Ruby:2", Cost(RecipeOf("sylero_RidingHandle").m_resources));
                Assert.Equal("BronzeNails:6", Cost(TieRing().m_resources));

                // Something else rewrote a cost: the library's items event puts the configured one back.
                RecipeOf(PackBeastsPlugin.BagItemPrefab).m_resources = new Piece.Requirement[0];
                Jotunn.Managers.ItemManager.RaiseItemsRegistered();
                Assert.Equal("Copper:3,Amber:2", Cost(RecipeOf(PackBeastsPlugin.BagItemPrefab).m_resources));
                // So does a sync of the host's settings.
                TieRing().m_resources = new Piece.Requirement[0];
                Jotunn.Managers.SynchronizationManager.RaiseConfigurationSynchronized(false);
                Assert.Equal("BronzeNails:6", Cost(TieRing().m_resources));
            }
            finally
            {
                // Writing the defaults back goes through the same settings, so later tests start
                // from the default costs.
                for (int i = 0; i < settings.Length; i++) settings[i].Value = defaults[i];
                Leashes.Enabled.Value = true;
            }
        }

        // Unreadable entries and unknown items are left out; nothing left gives the fallback.
        [Theory]
        [InlineData("Copper:2,Amber:0,Ruby:-1,Crystal:x,:4,Amber", "Copper:2")]
        [InlineData("NoSuchThing:3,Ruby:2", "Ruby:2")]
        [InlineData("NoSuchThing:3", "LeatherScraps:8")]
        [InlineData("Ruby:2.5", "LeatherScraps:8")]
        [InlineData(null, "LeatherScraps:8")]
        public void R1_RecipeRules(string recipe, string cost) =>
            Assert.Equal(cost, Cost(Recipes.Build(recipe, "LeatherScraps", 8)));

        // ------------------------------------------------------------ P1, P2: pal stones

        // The pal-stone plug-in, started as the loader does (its Awake binds "Mod ZDOs" when woken) and put in the plug-in list.
        private static PortablePalsPlugin AddPal(bool awake = true)
        {
            GameObject go = new GameObject("PortablePals");
            // Activity is set before AddComponent, because Unity runs Awake when a component is
            // added only on an active object. With false the plugin never wakes, so "Mod ZDOs" is
            // never bound.
            go.SetActive(awake);
            PortablePalsPlugin pal = go.AddComponent<PortablePalsPlugin>();
            // Entered under its Guid in the loader's plugin list, where the plugin under test
            // looks for it at Start.
            Chainloader.PluginInfos[PortablePalsPlugin.Guid] = pal.Info;
            return pal;
        }

        private static void RemovePal(PortablePalsPlugin pal)
        {
            Chainloader.PluginInfos.Remove(PortablePalsPlugin.Guid);
            // Clears the static entry AddPal's Awake bound, so the next test doesn't see a setting
            // from a destroyed plugin.
            PortablePalsPlugin.ModZDOs = null;
            // Drops only this plugin's keys from the API's saved values, leaving any others.
            API.SavedValues.RemoveAll(PalStoneKeep.Keys.Contains);
            Object.Destroy(pal.gameObject);
            File.Delete(pal.Config.ConfigFilePath);
        }

        /// <summary>
        /// Start is private, and Unity calls it by name. Reflection lets a test run it again on the
        /// fixture's plugin after setting up PortablePals.
        /// </summary>
        private void PluginStart() =>
            typeof(PackBeastsPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_game.Plugin, null);

        [Fact]
        public void P1_PalStonesKeepBags()
        {
            PortablePalsPlugin pal = AddPal();
            try
            {
                // A blank entry and stray spaces go in. Start gives "other_key,more" back trimmed
                // and without the blank, then appends its two keys.
                PortablePalsPlugin.ModZDOs.Value = "other_key, ,more ";
                PluginStart();
                Assert.Equal("other_key,more,sylero_pb_bags,items", PortablePalsPlugin.ModZDOs.Value);
                int told = Logged("to PortablePals' Mod ZDOs");
                Assert.True(told > 0);
                PluginStart();                                          // the next start adds nothing
                Assert.Equal("other_key,more,sylero_pb_bags,items", PortablePalsPlugin.ModZDOs.Value);
                // The second Start finds both keys present, so the setting is unchanged and no
                // further line is logged.
                Assert.Equal(told, Logged("to PortablePals' Mod ZDOs"));
            }
            finally { RemovePal(pal); }
        }

        [Fact]
        public void P1_LeftAloneWhenOffOrWithoutTheSetting()
        {
            PortablePalsPlugin pal = AddPal();
            try
            {
                PackBeastsPlugin.KeepPalBags.Value = false;
                PluginStart();
                // With KeepPalBags off, Start writes nothing, and the setting keeps its empty
                // value.
                Assert.Equal("", PortablePalsPlugin.ModZDOs.Value);
            }
            finally { PackBeastsPlugin.KeepPalBags.Value = true; RemovePal(pal); }

            pal = AddPal(awake: false);                                 // a version without "Mod ZDOs"
            try
            {
                int warned = Logged("PortablePals found, but not its \"Mod ZDOs\" setting");
                PluginStart();
                // Each Start without the setting logs the warning once more, which is why the
                // count before and after is compared.
                Assert.Equal(warned + 1, Logged("PortablePals found, but not its \"Mod ZDOs\" setting"));
            }
            finally { RemovePal(pal); }
        }

        [Fact]
        public void P2_PalStonesKeepLogAndPassive()
        {
            using var scene = new Scene();
            PortablePalsPlugin pal = AddPal();
            // Patches made under this id are removed by UnpatchSelf in finally, so they don't
            // reach other tests.
            Harmony harmony = new Harmony("PackBeasts.Tests.P2");
            try
            {
                PalStoneKeep.Start();
                // Start has registered exactly PalStoneKeep.Keys with the API's saved values.
                Assert.Equal(PalStoneKeep.Keys, API.SavedValues);
                Assert.True(Logged("Pal stones (Portable Pals 0.3.2): a creature put in a pal stone keeps the log") > 0);
                PalStoneKeep.PatchOthers(harmony);

                // A troll-like lox holding a log and set passive goes into a stone and comes out with both.
                Character lox = scene.Lox();
                ZDO zdo = lox.GetComponent<ZNetView>().GetZDO();
                // Both values are set to 1 on the lox's ZDO before catching. After release, the
                // new creature's ZDO must hold them again.
                zdo.Set(PalStoneKeep.LogKey, 1);
                zdo.Set("sylero_pb_passive", 1);
                var stone = new ItemDrop.ItemData();
                Assert.True(CatchPal.SaveCreatureToItem(lox, stone));
                // Destroyed through ZNetScene as a caught creature is, so only the stone's data
                // can carry the values across.
                ZNetScene.instance.Destroy(lox.gameObject);              // caught: gone from the world
                Assert.True(Logged("Pal stones: the Lox went into a pal stone with its log and passive mode, kept in the stone") > 0);

                // Kept by the scene so the released creature is removed with it.
                Character back = scene.Keep(CatchPal.ReleaseCreature(scene.Player, stone));
                ZDO now = back.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(1, now.GetInt(PalStoneKeep.LogKey));
                Assert.Equal(1, now.GetInt("sylero_pb_passive"));
                Assert.True(Logged("Pal stones: the Lox came out of a pal stone with its log and passive mode") > 0);
            }
            finally
            {
                harmony.UnpatchSelf();
                RemovePal(pal);
            }
        }

        // Without the API, the keys go into "Mod ZDOs" (once); with neither, nothing is kept.
        [Fact]
        public void P2_RegisterFallsBackToModZdos()
        {
            // A config file beside the fixture's, so the plugin's own settings are untouched; both
            // files are deleted in finally.
            string path = Path.Combine(Path.GetDirectoryName(m_game.ConfigFile), "pal_register_test.cfg");
            try
            {
                var config = new ConfigFile(path, false);
                ConfigEntry<string> modZdos = config.Bind("6: Mod Compatibility", "Mod ZDOs", "a");
                // The test assembly is searched for the pal-stone API and holds none. This drives
                // Register onto the "Mod ZDOs" path.
                Assembly noApi = typeof(BagsAndPalStonesTests).Assembly;

                Assert.Contains("its API wasn't found)", PalStoneKeep.Register(noApi, config, out bool ok));
                Assert.True(ok);
                // The default "a" keeps its place, and the two keys are appended after it.
                Assert.Equal("a,sylero_pb_log,sylero_pb_passive", modZdos.Value);
                // The second call finds both keys already there, adds nothing, and says so.
                Assert.Contains("they were there already", PalStoneKeep.Register(noApi, config, out ok));
                Assert.Equal("a,sylero_pb_log,sylero_pb_passive", modZdos.Value);

                // A fresh config with no "Mod ZDOs" entry and no API leaves Register with nowhere
                // to put the keys: ok is false and the message starts "neither".
                Assert.StartsWith("neither", PalStoneKeep.Register(noApi, new ConfigFile(path + ".none", false), out ok));
                Assert.False(ok);
                Assert.DoesNotContain(PalStoneKeep.LogKey, API.SavedValues);
            }
            finally { File.Delete(path); File.Delete(path + ".none"); }
        }
    }
}
