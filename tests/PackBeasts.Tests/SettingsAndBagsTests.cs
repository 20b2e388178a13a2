/*
 * Checks, against the running game shared through the "Game" test collection, how the plugin
 * tidies and reloads its settings file and how saddlebags are added to creatures, crafted, put on,
 * opened, taken off and shown in hover text. Most tests build a Scene in a using block, so spawned
 * creatures, held keys and riding are undone when the test ends. Several tests change static
 * config entries or swap ZNetScene.instance and put them back in finally blocks, because every
 * test in the collection runs in the one game and a left-over value would change later tests.
 * Results are read from the creature's ZDO bags flag, the last message shown and the inventory
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    // Jobs S1, S2 (settings file) and B1-B6 (saddlebags), and the rules they rest on.
    [Collection("Game")]
    public class SettingsAndBagsTests
    {
        /// <summary>
        /// The collection's fixture: it gives the config file path, the plugin instance and the log
        /// lines searched by the tests.
        /// </summary>
        private readonly GameFixture m_game;

        /// <summary>
        /// xUnit hands every test class in the "Game" collection the same fixture, so each test
        /// here works on the same started game.
        /// </summary>
        public SettingsAndBagsTests(GameFixture game) { m_game = game; }

        // ----------------------------------------------------------------- helpers

        private static string Message => MessageHud.instance.m_lastText;

        /// <summary>
        /// Messages are checked by their last text; clearing it first means a null afterwards
        /// proves that nothing was shown.
        /// </summary>
        private static void ClearMessage() => MessageHud.instance.m_lastText = null;

        // A Saddlebags item in the player's inventory, as crafting gives it.
        private static ItemDrop.ItemData GiveBagItem(Player p)
        {
            // Cloned from the bag item prefab's data, as a crafted item would be; AddItem failing
            // fails the test here rather than in a later, less clear assert.
            ItemDrop.ItemData item = PackBeastsPlugin.BagItem.GetComponent<ItemDrop>().m_itemData.Clone();
            Assert.True(p.GetInventory().AddItem(item));
            return item;
        }

        private static void TakeBagItems(Player p)
        {
            // ToList copies the matches first, so removing items does not change the sequence
            // being enumerated.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().Where(PackBeastsPlugin.IsBagItem).ToList())
                p.GetInventory().RemoveItem(item);
        }

        /// <summary>
        /// Bags on or off is read from the creature's network data under BagsState.KeyBags, the
        /// value every bags test treats as the outcome.
        /// </summary>
        private static bool BagsFlag(Character c) => c.GetComponent<ZNetView>().GetZDO().GetBool(BagsState.KeyBags);

        // A tamed, saddled lox carrying bags, as the bag item leaves it.
        private static Character LoxWithBags(Scene scene)
        {
            // Tamed by default and saddled here, since putting bags on is refused for untamed or
            // unsaddled creatures (see PutOnRefusalsKeepTheItem).
            Character lox = scene.Lox(saddled: true);
            // RequestSet turns the flag on directly, with no item, so tests that only need bags
            // don't depend on the put-on path.
            lox.GetComponent<BagsState>().RequestSet(true);
            // Checked at once, with no frame stepped, so the flag is expected to be set within the
            // call.
            Assert.True(BagsFlag(lox));
            return lox;
        }

        // Bag items dropped into the world, kept by the scene so they go with it.
        private static List<GameObject> DroppedBagItems(Scene scene)
        {
            // Finds active objects from the engine loop whose ItemDrop holds a bag item; destroyed
            // objects compare equal to null under Unity and are skipped.
            List<GameObject> found = EngineLoop.Objects.Where(go => go != null && go.activeInHierarchy
                && go.GetComponent<ItemDrop>() is ItemDrop d && PackBeastsPlugin.IsBagItem(d.m_itemData)).ToList();
            // Handing them to the scene means Dispose destroys them, so one test's dropped item is
            // not counted by the next.
            foreach (GameObject go in found) scene.Keep(go);
            return found;
        }

        // One press of a key (with modifiers held), one frame.
        private static void Press(Scene scene, params KeyCode[] keys)
        {
            // All keys go down in the same frame, so Shift+G reaches the game as one combination.
            foreach (KeyCode k in keys) scene.Key(k, true);
            scene.Frames(1);
            // Released after one frame, so each call is exactly one press.
            foreach (KeyCode k in keys) scene.Key(k, false);
        }

        // Looking straight ahead, level; the camera follows in the frame after, what it looks at in the one after that.
        private static void LookAhead(Scene scene)
        {
            // Identity yaw faces +Z, where Scene.Lox places each creature two metres ahead.
            scene.Player.m_lookYaw = Quaternion.identity;
            scene.Player.m_lookPitch = 0f;
            scene.Frames(2);
        }

        /// <summary>
        /// Null maps to null so theory rows that expect no look can still compare with Assert.Same;
        /// any other name is taken straight from Looks.
        /// </summary>
        private static PackBeastsPlugin.AnimalLook Look(string name) => name == null ? null : PackBeastsPlugin.Looks[name];

        // ----------------------------------------------------------------- S1, S2

        [Fact]
        public void S1_SettingsFileKeptTidy()
        {
            // Written beside the game's config file under its own name, so the test works on a
            // copy and leaves the game's own file as it is.
            string path = Path.Combine(Path.GetDirectoryName(m_game.ConfigFile), "S1.old.cfg");
            // The old file holds the calm setting under an old section name, the top fly speed at
            // the old default 25 with the old range, a mount speed of 1.15, and the two old
            // movement keys that are now one setting.
            File.WriteAllText(path,
                "[10 - Tamed creatures]\n\n" +
                "# Setting type: Single\n# Default value: 15\nCalm when released = 40\n\n" +
                "[6 - Riding]\n\n" +
                "## The fastest a flyer flies.\n# Setting type: Single\n# Default value: 25\n# Acceptable value range: From 5 to 30\nTop fly speed = 25\n\n" +
                "# Setting type: Single\n# Default value: 1.15\nMount speed = 1.15\n\n" +
                "Strafe with A and D = false\n\nBack up with S = true\n");
            // Both static entries are kept so the finally block can put back the ones bound to the
            // game's file, since the test rebinds them to the copy.
            ConfigEntry<float> top = Riding.TopFlySpeed, mount = MountPace.MountSpeed;
            try
            {
                // What Awake does with its own file, on the old one: read it, bind, carry, merge, fix speeds, mark, save.
                var cfg = new ConfigFile(path, true);
                Speeds.ReadFile(cfg);
                // Bound with default 15 in the new section; Carry then brings over the value 40
                // from "10 - Tamed creatures", which the asserts expect under
                // TameControls.Section.
                ConfigEntry<float> calm = cfg.Bind(TameControls.CalmSeconds.Definition, 15f,
                    new ConfigDescription("Seconds it stays calm. Each player for themselves.", TameControls.CalmSeconds.Description.AcceptableValues));
                Settings.Carry(cfg, calm, "10 - Tamed creatures");
                // Bound with default true, yet the saved file must read false: Migrate takes its
                // value from the two old keys, which had strafing off.
                ConfigEntry<bool> strafe = cfg.Bind(Riding.StrafeKeys.Definition, true, new ConfigDescription("All four keys move it"));
                Settings.Migrate(cfg, strafe, Riding.Section, "Strafe with A and D", "Back up with S");
                // Bound with the new default 30 while the file still says 25; Speeds.Migrate is
                // then expected to raise it to 30, as the log line checked below says.
                Riding.TopFlySpeed = cfg.Bind(top.Definition, 30f, new ConfigDescription("The fastest a flyer flies.", top.Description.AcceptableValues));
                // The file says 1.15 and the new default is 1; the asserts below expect "Mount
                // speed = 1" after Migrate.
                MountPace.MountSpeed = cfg.Bind(mount.Definition, 1f, new ConfigDescription("How fast", mount.Description.AcceptableValues, mount.Description.Tags));
                Speeds.Migrate();
                // Moved settings saved, then descriptions marked, then the file written; the
                // asserts show Mark ending each description with ". Each player's own setting." or
                // ". Set by the host.", the first replacing "Each player for themselves.".
                Settings.SaveMoved(cfg);
                Settings.Mark(cfg);
                cfg.Save();

                // The saved text itself is checked, not the entries, since that text is what a
                // player editing the file sees.
                string text = File.ReadAllText(path);
                Assert.DoesNotContain("[10 - Tamed creatures]", text);
                Assert.Contains("[" + TameControls.Section + "]", text);
                Assert.Contains("Calm when released = 40", text);
                Assert.DoesNotContain("Strafe with A and D", text);
                Assert.DoesNotContain("Back up with S", text);
                Assert.Contains("Full WASD movement = false", text);
                Assert.Contains("Top fly speed = 30", text);
                // The trailing \n keeps "Mount speed = 1.15" from matching.
                Assert.Contains("Mount speed = 1\n", text);
                Assert.Contains("## Seconds it stays calm. Each player's own setting.\n", text);
                Assert.Contains("## All four keys move it. Each player's own setting.\n", text);
                Assert.Contains("## How fast. Set by the host.\n", text);
                // Searched under a lock on the list itself, so this read is serialised with any
                // code that locks the list while adding lines.
                lock (m_game.Lines)
                {
                    Assert.Contains(m_game.Lines, l => l.Contains("Settings: 1 settings moved to their new place"));
                    Assert.Contains(m_game.Lines, l => l.Contains("Strafe with A and D and Back up with S are now \"Full WASD movement\" (kept off)"));
                    Assert.Contains(m_game.Lines, l => l.Contains("Top fly speed was 25, the old default: it is now 30"));
                }

                // Started again on the tidied file: nothing left to move or fix.
                Speeds.ReadFile(cfg);
                // A second pass over the tidied file must leave 30 and 1, so the old-default check
                // no longer matches once the value is 30.
                Speeds.Migrate();
                Assert.Equal(30f, Riding.TopFlySpeed.Value);
                Assert.Equal(1f, MountPace.MountSpeed.Value);
            }
            finally
            {
                // Put back so later tests read entries bound to the game's file and not to the
                // copy deleted next.
                Riding.TopFlySpeed = top;
                MountPace.MountSpeed = mount;
                File.Delete(path);
            }
        }

        /// <summary>
        /// Each row gives file text, the value read, and whether the old default and the old top of
        /// range are recognised. The second row shows \r\n endings still match; the last three show
        /// a different default, a different value (25.5) or a blank line between comment and value
        /// each stop the match.
        /// </summary>
        [Theory]
        [InlineData("# Default value: 25\nTop fly speed = 25", 25f, true, false)]
        [InlineData("# Default value: 25\r\n# Acceptable value range: From 5 to 30\r\nTop fly speed = 25\r", 25f, true, false)]
        [InlineData("# Acceptable value range: From 5 to 30\nTop fly speed = 30", 30f, false, true)]
        [InlineData("# Default value: 30\nTop fly speed = 25", 25f, false, false)]
        [InlineData("# Default value: 25\nTop fly speed = 25.5", 25f, false, false)]
        [InlineData("# Default value: 25\n\nTop fly speed = 25", 25f, false, false)]
        public void OldTopFlySpeedOnlyUnderTheOldComment(string fileText, float value, bool oldDefault, bool oldMost)
        {
            Assert.Equal(oldDefault, Speeds.OldTopDefault(fileText, value));
            Assert.Equal(oldMost, Speeds.OldTopMost(fileText, value));
        }

        [Fact]
        public void S2_EditedFileReloadsAndRebuilds()
        {
            using var scene = new Scene();
            Character lox = LoxWithBags(scene);
            // The plugin's private flag, read by reflection to wait until its file watcher has
            // seen the write below.
            FieldInfo changed = typeof(PackBeastsPlugin).GetField("_fileChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                // Let earlier saves of the file settle, and the bags look be built.
                Thread.Sleep(300);
                // Stepped so the bags look exists and any reload from earlier saves has finished
                // before the edit.
                scene.Frames(100);
                // Exactly one child named sylero_saddlebags, inactive ones included; the reference
                // is kept to see later whether this object is destroyed.
                GameObject look = lox.GetComponentsInChildren<Transform>(true).Single(t => t.name == "sylero_saddlebags").gameObject;
                // 10 is the value the finally block puts back, so the Replace below finds its
                // line.
                Assert.Equal(10f, PackBeastsPlugin.Reach.Value);

                string text = File.ReadAllText(m_game.ConfigFile);
                Assert.Contains("Window close distance = 10\n", text);
                // Only the one line changes, from 10 to 12.
                File.WriteAllText(m_game.ConfigFile, text.Replace("Window close distance = 10\n", "Window close distance = 12\n"));
                // Polls every 20 ms for up to 250 rounds, five seconds in all, for the watcher's
                // flag.
                for (int i = 0; i < 250 && !(bool)changed.GetValue(m_game.Plugin); i++) Thread.Sleep(20);
                Assert.True((bool)changed.GetValue(m_game.Plugin), "the watcher saw no change");
                Thread.Sleep(200);

                // Not at once: half a second after the change is seen.
                scene.Frames(20);
                // After 20 frames the old value still holds: the reload waits half a second after
                // the change is seen.
                Assert.Equal(10f, PackBeastsPlugin.Reach.Value);
                // Unity's == reports a destroyed object as null; not null here means the old look
                // still stands.
                Assert.True(look != null);
                scene.Frames(10);
                Assert.Equal(12f, PackBeastsPlugin.Reach.Value);
                // After the reload the old look is destroyed and exactly one new one exists, so
                // the rebuild leaves no second copy.
                Assert.True(look == null, "the bags look was not rebuilt");
                Assert.Single(lox.GetComponentsInChildren<Transform>(true), t => t.name == "sylero_saddlebags");
            }
            finally
            {
                // Put back; the sleep and frames give any reload this causes time to finish before
                // the next test.
                PackBeastsPlugin.Reach.Value = 10f;
                Thread.Sleep(300);
                scene.Frames(30);
            }
        }

        // ----------------------------------------------------------------- B1, B2

        [Fact]
        public void B1_ListedCreaturesGetBags()
        {
            // A mount nobody names (a saddle in its children), a named creature that takes no saddle, and neither.
            GameObject Creature(string name, bool saddle)
            {
                // Each creature is parented to s_prefabRoot and given ZNetView, Humanoid and
                // Tameable.
                GameObject go = new GameObject(name);
                go.transform.SetParent(StandInGame.s_prefabRoot.transform, false);
                go.AddComponent<ZNetView>();
                go.AddComponent<Humanoid>();
                go.AddComponent<Tameable>();
                if (saddle)
                {
                    GameObject seat = new GameObject("Saddle");
                    seat.transform.SetParent(go.transform, false);
                    // A child holding a Sadle marks the creature as having a saddle, which is how
                    // Strider qualifies without being named.
                    seat.AddComponent<Sadle>();
                }
                return go;
            }
            // Strider is saddled and unnamed, Boar is named and saddle-less, Deer is neither.
            GameObject strider = Creature("Strider", true), boar = Creature("Boar", false), deer = Creature("Deer", false);
            // A scene of its own that wakes with them; the game's scene is put back afterwards.
            GameObject holder = new GameObject("_B1Scene");
            // Inactive, so adding ZNetScene doesn't run its Awake until the settings below are
            // set; Unity wakes it on activation.
            holder.SetActive(false);
            ZNetScene theirs = holder.AddComponent<ZNetScene>();
            theirs.m_prefabs.AddRange(new[] { strider, boar, deer });
            // Kept because waking the second ZNetScene makes it the instance, which is why it is
            // put back right after.
            ZNetScene game = ZNetScene.instance;
            string creatures = PackBeastsPlugin.Creatures.Value;
            try
            {
                // "Rideable" takes saddled creatures, "Boar" a name, "Nobody" matches no prefab.
                PackBeastsPlugin.Creatures.Value = "Rideable, Boar, Nobody";
                // Non-default size and name prove the bags come from the settings in force; the
                // finally block restores 4, 2 and "Saddlebags", the values the lox check below
                // expects.
                PackBeastsPlugin.Width.Value = 6;
                PackBeastsPlugin.Height.Value = 3;
                PackBeastsPlugin.BagName.Value = "Packs";
                // Activation runs the new scene's Awake with the settings above, and its prefabs
                // are expected to get bags then.
                holder.SetActive(true);
                ZNetScene.instance = game;

                foreach (GameObject go in new[] { strider, boar })
                {
                    Container bags = go.GetComponent<Container>();
                    Assert.NotNull(bags);
                    Assert.Equal((6, 3, "Packs"), (bags.m_width, bags.m_height, bags.m_name));
                    Assert.NotNull(go.GetComponent<BagsState>());
                }
                Assert.Null(deer.GetComponent<Container>());
                Assert.Null(deer.GetComponent<BagsState>());
                // An unknown name is logged and skipped rather than stopping the others.
                lock (m_game.Lines) Assert.Contains(m_game.Lines, l => l.Contains("No creature called 'Nobody'; skipped."));

                // The game's lox got its bags when the game started; starting again adds none twice.
                Game.instance.Start();
                // After Game.instance.Start runs again, the lox prefab must still hold exactly one
                // Container and one BagsState, at the default size.
                GameObject lox = game.GetPrefab("Lox");
                Container loxBags = Assert.Single(lox.GetComponents<Container>());
                Assert.Equal((4, 2, "Saddlebags"), (loxBags.m_width, loxBags.m_height, loxBags.m_name));
                Assert.Single(lox.GetComponents<BagsState>());
            }
            finally
            {
                ZNetScene.instance = game;
                PackBeastsPlugin.Creatures.Value = creatures;
                PackBeastsPlugin.Width.Value = 4;
                PackBeastsPlugin.Height.Value = 2;
                PackBeastsPlugin.BagName.Value = "Saddlebags";
                // The holder goes with the creatures, so its ZNetScene does not outlive the test.
                foreach (GameObject go in new[] { holder, strider, boar, deer }) Object.Destroy(go);
            }
        }

        [Fact]
        public void B2_SaddlebagsItemMadeFromTheSaddle()
        {
            GameObject item = PackBeastsPlugin.BagItem;
            Assert.NotNull(item);
            Assert.Equal(PackBeastsPlugin.BagItemPrefab, item.name);
            // The item registered in ObjectDB under BagItemPrefab is this very object.
            Assert.Same(item, ObjectDB.instance.GetItemPrefab(PackBeastsPlugin.BagItemPrefab));
            ItemDrop drop = item.GetComponent<ItemDrop>();
            Assert.Equal("Saddlebags", PackBeastsPlugin.BagItemName);
            Assert.True(PackBeastsPlugin.IsBagItem(drop.m_itemData));
            // A copy of the saddle, but not the saddle itself.
            Assert.False(PackBeastsPlugin.IsBagItem(ObjectDB.instance.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData));
            // The copy keeps the saddle's "attach" child.
            Assert.NotNull(item.transform.Find("attach"));

            // Exactly one recipe makes the bag item.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == drop);
            // The default recipe: names and amounts in this order.
            Assert.Equal(new[] { "LeatherScraps:8", "DeerHide:4", "BronzeNails:10" },
                recipe.m_resources.Select(r => Utils.GetPrefabName(r.m_resItem.gameObject) + ":" + r.m_amount));
        }

        /// <summary>
        /// Malformed parts are skipped and the rest kept, as in the first row; when nothing valid
        /// remains (zero, negative or missing amounts, three fields, a decimal, empty or null) the
        /// result falls back to "LeatherScraps:8". The second row shows spaces around names and
        /// numbers are trimmed.
        /// </summary>
        [Theory]
        [InlineData("LeatherScraps:8,DeerHide:x,:3", "LeatherScraps:8")]
        [InlineData(" Wood : 2 ,Stone:3", "Wood:2,Stone:3")]
        [InlineData("Wood:0,Stone:-1,Flint", "LeatherScraps:8")]
        [InlineData("Wood:1:2,Resin:2.5", "LeatherScraps:8")]
        [InlineData("", "LeatherScraps:8")]
        [InlineData(null, "LeatherScraps:8")]
        public void ParseRecipeSkipsWhatIsMalformed(string recipe, string expected)
        {
            // ParseRecipe is private and static, so it is reached by reflection.
            MethodInfo parse = typeof(PackBeastsPlugin).GetMethod("ParseRecipe", BindingFlags.Static | BindingFlags.NonPublic);
            var parts = (Jotunn.Configs.RequirementConfig[])parse.Invoke(null, new object[] { recipe });
            Assert.Equal(expected, string.Join(",", parts.Select(p => p.Item + ":" + p.Amount)));
            // Every requirement given back has Recover set.
            Assert.All(parts, p => Assert.True(p.Recover));
        }

        // ----------------------------------------------------------------- B3

        [Fact]
        public void B3_PutBagsOnWithTheItem()
        {
            using var scene = new Scene();
            Player me = scene.Player;
            try
            {
                Character lox = scene.Lox(saddled: true);
                ItemDrop.ItemData item = GiveBagItem(me);
                // Cleared so the text checked below comes from this use.
                ClearMessage();
                // Used from the hotbar while looking at it.
                scene.LookAt(lox.GetCenterPoint());
                scene.UseFromHotbar(item);
                Assert.True(BagsFlag(lox));
                // The item is used up when the bags go on.
                Assert.False(me.GetInventory().ContainsItem(item));
                Assert.Equal("Saddlebags on. G opens them.", Message);

                // Used on the saddle, the same.
                Character other = scene.Lox(saddled: true);
                // A fresh item, since the first one was used up.
                item = GiveBagItem(me);
                Assert.True(other.GetComponent<Tameable>().m_saddle.UseItem(me, item));
                Assert.True(BagsFlag(other));
                Assert.False(me.GetInventory().ContainsItem(item));

                // The saddle item still goes to the game.
                Character bare = scene.Lox();
                // A saddle, not the bag item: Tameable.UseItem must still put it on and leave the
                // bags flag off.
                ItemDrop.ItemData saddle = ObjectDB.instance.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData.Clone();
                Assert.True(bare.GetComponent<Tameable>().UseItem(me, saddle));
                Assert.True(bare.GetComponent<Tameable>().HaveSaddle());
                Assert.False(BagsFlag(bare));
            }
            finally
            {
                // Removes any bag item left in the inventory, even after a failed assert.
                TakeBagItems(me);
            }
        }

        /// <summary>
        /// A refusal still makes UseItem return true, shows why, keeps the item in the inventory
        /// and leaves the bags flag as it was.
        /// </summary>
        [Fact]
        public void PutOnRefusalsKeepTheItem()
        {
            using var scene = new Scene();
            Player me = scene.Player;
            ItemDrop.ItemData item = GiveBagItem(me);
            void Refused(Character c, string why)
            {
                ClearMessage();
                bool before = BagsFlag(c);
                Assert.True(c.GetComponent<Tameable>().UseItem(me, item));
                Assert.Equal(why, Message);
                Assert.True(me.GetInventory().ContainsItem(item));
                Assert.Equal(before, BagsFlag(c));
            }
            try
            {
                Refused(scene.Lox(tamed: false, saddled: true), "Only tamed animals carry saddlebags");
                Refused(scene.Lox(), "Put a saddle on it first");
                Refused(LoxWithBags(scene), "It already carries saddlebags");

                Character noState = scene.Lox(saddled: true);
                // With its BagsState removed the creature is refused as not fitting.
                Object.Destroy(noState.GetComponent<BagsState>());
                Refused(noState, "Saddlebags don't fit this animal");

                // With NeedBagItem off the item is refused; the finally block turns it back on in
                // case an assert throws first.
                PackBeastsPlugin.NeedBagItem.Value = false;
                Refused(scene.Lox(saddled: true), "Saddlebags don't need to be put on here: every animal already has them");
                PackBeastsPlugin.NeedBagItem.Value = true;

                // Without Require saddle an unsaddled one takes them.
                PackBeastsPlugin.RequireSaddle.Value = false;
                // With RequireSaddle off an unsaddled tamed lox takes the bags and uses up the
                // item.
                Character unsaddled = scene.Lox();
                Assert.True(unsaddled.GetComponent<Tameable>().UseItem(me, item));
                Assert.True(BagsFlag(unsaddled));
            }
            finally
            {
                PackBeastsPlugin.NeedBagItem.Value = true;
                PackBeastsPlugin.RequireSaddle.Value = true;
                TakeBagItems(me);
            }
        }

        // ----------------------------------------------------------------- B4, B5

        [Fact]
        public void B4_OpenKeyOpensTheBags()
        {
            using var scene = new Scene();
            InventoryGui gui = InventoryGui.instance;
            try
            {
                // The creature looked at.
                Character lox = LoxWithBags(scene);
                // Level and ahead, so the lox two metres in front is the hover creature.
                LookAhead(scene);
                Assert.Same(lox, scene.Player.GetHoverCreature());
                Press(scene, KeyCode.G);
                Assert.True(InventoryGui.IsVisible());
                // The window opened on this lox's own Container.
                Assert.Same(lox.GetComponent<Container>(), gui.m_currentContainer);
                // Closed so the next press starts with no window open.
                gui.Hide();

                // One without bags says why.
                lox.GetComponent<BagsState>().RequestSet(false);
                // Whatever bag item taking them off drops goes to the scene, so Dispose removes
                // it.
                DroppedBagItems(scene);
                ClearMessage();
                Press(scene, KeyCode.G);
                Assert.False(InventoryGui.IsVisible());
                // No window, and the message tells how to get bags.
                Assert.Equal("It has no saddlebags. Craft Saddlebags at a workbench and use them on it", Message);

                // The mount ridden, wherever one looks.
                Character mount = LoxWithBags(scene);
                // Moved to x = 5, out of the line of sight; while riding, G still opens the
                // mount's bags.
                mount.transform.position = new Vector3(5f, 0f, 0f);
                scene.Ride(mount);
                // One frame to settle on the saddle before the key.
                scene.Frames(1);
                Press(scene, KeyCode.G);
                Assert.Same(mount.GetComponent<Container>(), gui.m_currentContainer);
            }
            finally
            {
                // Closed in finally so an open window does not carry into the next test.
                gui.Hide();
            }
        }

        [Fact]
        public void B5_TakeOffKeyGivesTheItemBack()
        {
            using var scene = new Scene();
            Character lox = LoxWithBags(scene);
            LookAhead(scene);
            Assert.Same(lox, scene.Player.GetHoverCreature());
            ClearMessage();
            // Shift+G takes the bags off.
            Press(scene, KeyCode.LeftShift, KeyCode.G);
            Assert.False(BagsFlag(lox));
            Assert.Equal("Saddlebags taken off", Message);
            // Exactly one bag item lies in the world.
            GameObject dropped = Assert.Single(DroppedBagItems(scene));
            // Dropped between one and two metres from the lox.
            Assert.InRange(Vector3.Distance(dropped.transform.position, lox.transform.position), 1f, 2f);
            // Taking off opens no window.
            Assert.False(InventoryGui.IsVisible());

            // Pressed again at once: no second item, no word.
            ClearMessage();
            // The flag is already off: no message, and the earlier item is still the only one
            // found.
            Press(scene, KeyCode.LeftShift, KeyCode.G);
            Assert.Null(Message);
            Assert.Single(DroppedBagItems(scene));
        }

        [Fact]
        public void TakeOffRefusals()
        {
            using var scene = new Scene();
            void Refused(Character c, string why)
            {
                scene.Frames(2);                                            // the camera, then what it looks at
                Assert.Same(c, scene.Player.GetHoverCreature());
                bool before = BagsFlag(c);
                ClearMessage();
                Press(scene, KeyCode.LeftShift, KeyCode.G);
                Assert.Equal(why, Message);
                Assert.Equal(before, BagsFlag(c));
                // A refusal drops nothing.
                Assert.Empty(DroppedBagItems(scene));
            }
            // Looking ahead once; each lox below spawns at the same spot two metres in front.
            LookAhead(scene);
            Character none = scene.Lox(saddled: true);
            Refused(none, "It carries no saddlebags");
            // Destroyed so the next lox at the same spot is the one hovered.
            Object.Destroy(none.gameObject);

            Character full = LoxWithBags(scene);
            // One ruby makes the bags non-empty.
            full.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 1);
            Refused(full, "Empty the saddlebags first");
            // Emptied so the next refusal comes from riding alone.
            full.GetComponent<Container>().GetInventory().RemoveAll();

            // Riding another one, looking at this one beside it.
            full.transform.position = new Vector3(5f, 0f, 2f);
            scene.Ride(scene.Lox(saddled: true));
            scene.Player.m_lookYaw = Quaternion.Euler(0f, 90f, 0f);
            scene.Player.m_lookPitch = 20f;
            try
            {
                Refused(full, "Get off first");
            }
            finally
            {
                // Off the mount and looking ahead again, even if the assert failed.
                scene.Player.StopDoodadControl();
                LookAhead(scene);
            }
        }

        // ----------------------------------------------------------------- B6

        [Fact]
        public void B6_HoverLineWithKeyAndCount()
        {
            using var scene = new Scene();
            Player me = scene.Player;
            try
            {
                Character lox = LoxWithBags(scene);
                Tameable tame = lox.GetComponent<Tameable>();
                // With empty bags the line shows the open key, "(empty)" and the take-off key.
                Assert.Contains("\n[<color=yellow><b>G</b></color>] Saddlebags (empty)  [<color=yellow><b>Shift+G</b></color>] Take off", tame.GetHoverText());

                Inventory bags = lox.GetComponent<Container>().GetInventory();
                bags.AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 1);
                string one = tame.GetHoverText();
                // One item gives the singular form.
                Assert.Contains("\n[<color=yellow><b>G</b></color>] Saddlebags (1 item)", one);
                // The take-off hint goes once anything is inside, as taking off is refused then.
                Assert.DoesNotContain("Take off", one);
                bags.AddItem(ObjectDB.instance.GetItemPrefab("Amber"), 1);
                // Two items give the plural.
                Assert.Contains("Saddlebags (2 items)", tame.GetHoverText());

                // No bags: a hint only while the player carries the item.
                Tameable bare = scene.Lox(saddled: true).GetComponent<Tameable>();
                // No bags and no item carried: no bags text at all.
                Assert.DoesNotContain("Saddlebags", bare.GetHoverText());
                GiveBagItem(me);
                // The hint appears only while the player carries the bag item.
                Assert.Contains("\n<color=#c0c0c0>Use your Saddlebags from the hotbar to put them on</color>", bare.GetHoverText());
            }
            finally
            {
                TakeBagItems(me);
            }
        }

        // ----------------------------------------------------------------- rules

        [Fact]
        public void CanUseBagsBranches()
        {
            using var scene = new Scene();
            string Why(Character c, bool expected)
            {
                // When allowed, bags is the creature's own Container.
                Assert.Equal(expected, PackBeastsPlugin.CanUseBags(c, out Container bags, out string reason));
                if (expected) Assert.Same(c.GetComponent<Container>(), bags);
                return reason;
            }
            try
            {
                // A null creature is refused with no reason.
                Assert.Null(Why(null, false));
                Assert.Null(Why(scene.Player, false));                       // no bags to speak of: no message
                Assert.Equal("Only tamed animals carry saddlebags", Why(scene.Lox(tamed: false, saddled: true), false));
                Character bare = scene.Lox(saddled: true);
                Assert.Equal("It has no saddlebags. Craft Saddlebags at a workbench and use them on it", Why(bare, false));
                Character withBags = LoxWithBags(scene);
                Assert.Null(Why(withBags, true));
                // Saddle taken off after the bags went on: refused again.
                withBags.GetComponent<Tameable>().SetSaddle(false);
                Assert.Equal("Put a saddle on it first", Why(withBags, false));

                // Items left inside count as bags; no BagsState counts as bags.
                bare.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 1);
                Assert.Null(Why(bare, true));
                Character noState = scene.Lox(saddled: true);
                // A creature with no BagsState counts as carrying bags.
                Object.Destroy(noState.GetComponent<BagsState>());
                Assert.Null(Why(noState, true));

                // With RequireSaddle off the unsaddled lox is allowed.
                PackBeastsPlugin.RequireSaddle.Value = false;
                Assert.Null(Why(withBags, true));
                // With NeedBagItem off any tamed, saddled lox is allowed without bags put on.
                PackBeastsPlugin.NeedBagItem.Value = false;
                Assert.Null(Why(scene.Lox(saddled: true), true));
            }
            finally
            {
                // Restored so later tests see the default rules.
                PackBeastsPlugin.RequireSaddle.Value = true;
                PackBeastsPlugin.NeedBagItem.Value = true;
            }
        }

        /// <summary>
        /// Case is ignored and a suffix after "_" is allowed, with the longest matching name
        /// winning ("Moose_spiritcaller_Old" gives "Moose_spiritcaller", not "Moose"); "LoxBig",
        /// with no separator, matches nothing.
        /// </summary>
        [Theory]
        [InlineData("Lox", "Lox")]
        [InlineData("lox", "Lox")]
        [InlineData("Lox_Plains", "Lox")]
        [InlineData("LoxBig", null)]
        [InlineData("Moose_spiritcaller", "Moose_spiritcaller")]
        [InlineData("Moose_spiritcaller_Old", "Moose_spiritcaller")]
        [InlineData("Moose_Old", "Moose")]
        [InlineData("Wolf", null)]
        [InlineData("", null)]
        [InlineData(null, null)]
        public void LookForTakesTheLongestPrefix(string prefab, string expected)
        {
            // The very AnimalLook object held in Looks, or null.
            Assert.Same(Look(expected), PackBeastsPlugin.LookFor(prefab));
        }
    }
}
