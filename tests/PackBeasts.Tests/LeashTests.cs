using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class LeashTests
    {
        private readonly GameFixture m_game;

        public LeashTests(GameFixture game) { m_game = game; }

        private static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

        private static int Mode(Character c) => Zdo(c).GetInt(Leashes.KeyMode, Leashes.ModeNone);

        private static int Leashes_(Player p) => p.GetInventory().GetAllItems().Where(Leashes.IsLeashItem).Sum(i => i.m_stack);

        // A Leash in the player's inventory.
        private static ItemDrop.ItemData GiveLeash(Player p)
        {
            p.GetInventory().AddItem(Leashes.Item, 1);
            return p.GetInventory().GetAllItems().First(Leashes.IsLeashItem);
        }

        private static void TakeLeashes(Player p)
        {
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().Where(Leashes.IsLeashItem).ToList())
                p.GetInventory().RemoveItem(item);
        }

        // A flat stone floor at y = 0 under the scene (not terrain, which lies under the sea's level here).
        private static void Ground(Scene scene)
        {
            GameObject ground = scene.Keep(new GameObject("test_floor") { layer = LayerMask.NameToLayer("static_solid") });
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(2000f, 1f, 2000f);
            box.center = new Vector3(0f, -0.5f, 0f);
        }

        // The player turns to look at the point (the camera behind looks along the same line) and the frame finds it.
        private static void LookAt(Scene scene, Vector3 point)
        {
            Player p = scene.Player;
            Vector3 dir = (point - p.GetEyePoint()).normalized;
            p.SetLookDir(dir);
            p.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
            scene.Frames(2);
        }

        private static void LookAhead(Player p)
        {
            p.SetLookDir(Vector3.forward);
            p.m_lookPitch = 0f;
            p.UpdateEyeRotation();
        }

        // The key pressed for one frame, then let go.
        private static void Press(Scene scene, KeyCode key)
        {
            scene.Key(key, true);
            scene.Frames(1);
            scene.Key(key, false);
            scene.Frames(1);
        }

        [Fact]
        public void L1_LeashItemMadeOnThePrefabsEvent()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Leashes.ItemPrefab);
            Assert.NotNull(prefab);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Assert.Equal("Leash", drop.m_itemData.m_shared.m_name);
            Assert.Equal(10, drop.m_itemData.m_shared.m_maxStackSize);
            Assert.NotEmpty(drop.m_itemData.m_shared.m_icons);
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == drop);
            Assert.True(recipe.m_enabled);
            Assert.Equal("LeatherScraps", recipe.m_resources.Single().m_resItem.name);
            Assert.Equal(4, recipe.m_resources.Single().m_amount);
            // On the ground it is a coil of rope with its own box, the copied saddle hidden and without colliders.
            Transform attach = prefab.transform.Find("attach");
            Assert.NotNull(attach.Find("sylero_leash_look/rope"));
            Assert.NotNull(attach.Find("sylero_collider").GetComponent<BoxCollider>());
            Assert.False(attach.Find("model").GetComponent<MeshRenderer>().enabled);
            Assert.Null(attach.Find("model").GetComponent<BoxCollider>());
        }

        [Fact]
        public void L2_LeadTheCreatureAndTakeTheLeashOff()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Ground(scene);
            Character lox = scene.Lox();
            try
            {
                ItemDrop.ItemData leash = GiveLeash(p);
                Assert.True(lox.GetComponent<Tameable>().UseItem(p, leash));
                Assert.Equal(Leashes.ModeLead, Mode(lox));
                Assert.Equal(p.GetPlayerID(), Zdo(lox).GetLong(Leashes.KeyHolder, -1L));
                Assert.Equal(0, Leashes_(p));

                // The player walks off; the rope draws the lox back within Lead length of the hand.
                p.transform.position = new Vector3(0f, 0f, -10f);
                scene.Frames(3);
                LeashLink link = lox.GetComponent<LeashLink>();
                // (The player has no hands here, so the rope is held at its centre.)
                Assert.InRange(Vector3.Distance(link.Collar(), p.GetCenterPoint()), 0f, Leashes.LeadLength.Value + 0.05f);

                // The Leash key on it takes the leash off and gives it back.
                LookAt(scene, lox.GetCenterPoint());
                Press(scene, KeyCode.T);
                Assert.Equal(Leashes.ModeNone, Mode(lox));
                Assert.Equal(1, Leashes_(p));
            }
            finally { TakeLeashes(p); LookAhead(p); }
        }

        // Leads the creature as the Leash from the hotbar does.
        private static void Lead(Scene scene, Character c)
        {
            Assert.True(c.GetComponent<Tameable>().UseItem(scene.Player, GiveLeash(scene.Player)));
            Assert.Equal(Leashes.ModeLead, Mode(c));
        }

        private static ZDOID Post(Character c)
        {
            ZDO zdo = Zdo(c);
            return new ZDOID(zdo.GetLong(Leashes.KeyPostUser, 0L), (uint)zdo.GetLong(Leashes.KeyPostId, 0L));
        }

        [Fact]
        public void L3_TieToAPieceItStaysWithinTieLengthAndFindsItsPostAgain()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            lox.transform.position = new Vector3(0f, 0f, -3f);   // behind the player, out of the line of sight
            try
            {
                Lead(scene, lox);
                GameObject chest = scene.Spawn("piece_chest_wood", new Vector3(4f, 0f, 0f));
                LookAt(scene, chest.transform.position + Vector3.up * 0.5f);
                Press(scene, KeyCode.T);
                Assert.Equal(Leashes.ModeTied, Mode(lox));
                Assert.Equal(chest.GetComponent<ZNetView>().GetZDO().m_uid, Post(lox));
                Assert.False(Zdo(lox).GetBool(Leashes.KeyPeg, true));
                Vector3 at = Zdo(lox).GetVec3(Leashes.KeyAt, Vector3.zero);

                // Pushed away, it is held within Tie length of where it is tied.
                lox.transform.position = at + new Vector3(0f, 0f, 9f);
                scene.Frames(3);
                Assert.InRange(Vector3.Distance(lox.GetComponent<LeashLink>().Collar(), at), 0f, Leashes.TieLength.Value + 0.05f);

                // A tied mount can't be ridden.
                Assert.False(lox.GetComponent<Tameable>().m_saddle.Interact(p, false, false));
                Assert.Null(p.GetDoodadController());
                Assert.StartsWith("It's tied up", MessageHud.instance.m_lastText);

                // Its post is gone and another stands in the same place: it is tied to that one.
                ZNetScene.instance.Destroy(chest);
                GameObject again = scene.Spawn("piece_chest_wood", new Vector3(4f, 0f, 0f));
                scene.Frames(30);
                Assert.Equal(again.GetComponent<ZNetView>().GetZDO().m_uid, Post(lox));

                // Gone for good: after a while it is tied to a peg in the ground there.
                ZNetScene.instance.Destroy(again);
                scene.Frames(650);
                Assert.Equal(Leashes.ModeTied, Mode(lox));
                Assert.True(Zdo(lox).GetBool(Leashes.KeyPeg, false));
                Assert.Equal(ZDOID.None, Post(lox));
                Assert.Equal(0f, Zdo(lox).GetVec3(Leashes.KeyAt, Vector3.one).y, 2);
            }
            finally { TakeLeashes(p); LookAhead(p); }
        }
    
        // Leashes lying on the ground.
        private static List<ItemDrop> Dropped() =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.gameObject.activeInHierarchy && Leashes.IsLeashItem(d.m_itemData)).ToList();

        private static void TakeDropped()
        {
            foreach (ItemDrop drop in Dropped()) Object.Destroy(drop.gameObject);
        }

        [Fact]
        public void L4_LeashSafety()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Ground(scene);
            Character lox = scene.Lox();
            try
            {
                Lead(scene, lox);
                // Through a portal it comes along.
                p.m_teleportTargetPos = new Vector3(150f, 0f, 150f);
                p.m_teleporting = true;
                for (int i = 0; i < 200 && p.IsTeleporting(); i++) scene.Frames(1);
                Assert.False(p.IsTeleporting());
                Assert.InRange(Vector3.Distance(lox.transform.position, p.transform.position), 0f, 3f);

                // More than 40 m behind on foot, it is brought to you.
                p.transform.position += new Vector3(60f, 0f, 0f);
                scene.Frames(3);
                Assert.InRange(Vector3.Distance(lox.transform.position, p.transform.position), 0f, 3f);

                // Very far away (sailed off, say): it is tied to a peg where it stands.
                Vector3 stood = lox.transform.position;
                p.transform.position += new Vector3(400f, 0f, 0f);
                scene.Frames(3);
                Assert.Equal(Leashes.ModeTied, Mode(lox));
                Assert.True(Zdo(lox).GetBool(Leashes.KeyPeg, false));
                Assert.Equal(stood, Zdo(lox).GetVec3(Leashes.KeyAt, Vector3.zero));

                // It dies: the leash drops where it fell.
                lox.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 5000f } });
                Assert.Single(Dropped());
                Assert.InRange(Vector3.Distance(Dropped()[0].transform.position, stood), 0f, 1f);
            }
            finally { TakeLeashes(p); TakeDropped(); p.transform.position = Vector3.zero; }
        }

        [Fact]
        public void L4_CaughtInAPalStoneTheLeashDrops()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Character lox = scene.Lox();
            PortablePals.PortablePalsPlugin pal = scene.Keep(new GameObject("PortablePals")).AddComponent<PortablePals.PortablePalsPlugin>();
            Harmony harmony = new Harmony("PackBeasts.Tests.Leash");
            Chainloader.PluginInfos[PortablePals.PortablePalsPlugin.Guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(PortablePals.PortablePalsPlugin.Guid, "PortablePals", "0.3.2"),
                Instance = pal,
            };
            try
            {
                TameControls.PatchOthers(harmony);
                Lead(scene, lox);
                Vector3 at = lox.transform.position;
                Assert.True(PortablePals.CatchPal.SaveCreatureToItem(lox, new ItemDrop.ItemData()));
                Assert.Single(Dropped());
                Assert.InRange(Vector3.Distance(Dropped()[0].transform.position, at), 0f, 1f);
            }
            finally
            {
                harmony.UnpatchSelf();
                Chainloader.PluginInfos.Remove(PortablePals.PortablePalsPlugin.Guid);
                TakeLeashes(p);
                TakeDropped();
            }
        }
    }
}
