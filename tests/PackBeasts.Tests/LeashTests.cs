using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class LeashTests
    {
        public LeashTests(GameFixture game) { }

        private static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

        private static int Mode(Character c) => Zdo(c).GetInt(Leashes.KeyMode, Leashes.ModeNone);

        private static int Carried(Player p) => p.GetInventory().GetAllItems().Where(Leashes.IsLeashItem).Sum(i => i.m_stack);

        // A Leash in the player's inventory.
        private static ItemDrop.ItemData GiveLeash(Player p)
        {
            p.GetInventory().AddItem(Leashes.Item, 1);
            return p.GetInventory().GetAllItems().First(Leashes.IsLeashItem);
        }

        // Puts back what a test changed on the player.
        private static void Clean(Player p)
        {
            TakeLeashes(p);
            TakeDropped();
            LookAhead(p);
            p.transform.position = Vector3.zero;
            p.m_stamina = p.m_maxStamina;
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

        // Leashes lying on the ground.
        private static List<ItemDrop> Dropped() =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.gameObject.activeInHierarchy && Leashes.IsLeashItem(d.m_itemData)).ToList();

        private static void TakeDropped()
        {
            foreach (ItemDrop drop in Dropped()) Object.Destroy(drop.gameObject);
        }

        // A lox led, then tied (as the Leash key's tie arrives) to a chest up on a beam 6 m high, higher than its
        // rope is long (Tie length 2 m), with nothing under it: the rope lifts it off its feet.
        private static Character HungLox(Scene scene, out GameObject post, System.Action<Character> first = null)
        {
            Character lox = scene.Lox();
            first?.Invoke(lox);
            Lead(scene, lox);
            post = scene.Spawn("piece_chest_wood", new Vector3(0f, 6f, 2f));
            lox.GetComponent<LeashLink>().Send(Leashes.ActTie, 0L, "", new Vector3(0f, 6f, 2f), false, post.GetComponent<ZNetView>().GetZDO().m_uid, 0);
            return lox;
        }

        // The game's collision matrix, as far as hanging ragdolls go: its ragdolls' layer passes through characters and other ragdolls.
        private static readonly (int, int)[] s_apart =
        {
            Pair("effect", "character"), Pair("effect", "character_net"), Pair("effect", "character_noenv"), Pair("effect", "effect"),
        };

        private static (int, int) Pair(string a, string b)
        {
            int x = LayerMask.NameToLayer(a), y = LayerMask.NameToLayer(b);
            return (Mathf.Min(x, y), Mathf.Max(x, y));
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
                // The Leash used from the hotbar while looking at the lox leads it.
                ItemDrop.ItemData leash = GiveLeash(p);
                LookAt(scene, lox.GetCenterPoint());
                scene.UseFromHotbar(leash);
                Assert.Equal(Leashes.ModeLead, Mode(lox));
                Assert.Equal(p.GetPlayerID(), Zdo(lox).GetLong(Leashes.KeyHolder, -1L));
                Assert.Equal(0, Carried(p));

                // The player walks off; the rope draws the lox back within Lead length of the hand.
                p.transform.position = new Vector3(0f, 0f, -10f);
                scene.Frames(3);
                LeashLink link = lox.GetComponent<LeashLink>();
                // (The player has no hands here, so the rope is held at its centre.)
                Assert.InRange(Vector3.Distance(link.Collar(), p.GetCenterPoint()), 0f, Leashes.LeadLength.Value + 0.05f);

                // The Leash key on it takes the leash off and gives it back.
                p.transform.position = lox.transform.position + new Vector3(0f, 0f, -2.5f);
                LookAt(scene, lox.GetCenterPoint());
                Press(scene, KeyCode.T);
                Assert.Equal(Leashes.ModeNone, Mode(lox));
                Assert.Equal(1, Carried(p));
            }
            finally { Clean(p); }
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
            finally { Clean(p); }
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
            finally { Clean(p); }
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
                Clean(p);
            }
        }

        [Fact]
        public void L5_WildOnesOnALeash()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Ground(scene);
            Character lox = scene.Lox(tamed: false);
            lox.m_faction = Character.Faction.Dvergr;
            MonsterAI ai = lox.GetComponent<MonsterAI>();
            ai.m_despawnInDay = true;
            ai.m_eventCreature = true;
            Tameable tame = lox.GetComponent<Tameable>();
            try
            {
                Assert.Same(p, ai.FindEnemy());
                Lead(scene, lox);
                scene.Frames(2);
                // Calm: it looks for no enemy; it neither despawns nor leaves with its event.
                Assert.Null(ai.FindEnemy());
                Assert.False(ai.m_despawnInDay);
                Assert.False(ai.m_eventCreature);
                lox.m_faction = Character.Faction.Players;   // no fight once it breaks free below

                // Fed, it still doesn't tame on the leash.
                Zdo(lox).Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                tame.TamingUpdate();
                Assert.Equal(tame.m_tamingTime, Zdo(lox).GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime));

                // Dragged on a tight rope it costs stamina; a second at empty and it breaks free.
                p.m_stamina = 1f;
                p.transform.position = new Vector3(0f, 0f, -6f);
                for (int i = 0; i < 200 && p.GetStamina() > 0f; i++) scene.Frames(1);
                Assert.Equal(0f, p.GetStamina());
                Assert.Equal(Leashes.ModeLead, Mode(lox));
                scene.Frames(60);
                Assert.Equal(Leashes.ModeNone, Mode(lox));
                Assert.Single(Dropped());
                Assert.EndsWith("broke free", MessageHud.instance.m_lastText);
            }
            finally { Clean(p); }
        }

        [Fact]
        public void L6_HangingFromItsRope()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Leashes.TieLength.Value = 2f;
            try
            {
                Character lox = HungLox(scene, out _);
                LeashLink link = lox.GetComponent<LeashLink>();
                MonsterAI ai = lox.GetComponent<MonsterAI>();
                scene.Frames(60);
                Assert.Contains(ai, Leashes.Hanging);
                // Its mind is skipped and its animation stilled.
                lox.SetMoveDir(Vector3.forward);
                Assert.True(ai.UpdateAI(0.02f));
                Assert.Equal(Vector3.zero, lox.GetMoveDir());
                Assert.Equal(0f, lox.GetComponent<ZSyncAnimation>().m_speed);
                // It hangs as a ragdoll built from its skeleton, its own body hidden.
                Assert.NotNull(link.Doll);
                Assert.All(lox.GetComponentsInChildren<Renderer>().Where(r => !(r is LineRenderer)), r => Assert.False(r.enabled));
                // Its name tag stays over the ragdoll's head.
                Assert.Equal(link.Doll.RopeEnd + Vector3.up * 0.45f, lox.GetTopPoint());
            }
            finally { Clean(p); Leashes.TieLength.Value = 5f; }
        }

        [Fact]
        public void L7_LeashLinesInTheHoverText()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Character lox = scene.Lox(saddled: true);
            lox.transform.position = new Vector3(10f, 0f, 10f);   // out of the way of the wild one
            Tameable tame = lox.GetComponent<Tameable>();
            LeashLink link = lox.GetComponent<LeashLink>();
            Character wild = scene.Lox(tamed: false);
            Object.DestroyImmediate(wild.GetComponent<Tameable>());
            try
            {
                Assert.DoesNotContain("leash", tame.GetHoverText());
                GiveLeash(p);
                Assert.Contains("\n[<color=yellow><b>T</b></color>] Put a leash on", tame.GetHoverText());
                Lead(scene, lox);
                Assert.Contains("] Take the leash off", tame.GetHoverText());
                Assert.Contains("] Take the leash off", tame.m_saddle.GetHoverText());
                link.Send(Leashes.ActLead, 99L, "Ann", Vector3.zero, false, ZDOID.None, 0);
                Assert.Contains("\n<color=#c0c0c0>Led by Ann</color>", tame.GetHoverText());
                link.Send(Leashes.ActTie, 0L, "", lox.transform.position, true, ZDOID.None, 0);
                Assert.Contains("] Untie and lead", tame.GetHoverText());

                // A creature without taming gets its name and the line.
                GiveLeash(p);
                LookAt(scene, wild.GetCenterPoint());
                Press(scene, KeyCode.T);
                Assert.Equal("$enemy_lox\n[<color=yellow><b>T</b></color>] Take the leash off", wild.GetHoverText());
            }
            finally { Clean(p); }
        }

        [Fact]
        public void L8_TheRopeIsDrawnAndThePeg()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Ground(scene);
            Character lox = scene.Lox();
            lox.transform.position = new Vector3(0f, 0f, -3f);   // behind the player, out of the line of sight
            LeashLink link = lox.GetComponent<LeashLink>();
            try
            {
                // Led, near the camera: the rope is the simulated one, from the hand to the collar.
                Lead(scene, lox);
                scene.Frames(2);
                LineRenderer line = lox.transform.Find("sylero_leash_rope").GetComponent<LineRenderer>();
                Assert.True(line.enabled);
                Assert.Equal(11, line.positionCount);   // 3 m of rope, a point every 0.3 m
                Assert.InRange(Vector3.Distance(p.GetCenterPoint(), line.GetPosition(0)), 0f, 0.001f);
                Assert.InRange(Vector3.Distance(link.Collar(), line.GetPosition(line.positionCount - 1)), 0f, 0.001f);
                Assert.Equal(Leashes.RopeThickness.Value, line.widthMultiplier);

                // Tied to a peg in the ground: the peg stands there.
                LookAt(scene, new Vector3(-3f, 0f, 0f));
                Press(scene, KeyCode.T);
                Assert.True(Zdo(lox).GetBool(Leashes.KeyPeg, false));
                Vector3 at = Zdo(lox).GetVec3(Leashes.KeyAt, Vector3.zero);
                GameObject peg = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).Single(g => g.name == "sylero_leash_peg" && g.transform.parent == null);
                Assert.True(peg.activeSelf);
                Assert.Equal(at, peg.transform.position);
                Assert.Equal(2, peg.GetComponentsInChildren<MeshRenderer>().Count(r => r.sharedMaterial != null));

                // More than 60 m from the camera it is drawn as a plain curve of 12 points, sagging between its ends.
                p.transform.position = new Vector3(0f, 0f, -100f);
                scene.Frames(2);
                Assert.Equal(12, line.positionCount);
                Vector3 knot = RopeLook.PegKnot(at), collar = link.Collar();
                Assert.InRange(Vector3.Distance(knot, line.GetPosition(11)), 0f, 0.001f);
                Assert.True(line.GetPosition(5).y < Vector3.Lerp(collar, knot, 5f / 11f).y - 0.1f);
            }
            finally { Clean(p); }
        }

        [Fact]
        public void L16_RagdollsBumpLieStillAndTakeHits()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Leashes.TieLength.Value = 2f;
            List<(int, int)> added = s_apart.Where(pair => Physics.ignoredLayerPairs.Add(pair)).ToList();
            try
            {
                Character lox = HungLox(scene, out _);
                scene.Frames(60);
                HangDoll doll = lox.GetComponent<LeashLink>().Doll;
                Assert.NotNull(doll);
                Collider[] parts = doll.Colliders.Where(c => !c.isTrigger).ToArray();
                Assert.NotEmpty(parts);
                int effect = LayerMask.NameToLayer("effect");
                int taken = LayerMask.GetMask("character", "character_net", "character_noenv", "effect");
                foreach (Collider part in parts)
                {
                    // It bumps into characters and other ragdolls.
                    Assert.Equal(effect, part.gameObject.layer);
                    Assert.Equal(taken, part.includeLayers.value);
                    // It lies still: contacts felt 3 cm early, 20/8 solver steps, pushed out at 1 m/s at most.
                    Assert.Equal(0.03f, part.contactOffset);
                    Rigidbody body = part.attachedRigidbody;
                    Assert.Equal(20, body.solverIterations);
                    Assert.Equal(8, body.solverVelocityIterations);
                    Assert.Equal(1f, body.maxDepenetrationVelocity);
                    // Its hit copy, on the hitbox layer, never touches anything.
                    Collider copy = part.transform.Find("sylero_hangdoll_hitbox").GetComponent<Collider>();
                    Assert.Equal(LayerMask.NameToLayer("hitbox"), copy.gameObject.layer);
                    Assert.Equal(-1, copy.excludeLayers.value);
                }
                Assert.True(doll.TakesHits);

                // An arrow in a ragdoll part hits the creature.
                Assert.Same(lox.gameObject, Projectile.FindHitObject(parts[0]));
                // A fire over the ragdoll and the hidden body burns it once a tick.
                Fire fire = scene.Keep(new GameObject("fire")).AddComponent<Fire>();
                fire.transform.position = doll.RopeEnd;
                fire.m_radius = 6f;
                fire.m_damage.m_fire = 10f;
                float health = lox.GetHealth();
                scene.Frames(55);
                Assert.Equal(health - 10f, lox.GetHealth());
            }
            finally
            {
                foreach ((int, int) pair in added) Physics.ignoredLayerPairs.Remove(pair);
                Leashes.TieLength.Value = 5f;
                Clean(p);
            }
        }

        [Fact]
        public void L17_LookingAtTheRagdollHoversTheCreature()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Leashes.TieLength.Value = 2f;
            try
            {
                Character lox = HungLox(scene, out _);
                scene.Frames(60);
                HangDoll doll = lox.GetComponent<LeashLink>().Doll;
                // The ragdoll has swung well aside of its hidden body; the player stands beside it.
                doll.transform.position += new Vector3(-2.5f, 0f, 4f);
                p.transform.position = new Vector3(-6f, 0f, 5.5f);
                Vector3 part = doll.Colliders.First(c => !c.isTrigger).bounds.center;
                LookAt(scene, part);
                Assert.Same(lox.gameObject, p.GetHoverObject());
                Assert.Same(lox, p.GetHoverCreature());

                // Off: the game looks through it.
                DollHover.Setting.Value = false;
                scene.Frames(1);
                Assert.Null(p.GetHoverCreature());
            }
            finally
            {
                DollHover.Setting.Value = true;
                Leashes.TieLength.Value = 5f;
                Clean(p);
            }
        }

        // ---- The rules the jobs rest on ----

        // The spots a stuck creature may be put at: every one within the rope's reach, nearest to its neck first; ten
        // turns at four lengths, twice over for a steep rope, and only straight along a rope that runs up and down.
        [Theory]
        [InlineData(1f, 0f, 40)]
        [InlineData(1f, -1f, 80)]
        [InlineData(0f, -1f, 4)]
        public void RopeSpots_WithinReachNearestFirst(float x, float y, int count)
        {
            Vector3 anchor = new Vector3(1f, 5f, 2f), neck = anchor + new Vector3(2f, -1f, 1f);
            List<Vector3> spots = Leashes.RopeSpots(anchor, new Vector3(x, y, 0f).normalized, 3f, neck);
            Assert.Equal(count, spots.Count);
            Assert.All(spots, s => Assert.InRange(Vector3.Distance(s, anchor), 0.1f, 2.95f + 1e-4f));
            for (int i = 1; i < spots.Count; i++)
                Assert.True((spots[i - 1] - neck).sqrMagnitude <= (spots[i] - neck).sqrMagnitude);
        }

        // How long a tied creature's rope is and where it is fixed: a peg's knot and the Tie length; a ring's own rope
        // point, and its own length once set (held within 0.5..30 m); a piece where it was tied.
        [Theory]
        [InlineData("peg", 0f, 5f)]
        [InlineData("ring", 0f, 5f)]
        [InlineData("ring", 12f, 12f)]
        [InlineData("ring", 99f, 30f)]
        [InlineData("piece", 0f, 5f)]
        public void TiedRope_LengthAndAnchorByWhatItIsTiedTo(string to, float ringLength, float length)
        {
            using var scene = new Scene();
            Character lox = scene.Lox();
            LeashLink link = lox.GetComponent<LeashLink>();
            Vector3 at = new Vector3(3f, 0f, 0f), anchor = at;
            ZDOID post = ZDOID.None;
            if (to == "ring")
            {
                TieRing ring = scene.Spawn(TieRings.PiecePrefab, at).GetComponent<TieRing>();
                ring.GetComponent<ZNetView>().GetZDO().Set(TieRings.KeyLength, ringLength);
                post = ring.Id;
                anchor = ring.RopePoint;
            }
            else if (to == "piece") post = scene.Spawn("piece_chest_wood", at).GetComponent<ZNetView>().GetZDO().m_uid;
            else anchor = RopeLook.PegKnot(at);
            link.Send(Leashes.ActTie, 0L, "", at, to == "peg", post, 0);
            Assert.True(link.RopeNow(out Vector3 fixedAt, out float rope, out _, out _));
            Assert.Equal(anchor, fixedAt);
            Assert.Equal(length, rope);
        }

        // A tied creature past its rope: left alone within it and up to 2 cm over; drawn back to its length when
        // further; more than 8 m over, put back where it last stood free. (A flyer, so nothing holds it but the rope.)
        [Theory]
        [InlineData(-0.5f, "stays")]
        [InlineData(0.01f, "stays")]
        [InlineData(1f, "drawn back")]
        [InlineData(10f, "put back")]
        public void TiedCreature_HeldByItsRope(float over, string outcome)
        {
            using var scene = new Scene();
            Character lox = scene.Lox();
            lox.m_flying = true;
            LeashLink link = lox.GetComponent<LeashLink>();
            link.Send(Leashes.ActTie, 0L, "", Vector3.zero, true, ZDOID.None, 0);
            scene.Frames(2);
            Vector3 stood = lox.transform.position, knot = RopeLook.PegKnot(Vector3.zero);
            Vector3 rel = link.Collar() - stood;
            Vector3 to = knot + (link.Collar() - knot).normalized * (Leashes.TieLength.Value + over) - rel;
            lox.transform.position = to;
            scene.Frames(1);
            if (outcome == "stays") Assert.Equal(to, lox.transform.position);
            else if (outcome == "drawn back") Assert.Equal(Leashes.TieLength.Value, Vector3.Distance(link.Collar(), knot), 2);
            else Assert.Equal(stood + Vector3.up * 0.1f, lox.transform.position);
        }

        // The hanging test: tied, at its rope's end below where it is tied, feet off the ground, not flying. A led
        // one isn't lifted by the hand (Led creatures stay on the ground).
        [Theory]
        [InlineData("tied high", true)]
        [InlineData("slack rope", false)]
        [InlineData("feet on the ground", false)]
        [InlineData("flying", false)]
        [InlineData("led, the hand high", false)]
        public void Hanging_OnlyAtTheRopesEndOffTheGround(string how, bool hangs)
        {
            using var scene = new Scene();
            Leashes.TieLength.Value = how == "slack rope" ? 8f : 2f;
            try
            {
                Character lox;
                if (how == "led, the hand high")
                {
                    lox = scene.Lox();
                    Lead(scene, lox);
                    scene.Player.transform.position = new Vector3(0f, 6f, 0f);
                }
                else lox = HungLox(scene, out _);
                if (how == "flying") lox.m_flying = true;
                if (how == "feet on the ground")
                {
                    // A floor under it, just where the rope lifts it to.
                    GameObject floor = scene.Keep(new GameObject("test_floor") { layer = LayerMask.NameToLayer("static_solid") });
                    floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
                    floor.transform.position = new Vector3(0f, 1.05f, 0f);
                    // It stands there: with no gravity in the stand-in, a wander at the rope's end would lift it off.
                    lox.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
                }
                scene.Frames(30);
                Assert.Equal(hangs, Leashes.Hanging.Contains(lox.GetComponent<MonsterAI>()));
            }
            finally { Leashes.TieLength.Value = 5f; Clean(scene.Player); }
        }

        // Where the Leash key ties the creature you lead: to the piece you look at, to a peg in the ground, to a Tie-up
        // ring at its rope point, to the end of a ring's hanging rope; nothing further than 5 m (8 m for rings).
        [Theory]
        [InlineData("piece", "Lox is tied up here")]
        [InlineData("ground", "Lox is tied to a peg")]
        [InlineData("ring", "Lox is tied to the ring (rope 5 m)")]
        [InlineData("ring's rope", "Lox is tied to the end of the rope")]
        [InlineData("piece too far", "Look at a post or the ground close by to tie it up")]
        public void TieKey_TiesToWhatYouLookAt(string what, string said)
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Ground(scene);
            Character lox = scene.Lox();
            lox.transform.position = new Vector3(0f, 0f, -3f);   // behind the player, out of the line of sight
            lox.GetComponent<Tameable>().SetText("Lox");
            try
            {
                Lead(scene, lox);
                Vector3 look = new Vector3(3f, 0f, 0f);
                ZDOID post = ZDOID.None;
                Vector3 at = Vector3.zero;
                int rope = 0;
                if (what.StartsWith("piece"))
                {
                    GameObject chest = scene.Spawn("piece_chest_wood", what == "piece" ? look : new Vector3(7f, 0f, 0f));
                    post = chest.GetComponent<ZNetView>().GetZDO().m_uid;
                    look = chest.transform.position + Vector3.up * 0.5f;
                }
                else if (what.StartsWith("ring"))
                {
                    TieRing ring = scene.Spawn(TieRings.PiecePrefab, new Vector3(3f, 2f, 0f)).GetComponent<TieRing>();
                    if (what == "ring's rope")
                    {
                        rope = 1;
                        ring.GetComponent<ZNetView>().GetZDO().Set(Ropes.KeyRopes, Ropes.Write(new List<Ropes.Entry>
                        {
                            new Ropes.Entry { Id = 1, Length = 1.5f, Point = ring.RopePoint + Vector3.down * 1.5f },
                        }));
                    }
                    scene.Frames(2);
                    post = ring.Id;
                    at = ring.RopePoint;
                    look = what == "ring" ? ring.transform.position : ring.RopePoint + Vector3.down * 0.8f;
                }
                LookAt(scene, look);
                Press(scene, KeyCode.T);
                Assert.Equal(said, MessageHud.instance.m_lastText);
                if (what == "piece too far") { Assert.Equal(Leashes.ModeLead, Mode(lox)); return; }
                Assert.Equal(Leashes.ModeTied, Mode(lox));
                Assert.Equal(what == "ground", Zdo(lox).GetBool(Leashes.KeyPeg, false));
                Assert.Equal(post, Post(lox));
                Assert.Equal(rope, Zdo(lox).GetInt(Leashes.KeyRope, -1));
                if (what.StartsWith("ring")) Assert.Equal(at, Zdo(lox).GetVec3(Leashes.KeyAt, Vector3.zero));
            }
            finally { Clean(p); }
        }

        // Without a ragdoll (Ragdoll when hanging off, or none built for creatures that have none of their own), a
        // hanging creature goes limp and tilts below its neck along the rope.
        [Theory]
        [InlineData("Ragdoll when hanging")]
        [InlineData("Ragdoll for every creature")]
        public void Hanging_WithoutARagdollItTilts(string off)
        {
            using var scene = new Scene();
            Leashes.TieLength.Value = 2f;
            ConfigEntry<bool> setting = off == "Ragdoll when hanging" ? Leashes.HangDolls : Leashes.EveryDoll;
            setting.Value = false;
            try
            {
                Character lox = HungLox(scene, out _);
                scene.Frames(60);
                LeashLink link = lox.GetComponent<LeashLink>();
                Assert.Null(link.Doll);
                Assert.True(Quaternion.Angle(lox.transform.rotation, lox.GetVisual().transform.rotation) > 10f);
                Assert.Equal(0f, lox.GetComponent<ZSyncAnimation>().m_speed);
                Assert.Equal(link.TagPoint(), lox.GetTopPoint());
            }
            finally { setting.Value = true; Leashes.TieLength.Value = 5f; Clean(scene.Player); }
        }

        // A creature whose death leaves a ragdoll of its own hangs as a copy of it, posed as it is, its behaviours
        // stripped; to lie still, its joints are no longer snapped back and their limits are felt a little early.
        [Fact]
        public void Hanging_AsItsOwnRagdollJointsEased()
        {
            using var scene = new Scene();
            Leashes.TieLength.Value = 2f;
            GameObject shelf = scene.Keep(new GameObject("prefabs"));   // kept asleep, as the game's prefabs are
            shelf.SetActive(false);
            GameObject rag = new GameObject("Lox_ragdoll");
            rag.transform.SetParent(shelf.transform, false);
            rag.AddComponent<Ragdoll>();
            Transform parent = rag.transform;
            Rigidbody above = null;
            foreach ((string name, Vector3 at) in new[] { ("Hips", new Vector3(0f, 2f, -1f)), ("Spine", new Vector3(0f, 0.2f, 0.6f)),
                ("Spine1", new Vector3(0f, 0.1f, 0.6f)), ("Neck", new Vector3(0f, 0.2f, 0.7f)), ("Neck1", new Vector3(0f, 0.1f, 0.4f)), ("Head", new Vector3(0f, -0.1f, 0.4f)) })
            {
                GameObject bone = new GameObject(name) { layer = LayerMask.NameToLayer("effect") };
                bone.transform.SetParent(parent, false);
                bone.transform.localPosition = at;
                Rigidbody body = bone.AddComponent<Rigidbody>();
                bone.AddComponent<CapsuleCollider>().radius = 0.2f;
                if (above != null)
                {
                    CharacterJoint joint = bone.AddComponent<CharacterJoint>();
                    joint.connectedBody = above;
                    joint.lowTwistLimit = new SoftJointLimit { limit = -8f };
                    joint.highTwistLimit = new SoftJointLimit { limit = 8f };
                    joint.swing1Limit = new SoftJointLimit { limit = 6f };
                    joint.swing2Limit = new SoftJointLimit { limit = 40f };
                }
                parent = bone.transform;
                above = body;
            }
            try
            {
                // Another kind of beast than the plain Lox (the look-up is kept per kind), whose death leaves that ragdoll.
                Character lox = HungLox(scene, out _, c =>
                {
                    c.gameObject.name = "RagdollLox(Clone)";
                    c.m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = rag } } };
                });
                // Read the frame it is made: its hidden body goes on turning to where it looks (a wander picked at random).
                HangDoll doll = null;
                for (int f = 0; f < 60 && doll == null; f++)
                {
                    scene.Frames(1);
                    doll = lox.GetComponent<LeashLink>().Doll;
                }
                Assert.NotNull(doll);
                Assert.Null(doll.GetComponentInChildren<Ragdoll>(true));
                Transform neck = doll.GetComponentsInChildren<Transform>().Single(t => t.name == "Neck1");
                Assert.InRange(Vector3.Distance(lox.GetComponentsInChildren<Transform>().Single(t => t.name == "Neck1").position, neck.position), 0f, 1e-3f);
                CharacterJoint[] joints = doll.GetComponentsInChildren<CharacterJoint>();
                Assert.Equal(5, joints.Length);
                foreach (CharacterJoint joint in joints)
                {
                    Assert.False(joint.enableProjection);
                    Assert.Equal((4f, 4f, 3f, 5f), (joint.lowTwistLimit.contactDistance, joint.highTwistLimit.contactDistance,
                        joint.swing1Limit.contactDistance, joint.swing2Limit.contactDistance));
                }
            }
            finally { Leashes.TieLength.Value = 5f; Clean(scene.Player); }
        }

        // Using a Leash on a creature that can't take one (a boss; a wild one with Leash wild creatures off) or that has
        // one on already is refused, and the Leash stays in the inventory.
        [Theory]
        [InlineData("boss", "A leash doesn't fit this creature")]
        [InlineData("wild, wild ones off", "Only tamed creatures can be leashed here")]
        [InlineData("led by Ann", "Ann is leading it already")]
        [InlineData("tied", "It's on a leash already: press T on it to lead it")]
        public void PutOn_Refused(string what, string said)
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Character lox = scene.Lox(tamed: what != "wild, wild ones off", saddled: true);
            LeashLink link = lox.GetComponent<LeashLink>();
            try
            {
                if (what == "boss") lox.m_boss = true;
                if (what == "wild, wild ones off") Leashes.LeashWild.Value = false;
                if (what == "led by Ann") link.Send(Leashes.ActLead, 99L, "Ann", Vector3.zero, false, ZDOID.None, 0);
                if (what == "tied") link.Send(Leashes.ActTie, 0L, "", lox.transform.position, true, ZDOID.None, 0);
                int mode = Mode(lox);
                Assert.True(lox.GetComponent<Tameable>().m_saddle.UseItem(p, GiveLeash(p)));
                Assert.Equal(said, MessageHud.instance.m_lastText);
                Assert.Equal(mode, Mode(lox));
                Assert.Equal(1, Carried(p));
            }
            finally { Leashes.LeashWild.Value = true; Clean(p); }
        }

        // Led by someone who is gone (not seen for 8 s) or dead: it is tied to a peg where it stands.
        [Theory]
        [InlineData("gone", 450)]
        [InlineData("dead", 2)]
        public void HolderGoneOrDead_TiedWhereItStands(string holder, int frames)
        {
            using var scene = new Scene();
            Character lox = scene.Lox();
            GameObject other = scene.Keep(new GameObject("Bo"));
            other.AddComponent<ZNetView>();
            other.AddComponent<Rigidbody>();
            other.AddComponent<CapsuleCollider>();
            Player bo = other.AddComponent<Player>();
            bo.m_playerID = 77L;
            bo.m_playerName = "Bo";
            try
            {
                lox.GetComponent<LeashLink>().Send(Leashes.ActLead, holder == "gone" ? 78L : 77L, "Bo", Vector3.zero, false, ZDOID.None, 0);
                scene.Frames(2);
                Assert.Equal(Leashes.ModeLead, Mode(lox));
                if (holder == "dead") bo.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 5000f } });
                Vector3 stood = lox.transform.position;
                scene.Frames(frames);
                Assert.Equal(Leashes.ModeTied, Mode(lox));
                Assert.True(Zdo(lox).GetBool(Leashes.KeyPeg, false));
                Assert.Equal(stood, Zdo(lox).GetVec3(Leashes.KeyAt, Vector3.zero));
            }
            finally { Clean(scene.Player); }
        }
    }
}
