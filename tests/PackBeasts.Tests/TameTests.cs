/*
 * Exercises the plugin's tame-creature rules in live scenes from the shared game fixture: eating
 * food in sight, healers, taming that goes on while away, the passive toggle, hold-to-ride,
 * release from another plugin's stone, builds and tames never hurting each other, and fights with
 * wild ones of the same kind. Each Fact builds a Scene, spawns creatures and items through the
 * small helpers, steps frames and asserts on game state or on the fixture's log lines. Tests that
 * flip a config entry, move world time, register an effect or patch another plugin undo it in a
 * finally block. The last tests call the pure rule functions directly with hand-picked numbers.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    /// <summary>
    /// Shares the GameFixture with the other Game-collection classes; xUnit runs one collection's
    /// tests one after another, which these tests need because they change static config values.
    /// </summary>
    [Collection("Game")]
    public class TameTests
    {
        private readonly GameFixture m_game;

        public TameTests(GameFixture game) { m_game = game; }

        // ---- helpers ----

        private static Character Creature(Scene scene, Vector3 at, bool tamed)
        {
            // Every creature these helpers make is a Lox; tamed ones are tamed at once through
            // Tameable.Tame, the rest stay wild with no taming begun.
            Character c = scene.Spawn("Lox", at).GetComponent<Character>();
            if (tamed) c.GetComponent<Tameable>().Tame();
            return c;
        }

        // A piece of food lying in the world, on the item layer, as the game's food items lie.
        private static ItemDrop Food(Scene scene, Vector3 at, int stack = 1)
        {
            GameObject go = new GameObject("Raspberry");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            ItemDrop food = go.AddComponent<ItemDrop>();
            food.m_itemData.m_shared.m_name = "$item_raspberries";
            food.m_itemData.m_stack = stack;
            // The stack is set both on the item data and on the network object, so code that reads
            // either sees the same count, as T13 needs with its five pieces.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_stack, stack);
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.layer = LayerMask.NameToLayer("item");
            // The collider sits on a child object while the root holds the Rigidbody, a box of 0.3
            // by 0.2 by 0.3 m.
            model.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.3f);
            return scene.Keep(food);
        }

        // What a creature eats, as the game lists it: an item prefab, not a piece in the world.
        private static ItemDrop Menu(Scene scene)
        {
            GameObject go = new GameObject("Raspberry");
            // Kept inactive so it never acts in the world; it shares its shared name with the
            // pieces Food makes.
            go.SetActive(false);
            ItemDrop food = go.AddComponent<ItemDrop>();
            food.m_itemData.m_shared.m_name = "$item_raspberries";
            return scene.Keep(food);
        }

        // Something a player built.
        private static Piece Built(Scene scene, Vector3 at, bool byPlayer = true)
        {
            GameObject go = new GameObject("built");
            go.transform.position = at;
            Piece piece = go.AddComponent<Piece>();
            // byPlayer gives a non-zero creator id; false leaves it 0, the case T17 uses for what
            // the world made itself.
            piece.m_creator = byPlayer ? 1L : 0L;
            return scene.Keep(piece);
        }

        /// <summary>
        /// Creature state such as the last feeding, taming time left and the plugin's own keys is
        /// read and written on this networked object.
        /// </summary>
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private static void LookAhead(Player p)
        {
            // Points the player along +z and level; tests whose input acts on what the player
            // faces call this first.
            p.SetLookDir(Vector3.forward);
            p.m_lookPitch = 0f;
        }

        /// <summary>
        /// Reads the plugin's private Harmony instance by reflection, so T16 can patch another
        /// plugin with it and later remove just those patches.
        /// </summary>
        private static HarmonyLib.Harmony PluginHarmony(PackBeastsPlugin plugin) =>
            (HarmonyLib.Harmony)typeof(PackBeastsPlugin).GetField("_harmony", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);

        // ---- jobs ----

        [Fact]
        public void T11_EatFoodInSight()
        {
            using var scene = new Scene();
            Character lox = Creature(scene, new Vector3(20f, 0f, 0f), tamed: true);
            MonsterAI ai = lox.GetComponent<MonsterAI>();
            // A low wall: the game's path search (knee high) can't pass it, the creature sees over it.
            GameObject wall = scene.Keep(new GameObject("wall"));
            // The wall is centred at z 3 and 0.6 m tall, between the lox at z 0 and the food at z
            // 4.5.
            wall.transform.position = new Vector3(20f, 0.3f, 3f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 0.6f, 0.2f);
            ItemDrop food = Food(scene, new Vector3(20f, 0f, 4.5f));
            // Puts the raspberry prefab on the AI's list of things it consumes, so the piece at z
            // 4.5 counts as food.
            ai.m_consumeItems.Add(Menu(scene));
            try
            {
                // With the food reach off, the game's own search runs and, blocked by the wall,
                // picks no target.
                FoodReach.On.Value = false;
                scene.Frames(1);
                Assert.Null(ai.m_consumeTarget);

                FoodReach.On.Value = true;
                scene.Frames(1);
                // Turned on, it picks the piece it sees over the wall and walks straight at it:
                // forward is +z, from z 0 toward z 4.5.
                Assert.Same(food, ai.m_consumeTarget);
                Assert.Equal(Vector3.forward, lox.GetMoveDir());

                // Once it is there, it eats.
                lox.transform.position = new Vector3(20f, 0f, 3.8f);
                // At z 3.8 the piece is 0.7 m away, close enough that one frame later it is eaten
                // and the feeding time stamped.
                scene.Frames(1);
                // Unity's overloaded == reports a destroyed object as null, which a plain
                // reference check such as Assert.Null would not see.
                Assert.True(food == null);
                Assert.NotEqual(0L, Zdo(lox).GetLong(ZDOVars.s_tameLastFeeding));

                // Hungry again, and stuck behind the wall: it gives up after its time.
                lox.transform.position = new Vector3(20f, 0f, 0f);
                // Clearing the last feeding makes the creature hungry again.
                Zdo(lox).Set(ZDOVars.s_tameLastFeeding, 0L);
                ItemDrop more = Food(scene, new Vector3(20f, 0f, 4.5f));
                scene.Frames(1);
                Assert.Same(more, ai.m_consumeTarget);
                // Each frame is counted as 0.02 s: GiveUpAfter seconds become GiveUpAfter / 0.02
                // frames, plus 20 to be safely past; a 6 s limit would give 320 frames.
                scene.Frames((int)(FoodReach.GiveUpAfter / 0.02f) + 20);
                Assert.Null(ai.m_consumeTarget);
                // Giving up leaves the piece lying in the world.
                Assert.True(more != null);
                Assert.Contains(m_game.Lines, l => l.Contains("gave up walking straight to Raspberry"));
            }
            finally
            {
                // Puts the default back so later tests in the collection find the food reach on.
                FoodReach.On.Value = true;
            }
        }

        [Fact]
        public void T12_TamedHealersHeal()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            Character healer = Creature(scene, new Vector3(0f, 0f, 2.5f), tamed: true);
            healer.transform.rotation = Quaternion.Euler(0f, 180f, 0f); // facing the player
            healer.SetLookDir(Vector3.back);
            healer.GetComponent<MonsterAI>().m_randomMoveRange = 0f; // and standing there
            // A made-up spell the AI treats as a weapon for hurt friends: used within 4 m, an area
            // attack of 3 m.
            var spell = new ItemDrop.ItemData();
            spell.m_shared.m_name = "heal_spell";
            spell.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            spell.m_shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.FriendHurt;
            spell.m_shared.m_aiAttackRange = 4f;
            spell.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Area, m_attackAnimation = "heal", m_attackRange = 3f };
            Assert.True(((Humanoid)healer).GetInventory().AddItem(spell));
            scene.Frames(110); // its spell's interval (2 s) counts from the start of the game
            // The player drops to half health, the 50% the log line below reports.
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            // Marks the moment of hurt, so the attack time check proves the cast came after it.
            float hurtAt = Time.time;
            try
            {
                scene.Frames(30); // it looks for the hurt every 0.5 s
                Assert.Same(spell, ((Humanoid)healer).GetCurrentWeapon());
                Assert.InRange(spell.m_lastAttackTime, hurtAt, Time.time); // its spell cast at the player
                Assert.Contains(m_game.Lines, l => l.Contains("Lox heals") && l.Contains("(50% health)"));

                // A more hurt tame further off than its cloud reaches: it walks over, while it follows someone.
                Character hurt = Creature(scene, new Vector3(0f, 0f, 14f), tamed: true);
                hurt.SetHealth(hurt.GetMaxHealth() * 0.3f);
                healer.GetComponent<MonsterAI>().SetFollowTarget(p.gameObject);
                // 125 frames, 2.5 s at 0.02 s each, give the healer time to notice it and start
                // moving.
                scene.Frames(125);
                // Moving along +z toward the hurt one, and running.
                Assert.True(healer.GetMoveDir().z > 0.9f);
                Assert.True(healer.m_run);

                Healers.WalkToHeal.Value = false;
                scene.Frames(30);
                Assert.Equal(Vector3.zero, healer.GetMoveDir()); // follows the player, who is within 3 m
            }
            finally
            {
                // Restores the default and the player's full health for later tests.
                Healers.WalkToHeal.Value = true;
                p.SetHealth(p.GetMaxHealth());
            }
        }

        [Fact]
        public void T13_TamingGoesOnWhileAway()
        {
            using var scene = new Scene();
            Character lox = Creature(scene, new Vector3(30f, 0f, 0f), tamed: false);
            Tameable tame = lox.GetComponent<Tameable>();
            ZDO zdo = Zdo(lox);
            ItemDrop food = Food(scene, new Vector3(30f, 0f, 1f), stack: 5);
            lox.GetComponent<MonsterAI>().m_consumeItems.Add(Menu(scene));
            // World time is moved forward below; this value is put back in finally.
            double worldTime = ZNet.instance.m_netTime;
            try
            {
                tame.OnConsumedItem(food); // it ate
                // Feeding stamped the last feeding time, kept here to check the catch-up's last
                // meal against it.
                long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding);
                tame.TamingUpdate(); // someone is near: an ordinary step
                // The expected time left is 1800 less one TamingInterval, to 3 decimals.
                Assert.Equal(1800f - Tameable.TamingInterval, zdo.GetFloat(ZDOVars.s_tameTimeLeft), 3);

                // 1000 s away: fed for 30 s, then each time it got hungry it ate one of the five pieces.
                ZNet.instance.m_netTime += 1000.0;
                // Traced: six fed spans of 30 s count, the one already running and one for each of
                // the five pieces, so 6 * 30 = 180 s come off; the fifth piece is eaten 5 * 30 =
                // 150 s after the first feeding.
                tame.TamingUpdate();
                // All five pieces are eaten, so the stack is destroyed.
                Assert.True(food == null);
                Assert.Equal(1800f - Tameable.TamingInterval - 6 * 30f, zdo.GetFloat(ZDOVars.s_tameTimeLeft), 2);
                Assert.Equal(fed + 150 * TimeSpan.TicksPerSecond, zdo.GetLong(ZDOVars.s_tameLastFeeding));

                // Taming that runs out while away ends with the creature tamed.
                tame.OnConsumedItem(null);
                tame.TamingUpdate();
                // 20 s left and 100 s away: the catch-up runs the time out and the creature ends
                // tamed.
                zdo.Set(ZDOVars.s_tameTimeLeft, 20f);
                ZNet.instance.m_netTime += 100.0;
                tame.TamingUpdate();
                Assert.True(lox.IsTamed());
            }
            finally
            {
                // Puts world time back so later tests start from the same clock.
                ZNet.instance.m_netTime = worldTime;
            }
        }

        [Fact]
        public void T14_PassiveSwitch()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            LookAhead(p);
            Character lox = scene.Lox();
            MonsterAI ai = lox.GetComponent<MonsterAI>();
            Character foe = Creature(scene, new Vector3(0f, 0f, 12f), tamed: false);
            foe.m_faction = Character.Faction.ForestMonsters;
            // Two frames let the AI see the wild foe at z 12, made hostile by its forest faction.
            scene.Frames(2);
            Assert.Same(foe, ai.FindEnemy());

            // Ctrl+E: Ctrl is also the game's crouch.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false);
            Assert.True(p.m_crouchToggled);
            scene.Key(KeyCode.LeftControl, true);
            scene.Key(KeyCode.E, true);
            scene.Frames(1);
            // The passive flag is kept on the creature's networked data; while it is set the AI
            // finds no enemy, and the crouch Ctrl caused is undone.
            Assert.True(Zdo(lox).GetBool(TameControls.KeyPassive));
            Assert.Null(ai.FindEnemy());
            Assert.False(p.m_crouchToggled);
            Assert.Contains("is passive", MessageHud.instance.m_lastText);

            // Releasing and pressing E again while Ctrl stays down toggles passive back off.
            scene.Key(KeyCode.E, false);
            scene.Frames(1);
            scene.Key(KeyCode.E, true);
            scene.Frames(1);
            Assert.False(Zdo(lox).GetBool(TameControls.KeyPassive));
            Assert.Same(foe, ai.FindEnemy());
        }

        [Fact]
        public void T15_HoldUseToRide()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            LookAhead(p);
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);

            // A short press is the game's own: follow.
            scene.Button("Use", true);
            // Five frames, 0.1 s, is far under the hold time, so the press stays the game's own.
            scene.Frames(5);
            scene.Button("Use", false);
            scene.Frames(1);
            Assert.Null(p.GetDoodadController());
            Assert.Same(p.gameObject, lox.GetComponent<MonsterAI>().GetFollowTarget());

            // Held 0.4 s: on the saddle.
            scene.Button("Use", true);
            // At 0.4 s this is 0.4 / 0.02 + 2 = 22 frames, just past the hold time.
            scene.Frames((int)(TameControls.HoldToRide / 0.02f) + 2);
            Assert.Same(lox.GetComponent<Tameable>().m_saddle, p.GetDoodadController());
        }

        [Fact]
        public void T16_ReleasedFromPalStone()
        {
            using var scene = new Scene();
            Player p = scene.Player;
            GameObject host = new GameObject("PortablePals");
            var pals = host.AddComponent<PortablePals.PortablePalsPlugin>();
            Chainloader.PluginInfos[PortablePals.PortablePalsPlugin.Guid] = pals.Info;
            HarmonyLib.Harmony harmony = PluginHarmony(m_game.Plugin);
            try
            {
                // Patches the other plugin's catch and release methods with the plugin's Harmony
                // instance; finally removes those patches again.
                TameControls.PatchOthers(harmony);
                Character lox = Creature(scene, new Vector3(0f, 0f, 4f), tamed: true);
                Character foe = Creature(scene, new Vector3(0f, 0f, 12f), tamed: false);
                foe.m_faction = Character.Faction.ForestMonsters;
                var stone = new ItemDrop.ItemData();
                // The tame is saved into an empty item and then released beside the player, which
                // gives back a new creature.
                Assert.True(PortablePals.CatchPal.SaveCreatureToItem(lox, stone));
                Character back = scene.Keep(PortablePals.CatchPal.ReleaseCreature(p, stone));
                scene.Frames(1); // it is told it grew up

                MonsterAI ai = back.GetComponent<MonsterAI>();
                // The released tame is calm: it ignores the wild foe at z 12 and follows the
                // player.
                Assert.True(TameControls.IsCalm(back));
                Assert.Null(ai.FindEnemy());
                Assert.Same(p.gameObject, ai.GetFollowTarget());

                // A hit ends the calm.
                back.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f }, m_attacker = foe });
                Assert.False(TameControls.IsCalm(back));
                Assert.Same(foe, ai.FindEnemy());
            }
            finally
            {
                // Removes each of the three TameControls patches from each of the three methods,
                // nine pairs, so later tests run the other plugin unpatched.
                foreach (MethodInfo original in new[] { "ReleaseCreature", "ReleaseCreature_PostRelease", "SaveCreatureToItem" }
                             .Select(n => AccessTools.Method(typeof(PortablePals.CatchPal), n)))
                    foreach (string mine in new[] { "Released", "Grown", "Caught" })
                        harmony.Unpatch(original, AccessTools.Method(typeof(TameControls), mine));
                // Unregisters the host and destroys it.
                Chainloader.PluginInfos.Remove(PortablePals.PortablePalsPlugin.Guid);
                Object.Destroy(host);
            }
        }

        [Fact]
        public void T17_BuildsNeverHurtTames()
        {
            using var scene = new Scene();
            Character tame = Creature(scene, new Vector3(30f, 0f, 0f), tamed: true);
            Character wild = Creature(scene, new Vector3(30f, 0f, 1f), tamed: false);
            Piece built = Built(scene, new Vector3(30f, 0f, 2f));
            // 50 blunt per hit; a Lox starts at 1000 health.
            var blunt = new HitData.DamageTypes { m_blunt = 50f };

            Aoe stakes = built.gameObject.AddComponent<Aoe>();
            stakes.m_damage = blunt;
            // The player-built area refuses to hit the tame but hits the wild one, which drops to
            // 950.
            Assert.False(stakes.OnHit(tame.m_collider, tame.transform.position));
            Assert.True(stakes.OnHit(wild.m_collider, wild.transform.position));
            Assert.Equal(1000f, tame.GetHealth());
            Assert.Equal(950f, wild.GetHealth());

            ImpactEffect cart = built.gameObject.AddComponent<ImpactEffect>();
            cart.m_damages = blunt;
            cart.OnCollisionEnter(new Collision { collider = tame.m_collider });
            cart.OnCollisionEnter(new Collision { collider = wild.m_collider });
            // The cart's impact hurts only the wild one: 950 - 50 = 900.
            Assert.Equal((1000f, 900f), (tame.GetHealth(), wild.GetHealth()));

            GameObject bolt = scene.Keep(new GameObject("bolt"));
            bolt.AddComponent<Projectile>();
            Turret turret = built.gameObject.AddComponent<Turret>();
            turret.m_projectile = bolt;
            Catapult catapult = built.gameObject.AddComponent<Catapult>();
            catapult.m_projectile = bolt;
            // Turret and catapult each fire once per target, four shots; the test takes the last
            // Projectile the search returns as the shot just fired and makes it hit.
            foreach (Action shoot in new Action[] { turret.ShootProjectile, catapult.ShootProjectile })
            {
                foreach (Character target in new[] { tame, wild })
                {
                    shoot();
                    Projectile shot = scene.Keep(Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Last());
                    shot.m_damage = blunt;
                    shot.OnHit(target.m_collider, target.transform.position);
                }
            }
            // Only the wild one's two hits land: 900 - 2 * 50 = 800.
            Assert.Equal((1000f, 800f), (tame.GetHealth(), wild.GetHealth()));

            // A fire area's burning.
            var burning = new SE_Burning { name = "Burning" };
            // The fire area names its effect, so a Burning effect is registered under that name,
            // and removed again in finally.
            ObjectDB.instance.m_StatusEffects.Add(burning);
            try
            {
                EffectArea fire = built.gameObject.AddComponent<EffectArea>();
                fire.m_radius = 3f;
                fire.m_statusEffect = "Burning";
                // After one frame the wild one burns and the tame has no status effect.
                scene.Frames(1);
                Assert.Empty(tame.GetSEMan().m_statusEffects);
                Assert.Single(wild.GetSEMan().m_statusEffects);
                // Destroyed so the fire does not keep burning during later steps.
                Object.Destroy(fire);
            }
            finally
            {
                ObjectDB.instance.m_StatusEffects.Remove(burning);
            }

            // What the world made itself hurts tames as before.
            Aoe wildThorns = Built(scene, new Vector3(30f, 0f, 2f), byPlayer: false).gameObject.AddComponent<Aoe>();
            wildThorns.m_damage = blunt;
            Assert.True(wildThorns.OnHit(tame.m_collider, tame.transform.position));
            Assert.Equal(950f, tame.GetHealth());
        }

        [Fact]
        public void T18_TamesNeverDamageBuilds()
        {
            using var scene = new Scene();
            Character tame = Creature(scene, new Vector3(30f, 0f, 0f), tamed: true);
            Character wild = Creature(scene, new Vector3(30f, 0f, 1f), tamed: false);
            WearNTear wall = Built(scene, new Vector3(30f, 0f, 3f)).gameObject.AddComponent<WearNTear>();
            // Each bite is 40 blunt from the given attacker.
            HitData Bite(Character by) => new HitData { m_damage = new HitData.DamageTypes { m_blunt = 40f }, m_attacker = by };

            wall.Damage(Bite(tame));
            wall.RPC_Damage(0L, Bite(tame)); // a hit sent by another game
            // Neither a local hit nor one arriving over the network lowers the wall from 100.
            Assert.Equal(100f, wall.m_health);
            wall.Damage(Bite(wild));
            // A wild creature's bite does land: 100 - 40 = 60.
            Assert.Equal(60f, wall.m_health);
        }

        [Fact]
        public void T19_FightWildOnesOfTheirOwnKind()
        {
            using var scene = new Scene();
            // Two of the game's trolls, one of them tamed: one creature group, which the game never lets fight.
            Character tame = scene.Spawn("Troll", new Vector3(40f, 0f, 0f)).GetComponent<Character>();
            tame.GetComponent<Tameable>().Tame();
            Character wild = scene.Spawn("Troll", new Vector3(40f, 0f, 6f)).GetComponent<Character>();
            try
            {
                // Each of the two finds the other as its enemy.
                Assert.Same(wild, tame.GetComponent<MonsterAI>().FindEnemy());
                Assert.Same(tame, wild.GetComponent<MonsterAI>().FindEnemy());
                scene.Frames(1);
                // After a frame the plugin logs the same-kind groups it knows; the expected line
                // names both the lox and the troll group.
                Assert.Contains(m_game.Lines, l => l.Contains("Same kind here") && l.Contains("lox = Lox, YoungLox; troll = Troll"));

                SameKind.On.Value = false;
                // With the option off the game's own rule holds again and the tame finds no enemy.
                Assert.Null(tame.GetComponent<MonsterAI>().FindEnemy());
            }
            finally
            {
                SameKind.On.Value = true;
            }
        }

        // ---- the rules they rest on ----

        [Theory]
        [InlineData(1f, 2.5f, 2f, 1.2f, true, true, FoodReach.Verdict.TooHigh)] // 2 m up or down at least
        [InlineData(1f, 2.5f, 2f, 3f, true, true, FoodReach.Verdict.Feet)] // a 3 m creature reaches 2.5 m up
        [InlineData(1f, -3.5f, 2f, 3f, true, true, FoodReach.Verdict.TooLow)]
        [InlineData(2.5f, 0f, 2f, 2f, false, true, FoodReach.Verdict.Feet)] // unseen at its feet where the map misses
        [InlineData(1f, 1.5f, 2f, 2f, false, true, FoodReach.Verdict.Hidden)] // ... but not over 1 m up
        [InlineData(1f, 0f, 2f, 2f, false, false, FoodReach.Verdict.Hidden)] // the map covers both: the game's no
        [InlineData(1f, 0f, 0.2f, 2f, true, false, FoodReach.Verdict.Feet)] // "at its feet" is 1 m at least
        [InlineData(2.6f, 0f, 2f, 2f, true, true, FoodReach.Verdict.Straight)]
        [InlineData(5f, 0f, 2f, 2f, false, true, FoodReach.Verdict.Hidden)]
        [InlineData(5f, 0f, 2f, 2f, true, false, FoodReach.Verdict.OnMap)]
        public void FoodReach_Verdicts(float across, float up, float reach, float height, bool sees, bool mapMisses, object verdict)
        {
            // Judge takes the distance across and up to the food, the creature's reach and height,
            // whether it sees the food and whether the path map misses it; e.g. 2.5 m across,
            // unseen, at ground level still counts as at its feet, while 2.6 m in sight with the
            // map missing is Straight.
            Assert.Equal(verdict, FoodReach.Judge(across, up, reach, height, sees, mapMisses));
        }

        [Fact]
        public void FoodReach_MapMissesAndWalkSteps()
        {
            Assert.True(FoodReach.Misses(false, true, 0f, true, 0f, 0f)); // the map couldn't be asked
            // 1.5 m off at each point still counts as a hit, 1.6 m is a miss, so the limit lies
            // between.
            Assert.False(FoodReach.Misses(true, true, 1.5f, true, 1.5f, 1.5f));
            Assert.True(FoodReach.Misses(true, true, 1.6f, true, 0f, 0f)); // its nearest point is off
            Assert.True(FoodReach.Misses(true, true, 0f, false, 0f, 0f)); // no spot at the food
            Assert.True(FoodReach.Misses(true, true, 0f, true, 0f, 1.6f)); // food under the land

            // Traced: at 4.8 m the creature is 0.2 m closer than its best of 5, too little, so
            // best and its time stay; at 4.7 m it is 0.3 m closer, so the best becomes 4.7 at time
            // 4; at 4.6 m by time 10.1 it gained only 0.1 m in 6.1 s, over the 6 s limit, so it
            // gives up; under 1 m it has arrived.
            float best = 5f, bestAt = 0f;
            Assert.Equal(FoodReach.Move.Walk, FoodReach.WalkStep(4.8f, 1f, 3f, ref best, ref bestAt, 6f));
            Assert.Equal((5f, 0f), (best, bestAt)); // not closer by more than 0.25 m: the clock runs on
            Assert.Equal(FoodReach.Move.Walk, FoodReach.WalkStep(4.7f, 1f, 4f, ref best, ref bestAt, 6f));
            Assert.Equal((4.7f, 4f), (best, bestAt));
            Assert.Equal(FoodReach.Move.GiveUp, FoodReach.WalkStep(4.6f, 1f, 10.1f, ref best, ref bestAt, 6f));
            Assert.Equal(FoodReach.Move.Arrived, FoodReach.WalkStep(0.9f, 1f, 100f, ref best, ref bestAt, 6f));
        }

        [Theory]
        [InlineData(100, 0, 1000, 300, 5000, 0, false, 200, 1000, 0, 0)] // no food: the fed time only
        [InlineData(0, 0, 1000, 300, 5000, 99, false, 1000, 1000, 900, 3)]
        [InlineData(500, 0, 1000, 100, 5000, 0, false, 0, 1000, 0, 0)] // hungry all along: nothing
        [InlineData(500, 0, 1000, 100, 5000, 99, false, 500, 1000, 900, 5)] // hungry on leaving: eats at once
        [InlineData(0, 0, 1000, 100, 250, 99, false, 250, 1000, 200, 2)] // no more food than the taming needs
        [InlineData(0, 0, 1000, 100, 5000, 2, true, 300, 300, 200, 2)] // told to wait: goes on from there
        [InlineData(0, 0, 1000, 100, -5, 0, false, 0, 1000, 0, 0)]
        [InlineData(1000, 0, 1000, 100, 5000, 9, false, 0, 1000, 0, 0)] // no time away
        [InlineData(0, 0, 1000, 0, 5000, 9, false, 0, 1000, 0, 0)] // meals that keep it fed for no time
        public void Taming_CatchUpSums(double from, double fedAt, double to, double fedDuration, double remaining, int pieces, bool waitWhenOut,
            double counted, double reached, double lastMeal, int meals)
        {
            // Eat hands out the given number of pieces one by one, then answers Wait or None as
            // the row says.
            int eaten = 0;
            Taming.Meal Eat()
            {
                if (eaten == pieces) return waitWhenOut ? Taming.Meal.Wait : Taming.Meal.None;
                eaten++;
                return Taming.Meal.Eaten;
            }
            // Progress returns the seconds of taming counted, when counting stopped and when the
            // last meal was eaten; e.g. row two: fed from 0 to 300, then meals at 300, 600 and 900
            // keep it fed past 1000, so all 1000 s count with 3 meals.
            double got = Taming.Progress(from, fedAt, to, fedDuration, remaining, Eat, out double gotReached, out double gotLastMeal);
            Assert.Equal((counted, reached, lastMeal, meals), (got, gotReached, gotLastMeal, eaten));
        }

        [Fact]
        public void SameKind_Exceptions()
        {
            using var scene = new Scene();
            Character tame = Creature(scene, new Vector3(30f, 0f, 0f), tamed: true);
            Character Wild(Action<Character> setup)
            {
                Character w = Creature(scene, new Vector3(30f, 0f, 6f), tamed: false);
                w.m_faction = Character.Faction.ForestMonsters;
                setup(w);
                return w;
            }
            void Enemies(bool expected, Character a, Character b)
            {
                // Checked both ways round, since each side's AI asks with itself first.
                Assert.Equal(expected, BaseAI.IsEnemy(a, b));
                Assert.Equal(expected, BaseAI.IsEnemy(b, a));
            }

            // A wild young one that still grows up is no enemy of a tame.
            Enemies(false, tame, Wild(w => w.gameObject.AddComponent<Growup>()));
            Character youngTame = Creature(scene, new Vector3(30f, 0f, -6f), tamed: true);
            youngTame.gameObject.AddComponent<Growup>();
            // A tame that is still growing up does not fight either.
            Enemies(false, youngTame, Wild(w => { }));
            // Nor does a wild one with a leash mode set.
            Enemies(false, tame, Wild(w => Zdo(w).Set(Leashes.KeyMode, 1)));
            // A wild one that was ever fed is spared, as is one that is being tamed.
            Enemies(false, tame, Wild(w => Zdo(w).Set(ZDOVars.s_tameLastFeeding, 1L)));
            Enemies(false, tame, Wild(w => Zdo(w).Set(ZDOVars.s_tameTimeLeft, 900f)));
            Enemies(true, tame, Wild(w => Zdo(w).Set(ZDOVars.s_tameTimeLeft, 1799.6f))); // the first half second counts as none
            // Players' faction and Dvergr are left alone, unless the Dvergr has been aggravated.
            Enemies(false, tame, Wild(w => w.m_faction = Character.Faction.Players));
            Enemies(false, tame, Wild(w => w.m_faction = Character.Faction.Dvergr));
            Enemies(true, tame, Wild(w => { w.m_faction = Character.Faction.Dvergr; w.GetBaseAI().m_aggravated = true; }));
            Character otherTame = Creature(scene, new Vector3(30f, 0f, 12f), tamed: true);
            Enemies(false, tame, otherTame); // two tames: the game's answer
        }
    }
}
