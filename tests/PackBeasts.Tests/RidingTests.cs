/*
 * Runs the mod's riding features inside a live game scene and checks the pure rules behind them.
 * Most tests build a throwaway Scene (disposed by using), spawn a saddled lox or a troll, seat the
 * player with scene.Ride, then drive the controls through Press, Hold, Button and Key and move
 * time on with Frames. Settings such as WanderAfter, ThreeOnMouse, AttackList and BackSeat values
 * are static config entries seen by every test in the "Game" collection, so a test that changes
 * one puts it back in a finally block. The theories after the rules marker call Riding's static
 * helpers directly with worked numbers and need no scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GoodestBoy;
using GoodestBoy.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    /// <summary>
    /// Being in the "Game" collection, these tests share one GameFixture and are not run in
    /// parallel with other tests of that collection, which change the same static settings.
    /// </summary>
    [Collection("Game")]
    public class RidingTests
    {
        /// <summary>
        /// Gives access to the mod's log lines, the settings file path and the plugin, which
        /// several tests read to check what the mod reported or to reload its settings.
        /// </summary>
        private readonly GameFixture m_game;

        /// <summary>
        /// xUnit hands in the shared collection fixture here; nothing else is set up per test.
        /// </summary>
        public RidingTests(GameFixture game) { m_game = game; }

        // A floor under the scene, so creatures stand on the ground.
        private static void Ground(Scene scene)
        {
            GameObject floor = scene.Keep(new GameObject("floor"));
            // Centred half a metre down with a 1 m high box, so its top face lies exactly at y = 0
            // and creatures placed at height 0 stand on it.
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            // 400 m each way leaves room for long runs, flights and the 20 m walks some tests
            // make.
            floor.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        }

        // A creature's weapon, made as the game's item prefabs are (kept inactive).
        private static GameObject Weapon(Scene scene, string name, float interval, float blunt, GameObject shot = null)
        {
            GameObject go = scene.Keep(new GameObject(name));
            // Inactive like the game's item prefabs, so the prefab never acts in the scene;
            // callers clone its item data or hand the object to GiveDefaultItem.
            go.SetActive(false);
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // Given a projectile prefab it becomes a ranged attack that fires it, otherwise a
            // horizontal melee swing.
            shared.m_attack = new Attack
            {
                m_attackType = shot != null ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
                m_attackAnimation = "attack",
                m_attackProjectile = shot,
            };
            shared.m_damages.m_blunt = blunt;
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            // The attack interval and blunt damage are what the riding code orders and splits
            // abilities by: a stomp at 6 s and 80 damage lands on the heavy side of a 1 s bite.
            shared.m_aiAttackInterval = interval;
            return go;
        }

        // One frame of the player's controls, as the game hands them over.
        private static void Press(Player p, Vector3 move = default, bool attack = false, bool block = false,
            bool jump = false, bool crouch = false, bool run = false)
        {
            // Attack and block each fill both their pressed and held slots, so one call is both
            // the press and the held state for that frame; the two slots after attack stay false
            // here and are set directly by the mouse-button test.
            p.SetControls(move, attack, attack, false, false, block, block, jump, crouch, run, false, false);
        }

        /// <summary>
        /// The game reads controls afresh each frame, so the same input is given again before every
        /// frame; the tests count 50 frames to a second (RD10 takes 50 frames of running as one
        /// second's drain).
        /// </summary>
        private static void Hold(Scene scene, Vector3 move, int frames, bool run = false)
        {
            for (int i = 0; i < frames; i++)
            {
                Press(scene.Player, move, run: run);
                scene.Frames(1);
            }
        }

        /// <summary>
        /// The saddle holds the stamina that every riding action is charged to, so most checks read
        /// it here.
        /// </summary>
        private static Sadle SaddleOf(Character c) => c.GetComponent<Tameable>().m_saddle;

        // A saddled lox on firm ground, settled for two frames, with the player on it.
        private static Character RiddenLox(Scene scene)
        {
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            // Two frames let the lox settle onto the floor before the player gets on.
            scene.Frames(2);
            scene.Ride(lox);
            return lox;
        }

        /// <summary>
        /// Returns null when no private static field of Riding has that name, so RD12's cleanup
        /// only works while these names match the mod's fields.
        /// </summary>
        private static FieldInfo Private(string name) => typeof(Riding).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void RD1_JumpAndAttackFromTheSaddle()
        {
            using var scene = new Scene();
            Character lox = RiddenLox(scene);
            Sadle sadle = SaddleOf(lox);
            float full = sadle.GetStamina();

            // Left click: the owner makes it bite, for "Attack stamina" (6 %); the rider stays on.
            Press(scene.Player, attack: true);
            // A 6 % charge of full: with a full of 100 the saddle would now read 94, compared to
            // two decimals.
            Assert.Equal(full * (1f - 0.06f), sadle.GetStamina(), 2);
            // The bite's attack time equals this frame's time, and no frame has run since Press,
            // so the attack started during the control call itself.
            Assert.Equal(Time.time, ((Humanoid)lox).GetCurrentWeapon().m_lastAttackTime);
            Assert.Same(sadle, scene.Player.GetDoodadController());

            // Jump: it jumps, for "Jump stamina" (4 %).
            Press(scene.Player, jump: true);
            // Also read with no frame in between: the upward speed equals the creature's jump
            // force at once.
            Assert.Equal(lox.m_jumpForce, lox.GetComponent<Rigidbody>().linearVelocity.y);
            // Charges add up: 6 % then 4 % leaves 90 % of full.
            Assert.Equal(full * (1f - 0.06f - 0.04f), sadle.GetStamina(), 2);

            // Too tired: nothing happens, and the rider is told.
            sadle.SetStamina(1f);
            // The right button asks for an action costing more than the 1 stamina left, so it is
            // refused, the saddle keeps exactly 1 and the rider sees the message.
            Press(scene.Player, block: true);
            Assert.Equal(1f, sadle.GetStamina(), 3);
            Assert.Equal("$enemy_lox is too tired", MessageHud.instance.m_lastText);

            // Crouch gets the rider off.
            Press(scene.Player, crouch: true);
            Assert.Null(scene.Player.GetDoodadController());
        }

        [Fact]
        public void RD2_NumberKeysForAbilities()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            Humanoid h = (Humanoid)lox;
            // GiveDefaultItem adds the stomp beside the lox's own bite; its long interval and high
            // damage make it the second, heavy ability.
            ItemDrop.ItemData stomp = h.GiveDefaultItem(Weapon(scene, "lox_stomp", 6f, 80f));
            ItemDrop.ItemData club = Weapon(scene, "club", 1f, 10f).GetComponent<ItemDrop>().m_itemData.Clone();
            ItemDrop.ItemData axe = Weapon(scene, "axe", 1f, 10f).GetComponent<ItemDrop>().m_itemData.Clone();
            Inventory bag = scene.Player.GetInventory();
            // Columns 1 and 2 of the first row are hotbar keys 2 and 3, the first of which riding
            // takes for the mount's second ability.
            bag.AddItem(club, new Vector2i(1, 0));
            bag.AddItem(axe, new Vector2i(2, 0));
            try
            {
                scene.Ride(lox);
                Sadle sadle = SaddleOf(lox);
                float full = sadle.GetStamina();

                // Key 2 is the heavy stomp (the bite, quick, is 1), and costs a heavy attack's stamina.
                scene.Key(KeyCode.Alpha2, true);
                scene.Frames(1);
                Assert.Same(stomp, h.GetCurrentWeapon());
                Assert.Equal(Time.time, stomp.m_lastAttackTime, 3);
                // A heavy attack is charged 12 % of full, twice the quick bite's 6 %.
                Assert.Equal(full * (1f - 0.12f), sadle.GetStamina(), 2);

                // Hotbar slot 2 is taken by the mount's second ability while riding; slot 3 is still the hotbar's.
                scene.Player.UseHotbarItem(2);
                Assert.False(scene.Player.IsItemEquiped(club));
                scene.Player.UseHotbarItem(3);
                Assert.True(scene.Player.IsItemEquiped(axe));
            }
            finally
            {
                // Unequipped and taken out again so the player's inventory is left as the next
                // test expects it.
                foreach (ItemDrop.ItemData mine in new[] { club, axe })
                {
                    scene.Player.UnequipItem(mine);
                    bag.RemoveItem(mine);
                }
            }
        }

        [Fact]
        public void RD3_AimWithTheCrosshair()
        {
            using var scene = new Scene();
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            Humanoid h = (Humanoid)lox;
            // Strips the lox's own weapons so the spit is its only attack and left click has to
            // fire it.
            h.UnequipItem(h.GetCurrentWeapon());
            h.GetInventory().RemoveAll();
            GameObject spit = scene.Keep(new GameObject("spit_projectile"));
            // An inactive bare projectile prefab is enough: the check only reads the velocity the
            // attack gives each clone.
            spit.SetActive(false);
            spit.AddComponent<Projectile>();
            h.GiveDefaultItem(Weapon(scene, "lox_spit", 3f, 20f, spit));
            Player p = scene.Player;
            try
            {
                scene.Ride(lox);
                // Turned 20 degrees right and tilted 10 degrees, so the crosshair points down at
                // the floor at an angle the shot must follow.
                p.m_lookYaw = Quaternion.Euler(0f, 20f, 0f);
                p.m_lookPitch = 10f;
                scene.Frames(1);
                Transform cam = GameCamera.instance.transform;
                // Where the camera's line of sight meets the plane y = 0: go along forward by the
                // camera's height over how fast forward drops, e.g. 5 m up with forward.y at -0.25
                // gives 20 m along.
                Vector3 crosshair = cam.position + cam.forward * (cam.position.y / -cam.forward.y);

                Press(p, attack: true);
                // The newest clone of the spit prefab is the shot just fired; Keep gives it to the
                // scene to clean up.
                GameObject shot = scene.Keep(UnityEngine.EngineLoop.Objects.Last(o => o.name == "spit_projectile(Clone)"));
                Vector3 flight = shot.GetComponent<Projectile>().m_vel;
                // Within half a degree of the line from the muzzle to the crosshair point, and
                // falling, so the shot follows the camera and not the lox's own flat facing.
                Assert.InRange(Vector3.Angle(flight, crosshair - shot.transform.position), 0f, 0.5f);
                Assert.True(flight.y < 0f);
            }
            finally
            {
                // The look angles stay on the shared player, so they go back to straight ahead.
                p.m_lookYaw = Quaternion.identity;
                p.m_lookPitch = 0f;
            }
        }

        [Fact]
        public void RD4_StandStillWanderAndWait()
        {
            using var scene = new Scene();
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            // A talker turns to the nearest player: here one standing at its right.
            lox.gameObject.AddComponent<NpcTalk>();
            // If the ridden lox obeyed its talker it would swing toward this second player, which
            // the facing check below rules out.
            GameObject other = scene.Keep(new GameObject("Other"));
            other.transform.position = new Vector3(2f, 0f, 2f);
            other.AddComponent<Player>();
            GameObject spot = scene.Keep(new GameObject("spot"));
            // The follow target lies 20 m to the left, so once it walks on its own its move
            // direction points along negative x.
            spot.transform.position = new Vector3(-20f, 0f, 2f);
            lox.GetComponent<MonsterAI>().SetFollowTarget(spot);
            // With a one-second wait, 40 frames (0.8 s) must still find it standing and 20 more
            // (1.2 s in all) find it walking toward the spot.
            Riding.WanderAfter.Value = 1f;
            try
            {
                scene.Ride(lox);
                scene.Frames(1);
                Vector3 facing = lox.transform.forward;
                scene.Frames(40);
                Assert.Equal(Vector3.zero, lox.m_moveDir);
                Assert.True(Vector3.Angle(lox.transform.forward, facing) < 1f);

                scene.Frames(20);
                Assert.True(lox.m_moveDir.x < -0.5f);
                Assert.Contains(m_game.Lines, l => l.Contains("the Lox walks around on its own now"));

                // The wait key moved to J in the settings file, read when the file loads.
                string cfg = File.ReadAllText(m_game.ConfigFile);
                // The default H line must be in the file exactly, newline included, or Replace
                // changes nothing and the J press below does nothing.
                Assert.Contains("Wait key = H\n", cfg);
                File.WriteAllText(m_game.ConfigFile, cfg.Replace("Wait key = H\n", "Wait key = J\n"));
                // The new key only takes effect once the settings are read again from the file.
                m_game.Plugin.Config.Reload();
                scene.Key(KeyCode.J, true);
                scene.Frames(2);
                // The waiting state is kept on the creature's ZDO under the mod's own key, not
                // only in memory.
                Assert.True(lox.GetComponent<ZNetView>().GetZDO().GetBool("sylero_pb_wait"));
                Assert.Equal("$enemy_lox waits for you", MessageHud.instance.m_lastText);
                // Two more seconds of frames show the wait holds past the one-second wander delay.
                scene.Frames(100);
                Assert.Equal(Vector3.zero, lox.m_moveDir);
            }
            finally
            {
                // Back to the values the other tests rely on: a 30 s wander delay and the H wait
                // key.
                Riding.WanderAfter.Value = 30f;
                Riding.WaitKeyOption.Value = new KeyboardShortcut(KeyCode.H);
            }
        }

        [Fact]
        public void RD5_FullWasdMovement()
        {
            using var scene = new Scene();
            Character lox = RiddenLox(scene);

            // Right with run held for 60 frames must reach 90 % of walk speed sideways while still
            // facing ahead: it strafes rather than turns.
            Hold(scene, Vector3.right, 60, run: true);
            Assert.True(lox.m_currentVel.x > lox.m_walkSpeed * 0.9f);
            Assert.InRange(lox.m_currentVel.z, -0.2f, 0.2f);
            // The camera turning on its own is what lets the look direction, not the body, steer
            // the strafing.
            Assert.True(lox.AlwaysRotateCamera());
            Assert.True(Vector3.Angle(lox.transform.forward, Vector3.forward) < 1f);

            // Backwards for 80 frames: it backs up at near walk speed without turning round.
            Hold(scene, Vector3.back, 80, run: true);
            Assert.True(lox.m_currentVel.z < -lox.m_walkSpeed * 0.9f);
            Assert.InRange(lox.m_currentVel.x, -0.2f, 0.2f);
            Assert.True(Vector3.Angle(lox.transform.forward, Vector3.forward) < 1f);
        }

        [Fact]
        public void RD6_Flying()
        {
            using var scene = new Scene();
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            BaseAI ai = lox.GetBaseAI();
            // A short air time means its own mind would bring it down almost at once, so staying
            // up later shows the rider holds it in the air.
            ai.m_randomFly = true;
            ai.m_airDuration = 0.2f;
            scene.Frames(2);
            scene.Ride(lox);
            // The transpiler found the game's flying speed in UpdateFlying.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "UpdateFlying")).Transpilers,
                t => t.PatchMethod.Name == "FasterClimb");
            Assert.DoesNotContain(m_game.Lines, l => l.Contains("the game's flying code isn't as expected"));

            // Jump takes off; holding jump climbs faster than the creature's own flying speed, and it doesn't land on its own.
            scene.Button("Jump", true);
            Press(scene.Player, jump: true);
            Assert.True(lox.IsFlying());
            // Lifted to 30 m so the long climb and the dive after it have room before the floor.
            lox.transform.position = new Vector3(0f, 30f, 2f);
            Hold(scene, Vector3.zero, 100);
            Assert.True(lox.IsFlying());
            // Climbing faster than one and a half times its own slow flying speed shows the
            // rider's climb is the one in force.
            Assert.True(lox.m_currentVel.y > lox.m_flySlowSpeed * 1.5f);
            Assert.Contains(m_game.Lines, l => l.Contains("the Lox flies up at") && l.Contains("instead of 5.0"));

            // Crouch dives (nose down), faster than its own speed, and doesn't get the rider off.
            scene.Button("Jump", false);
            scene.Button("Crouch", true);
            Hold(scene, Vector3.zero, 250);
            // The nose settles near the 40 degree dive tilt, the value TiltTarget gives for full
            // down input.
            Assert.InRange(Riding.Pitch(lox.transform.rotation), 38f, 40.1f);
            Assert.True(lox.m_currentVel.y < -lox.m_flySlowSpeed * 1.5f);
            Assert.NotNull(scene.Player.GetDoodadController());

            // Flown down onto the ground, it lands.
            lox.transform.position = new Vector3(0f, 0.5f, 2f);
            Hold(scene, Vector3.zero, 2);
            Assert.False(lox.IsFlying());
        }

        [Fact]
        public void RD7_FollowAfterGettingOff()
        {
            using var scene = new Scene();
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            // Doubling its size makes the lox wider, so it keeps more than the game's 3 m from
            // whom it follows.
            lox.transform.localScale = new Vector3(2f, 2f, 2f);
            Tameable tame = lox.GetComponent<Tameable>();
            // Not commandable, so the game alone would ignore the use key on it later.
            tame.m_commandable = false;
            MonsterAI ai = lox.GetComponent<MonsterAI>();
            scene.Frames(2);
            Player p = scene.Player;
            scene.Ride(lox);

            // Crouching gets off and, as a side effect, has the lox follow the one who got off,
            // with the game's follow message.
            Press(p, crouch: true);
            Assert.Same(p.gameObject, ai.GetFollowTarget());
            Assert.Equal("$enemy_lox $hud_tamefollow", MessageHud.instance.m_lastText);

            // A big follower stops further off than the game's 3 m: 4 m away it stands.
            p.transform.position = lox.transform.position + new Vector3(0f, 0f, -4f);
            // 150 frames (3 s) with the player 4 m behind: a big follower counts that as near
            // enough and stands.
            scene.Frames(150);
            Assert.Equal(Vector3.zero, lox.m_moveDir);

            // A press of the use key on it makes it stay, though the game doesn't let anyone command it.
            Assert.Same(lox, p.GetHoverCreature());
            scene.Button("Use", true);
            scene.Frames(1);
            scene.Button("Use", false);
            scene.Frames(2);
            Assert.Null(ai.GetFollowTarget());
            // The flag is still false: the stay order goes through without the mod opening
            // commanding to everyone.
            Assert.False(tame.m_commandable);
        }

        [Fact]
        public void RD8_UseThingsWhileRiding()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            // The chest is placed 4 m up and 5 m ahead, about where a rider's eye and reach fall.
            Container chest = scene.Spawn("piece_chest_wood", new Vector3(0.4f, 4f, 5f)).GetComponent<Container>();
            scene.Frames(2);
            Player p = scene.Player;
            try
            {
                scene.Ride(lox);
                // Looking down at its own mount is looking at nothing.
                p.m_lookPitch = 40f;
                scene.Frames(2);
                Assert.Null(p.GetHoverObject());

                p.m_lookPitch = 0f;
                scene.Frames(2);
                Assert.Same(chest.gameObject, p.GetHoverObject().GetComponentInParent<Container>().gameObject);
                scene.Button("Use", true);
                scene.Frames(1);
                Assert.Same(chest, InventoryGui.instance.m_currentContainer);
                // Opening the chest leaves the look turned as it was, and the rider stays in the
                // saddle.
                Assert.Equal(Quaternion.identity, p.m_lookYaw);
                Assert.Same(SaddleOf(lox), p.GetDoodadController());
            }
            finally
            {
                // The chest window is closed so it doesn't stay open for the next test.
                InventoryGui.instance.Hide();
                p.m_lookPitch = 0f;
            }
        }

        [Fact]
        public void RD9_TrollsPickUpLogs()
        {
            using var scene = new Scene();
            Humanoid troll = scene.Spawn("Troll", new Vector3(0f, 0f, 2f)).GetComponent<Humanoid>();
            Tameable tame = troll.GetComponent<Tameable>();
            tame.Tame();
            // A troll isn't saddled the usual way, so a saddle is set directly after taming.
            tame.SetSaddle(true);
            // A felled log on the ground ahead: out of the rider's own reach, within the troll's.
            GameObject log = scene.Spawn("Log", new Vector3(0f, 0.5f, 7f));
            scene.Frames(2);
            Player p = scene.Player;
            try
            {
                scene.Ride(troll);
                // The HUD shows what the player looked at the frame before.
                p.m_lookPitch = 45f;
                // Three frames so the HUD, which shows last frame's hover, has caught up with the
                // new look.
                scene.Frames(3);
                Assert.Same(log, p.GetHoverObject());
                Assert.NotNull(log.GetComponent<LogGrip>());
                Assert.Contains(": pick up the log", Hud.instance.m_hoverName.text);

                scene.Button("Use", true);
                scene.Frames(1);
                // Unity's own equality says true for a destroyed object, so this checks the log
                // was picked up and removed.
                Assert.True(log == null);
                Assert.Equal("troll_log_swing_h", troll.GetCurrentWeapon().m_dropPrefab.name);
                // The carried log is recorded on the troll's ZDO, which is what brings it back
                // later.
                Assert.True(troll.GetComponent<ZNetView>().GetZDO().GetBool("sylero_pb_log"));
                scene.Spawn("Log", new Vector3(0f, 0.5f, 7f));
                scene.Frames(3);
                // A second log offered while one is carried gets a refusal on the hover line
                // instead.
                Assert.Contains(" already carries a log", Hud.instance.m_hoverName.text);
            }
            finally
            {
                p.m_lookPitch = 0f;
            }

            // Loaded again, it gets its log back in place of its punch.
            troll.UnequipItem(troll.GetCurrentWeapon());
            troll.GetInventory().RemoveAll();
            troll.GiveDefaultItems();
            Assert.Equal(new[] { "troll_log_swing_h", "troll_log_swing_v" },
                troll.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
        }

        [Fact]
        public void RD10_StaminaRefillAndRunningDrain()
        {
            using var scene = new Scene();
            Character lox = RiddenLox(scene);
            Sadle sadle = SaddleOf(lox);
            float full = sadle.GetMaxStamina();
            // Treated as fed, which is what lets the saddle refill at all.
            lox.GetComponent<Tameable>().OnConsumedItem(null);

            // A fed mount refills from empty to full in "Stamina refill time" (15 s), a second after it was last used.
            sadle.UseStamina(full);
            // 50 frames are the one-second pause before refilling starts, then 375 frames (7.5 s)
            // are half the 15 s refill, after which it should be a little under half full.
            scene.Frames(50 + 375);
            Assert.InRange(sadle.GetStamina(), full * 0.38f, full * 0.45f);
            // 380 more frames (7.6 s) take it the rest of the way to full.
            scene.Frames(380);
            Assert.Equal(full, sadle.GetStamina(), 1);

            // Running uses "Running stamina" (3 % of it a second).
            Hold(scene, Vector3.forward, 10, run: true);
            float before = sadle.GetStamina();
            Hold(scene, Vector3.forward, 50, run: true);
            // 50 frames of running are one second: exactly 3 % of full gone, e.g. 3 of 100.
            Assert.Equal(before - full * 0.03f, sadle.GetStamina(), 1);
        }

        [Fact]
        public void RD11_WriteTheAttackList()
        {
            string file = Path.Combine(Paths.ConfigPath, "sylero.PackBeasts.attacks.txt");
            // Turning the setting on makes the player's spawn write every creature's riding
            // attacks to a file in the config folder.
            Riding.AttackList.Value = true;
            try
            {
                Player.m_localPlayer.OnSpawned(false);
                string text = File.ReadAllText(file);
                Assert.Contains("Lox", text);
                Assert.Contains("left click: lox_bite", text);
                Assert.Contains("left click: troll_punch", text);
            }
            finally
            {
                Riding.AttackList.Value = false;
                // Off again and the file removed, so no other run finds it.
                File.Delete(file);
            }
        }

        [Fact]
        public void RD12_TheOtherPluginsDogCanBeRidden()
        {
            var harmony = new Harmony(PackBeastsPlugin.Guid);
            MethodInfo fetchUpdate = AccessTools.Method(typeof(FetchAI), nameof(FetchAI.UpdateAI));
            // The dog-looked flag is saved so the finally block can put back whatever the mod
            // itself had set.
            FieldInfo looked = Private("s_dogLooked");
            object lookedBefore = looked.GetValue(null);
            using var scene = new Scene();
            GameObject loader = scene.Keep(new GameObject("GoodestBoy"));
            try
            {
                // Without the plug-in nothing happens.
                looked.SetValue(null, false);
                // With the plug-in reported absent, nothing is patched and the flag stays false,
                // so the next call still looks.
                Riding.HookGoodestBoy(harmony, false);
                Assert.Null(Harmony.GetPatchInfo(fetchUpdate));
                Assert.False((bool)looked.GetValue(null));

                GoodestBoyPlugin plugin = loader.AddComponent<GoodestBoyPlugin>();
                // Entering it in the chainloader's list is what makes the mod see the other plugin
                // as loaded.
                Chainloader.PluginInfos[GoodestBoyPlugin.Guid] = new PluginInfo { Metadata = plugin.Info.Metadata, Instance = plugin };
                Riding.HookGoodestBoy(harmony, true);
                // The hook is a prefix named RideOtherAI on the dog's FetchAI.UpdateAI.
                Assert.Contains(Harmony.GetPatchInfo(fetchUpdate).Prefixes, x => x.PatchMethod.Name == "RideOtherAI");
                Assert.Contains(m_game.Lines, l => l.Contains("GoodestBoy 0.3.7 found after every mod loaded: its dog can be ridden"));

                // The dog: its own fetching mind, told to wait.
                Character dog = scene.Lox(saddled: true);
                FetchAI fetch = dog.gameObject.AddComponent<FetchAI>();
                GoodestBoyWait wait = dog.gameObject.AddComponent<GoodestBoyWait>();
                wait.m_waiting = true;
                scene.Frames(2);
                // A fetch time above zero shows its own fetching mind has run before anyone gets
                // on.
                Assert.True(fetch.m_fetchTime > 0f);

                scene.Ride(dog);
                // Getting on clears the dog's wait order, so the rider can move it.
                Assert.False(wait.IsWaiting());
                float fetched = fetch.m_fetchTime;
                Hold(scene, Vector3.forward, 30);
                // The fetch time stays frozen while the rider steers it forward.
                Assert.Equal(fetched, fetch.m_fetchTime);
                Assert.True(dog.m_moveDir.z > 0.5f);
                Assert.Contains(m_game.Lines, l => l.Contains("Riding GoodestBoy's Lox: its fetching waits"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(GoodestBoyPlugin.Guid);
                // Removes only the patches owned by this mod's Harmony id, leaving any others on
                // that method in place.
                harmony.Unpatch(fetchUpdate, HarmonyPatchType.All, PackBeastsPlugin.Guid);
                looked.SetValue(null, lookedBefore);
                foreach (string name in new[] { "s_waitType", "s_isWaiting", "s_toggleWait" }) Private(name).SetValue(null, null);
            }
        }
            // ------------------------------------------------------------------ rules

        [Theory]
        [InlineData(6f, 100f, 0f, 6f)]
        [InlineData(6f, 100f, 0.5f, 4.5f)]
        [InlineData(6f, 100f, 1f, 3f)]
        [InlineData(6f, 100f, 2f, 3f)]
        [InlineData(-6f, 100f, 0f, 0f)]
        [InlineData(6f, -100f, 0f, 0f)]
        public void StaminaCostIsAShareOfFullStaminaLoweredBySkill(float percent, float max, float skill, float cost)
        {
            // Cost is percent of max, cut by skill and capped at half: skill 0.5 gives 6 × 0.75 =
            // 4.5, skill 1 and 2 both give 3; a negative percent or max costs nothing.
            Assert.Equal(cost, Riding.CostOf(percent, max, skill), 4);
        }

        [Fact]
        public void EachActCostsItsOwnSetting()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            ((Humanoid)lox).GiveDefaultItem(Weapon(scene, "lox_stomp", 6f, 80f));
            Sadle sadle = SaddleOf(lox);
            float full = sadle.GetMaxStamina();
            // The first ability costs a quick attack's 6 %, each later one the heavy 12 %; wait,
            // follow and picking up a log are free.
            var expected = new (int act, float percent)[]
            {
                (Riding.ActJump, 4f), (Riding.ActAttack, 6f), (Riding.ActHeavyAttack, 12f), (Riding.ActThirdAttack, 12f),
                (Riding.ActAbility, 6f), (Riding.ActAbility + 1, 12f), (Riding.ActAbility + 5, 12f),
                (Riding.ActWait, 0f), (Riding.ActFollow, 0f), (Riding.ActLog, 0f),
            };
            foreach (var (act, percent) in expected)
                Assert.Equal(full * percent / 100f, Riding.Cost(sadle, act, 0f), 3);
        }

        [Fact]
        public void RefusedActionsCostNothing()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            Sadle sadle = SaddleOf(lox);
            ZNetView view = lox.GetComponent<ZNetView>();
            ItemDrop.ItemData bite = ((Humanoid)lox).GetCurrentWeapon();
            float asked = Time.time;

            // Nobody on it: an action sent to it is ignored.
            view.InvokeRPC("sylero_pb_mount2", Riding.ActAttack, Vector3.forward, 0f);
            Assert.NotEqual(asked, bite.m_lastAttackTime);

            scene.Ride(lox);
            float full = sadle.GetStamina();
            // A jump in the air doesn't happen and costs nothing.
            Press(scene.Player, jump: true);
            Assert.Equal(full, sadle.GetStamina());
            Assert.Equal(0f, lox.GetComponent<Rigidbody>().linearVelocity.y);

            // The owner checks the cost against its own stamina again (here a rider's game thought it had more).
            sadle.SetStamina(10f);
            // The sender claims 20, but the owner's own 10 is short for the bite, so nothing
            // happens and nothing is charged.
            view.InvokeRPC("sylero_pb_mount2", Riding.ActAttack, Vector3.forward, 20f);
            Assert.NotEqual(asked, bite.m_lastAttackTime);
            Assert.Equal(10f, sadle.GetStamina());
        }

        [Fact]
        public void AbilitiesAreOrderedQuickHeavyFriendOther()
        {
            // Group 0 is attacks, 1 friendly abilities and 2 the rest; within a group the interval
            // orders them and the name breaks ties.
            var items = new (string name, int group, float interval, float strength)[]
            {
                ("shield", 1, 9f, 0f), ("roar", 2, 8f, 0f), ("stomp", 0, 3.5f, 50f), ("bite", 0, 1f, 10f),
                ("heal", 1, 9f, 0f), ("slam", 0, 3f, 40f), ("call", 2, 2f, 0f), ("claw", 0, 1.2f, 12f),
            };
            // Bite (1) and claw (1.2) are split from slam (3) and stomp (3.5) at the 1.8 s gap;
            // heal and shield, both 9 s, go by name.
            var order = Abilities.Order(items, i => i.group, i => i.interval, i => i.strength, i => i.name);
            Assert.Equal(new[] { "bite", "claw", "slam", "stomp", "heal", "shield", "call", "roar" }, order.Select(o => o.Key.name));
            Assert.Equal(new[] { Abilities.Kind.Quick, Abilities.Kind.Quick, Abilities.Kind.Heavy, Abilities.Kind.Heavy,
                Abilities.Kind.Friend, Abilities.Kind.Friend, Abilities.Kind.Other, Abilities.Kind.Other }, order.Select(o => o.Value));
            // Index 9 goes on the 0 key, the one after 9 on the number row.
            Assert.Equal(KeyCode.Alpha0, Abilities.KeyFor(9));
        }

        [Theory]
        [InlineData("1,1.2,3,3.5", 2)]   // cut at the widest gap of half a second or more
        [InlineData("1,2,3", 1)]         // equal gaps: the first one
        [InlineData("1,1.1,1.2", 2)]     // no wide gap: the larger half is quick
        [InlineData("1,1.2,1.4,4", 3)]
        public void QuickAndHeavyAreSplitAtTheWidestGap(string intervals, int quickCount)
        {
            // Gaps worked through: 1,1.2,3,3.5 has gaps 0.2, 1.8, 0.5 and cuts after two;
            // 1,1.2,1.4,4 has 0.2, 0.2, 2.6 and cuts after three.
            var list = intervals.Split(',').Select(float.Parse).ToList();
            Riding.Split(list, i => i, i => 0f, i => i.ToString(), out var quick, out var heavy);
            Assert.Equal(quickCount, quick.Count);
            Assert.Equal(list.Count - quickCount, heavy.Count);
        }

        [Fact]
        public void OneAttackIsOnBothButtons()
        {
            // With one attack there is no gap to cut, so that attack goes on both buttons.
            Riding.Split(new List<string> { "bite" }, i => 2f, i => 0f, i => i, out var quick, out var heavy);
            Assert.Equal(new[] { "bite" }, quick);
            Assert.Equal(new[] { "bite" }, heavy);
        }

        [Fact]
        public void MouseButtonsUseAbilitiesOrTakeTurns()
        {
            using var scene = new Scene();
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            Humanoid h = (Humanoid)lox;
            h.GiveDefaultItem(Weapon(scene, "lox_stomp", 6f, 80f));
            try
            {
                scene.Ride(lox);
                // Two abilities on the mouse: left the first, right the second, and the middle button the last one.
                Press(scene.Player, attack: true);
                Assert.Equal("lox_bite", Riding.NameOf(h.GetCurrentWeapon()));
                // The two slots after attack held with left and right released: that sends the
                // middle button's action, here the stomp.
                scene.Player.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false, false);
                Assert.Equal("lox_stomp", Riding.NameOf(h.GetCurrentWeapon()));

                // Off: each button takes turns between its own attacks, quickest first (left: claw and bite, right: stomp and kick).
                Riding.ThreeOnMouse.Value = false;
                h.GiveDefaultItem(Weapon(scene, "lox_claw", 1.5f, 30f));
                h.GiveDefaultItem(Weapon(scene, "lox_kick", 7f, 90f));
                var used = new List<string>();
                // Three left presses then three right: each button cycles its own pair, starting
                // again from the quickest after the last.
                foreach (bool left in new[] { true, true, true, false, false, false })
                {
                    Press(scene.Player, attack: left, block: !left);
                    used.Add(Riding.NameOf(h.GetCurrentWeapon()));
                }
                Assert.Equal(new[] { "lox_claw", "lox_bite", "lox_claw", "lox_stomp", "lox_kick", "lox_stomp" }, used);
            }
            finally
            {
                Riding.ThreeOnMouse.Value = true;
            }
        }

        [Theory]
        [InlineData(30f, 0f, 0.1f, false, true)]    // a full round on the spot
        [InlineData(30f, 0.2f, 0.1f, false, false)] // turning while it gets somewhere
        [InlineData(30f, 0f, 0.7f, false, false)]   // too slow: the window runs out first
        [InlineData(90f, 0f, 0.1f, true, true)]     // turning back and forth adds up
        public void SpinWatchSeesAFullTurnOnTheSpot(float degrees, float metres, float seconds, bool backAndForth, bool turned)
        {
            var watch = new SpinWatch();
            bool seen = false;
            // Fourteen samples: 30 degrees a step turns 390 degrees in all; 0.2 m a step moves 2.6
            // m, and 0.7 s a step spreads them over 9.1 s, both of which spoil the spin.
            for (int i = 0; i <= 13; i++)
            {
                // Swinging between 0 and 90 degrees adds 90 degrees each step, 1170 in all,
                // counted as turning round.
                float yaw = backAndForth ? (i % 2) * degrees : (i * degrees) % 360f;
                seen |= watch.Turned(yaw, new Vector3(i * metres, 0f, 0f), i * seconds);
            }
            Assert.Equal(turned, seen);
        }

        [Fact]
        public void AWanderingMountThatSpinsStandsUntilSteered()
        {
            using var scene = new Scene();
            Ground(scene);
            Character lox = scene.Lox(saddled: true);
            scene.Frames(2);
            GameObject spot = scene.Keep(new GameObject("spot"));
            lox.GetComponent<MonsterAI>().SetFollowTarget(spot);
            // A zero delay lets it walk on its own the moment the rider stops steering.
            Riding.WanderAfter.Value = 0f;
            try
            {
                // Wander after 0: it walks on its own as soon as it isn't steered.
                spot.transform.position = lox.transform.position + new Vector3(0f, 0f, 8f);
                scene.Ride(lox);
                scene.Frames(2);
                Assert.NotEqual(Vector3.zero, lox.m_moveDir);

                // What it follows circles round it: it turns round on the spot, then stands still.
                for (int i = 0; i < 150; i++)
                {
                    float a = i * 4f * Mathf.Deg2Rad;
                    spot.transform.position = lox.transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 8f;
                    scene.Frames(1);
                }
                Assert.Contains(m_game.Lines, l => l.Contains("turned round on the spot while walking around on its own"));
                Assert.Equal(Vector3.zero, lox.m_moveDir);

                // Steered again, it may walk around again once let go.
                Hold(scene, Vector3.forward, 5);
                Hold(scene, Vector3.zero, 60);
                Assert.NotEqual(Vector3.zero, lox.m_moveDir);
            }
            finally
            {
                Riding.WanderAfter.Value = 30f;
            }
        }

        [Theory]
        [InlineData(0f, 1f, false, 0f, 1f)]     // forward alone is the game's own riding
        [InlineData(1f, 0f, true, 1f, 0f)]      // D: sideways to the right of the look
        [InlineData(0f, -1f, true, 0f, -1f)]    // S: backwards
        [InlineData(-1f, 1f, true, -1f, 1f)]    // A and W: a slant
        [InlineData(0.05f, -0.05f, false, 0f, 0f)]
        public void SteeringSidewaysOrBackIsStrafing(float side, float ahead, bool steers, float x, float z)
        {
            // Input of 0.05 each way counts as none: no steering and a zero direction.
            Assert.Equal(steers, Riding.Steers(side, ahead));
            // The direction is relative to the given look forward, so with forward along z the
            // side input becomes x.
            Vector3 dir = Riding.SteerDir(Vector3.forward, side, ahead);
            Assert.Equal(x, dir.x, 4);
            Assert.Equal(z, dir.z, 4);
        }

        [Theory]
        [InlineData(5f, 3f, 15f)]     // three times its own speed
        [InlineData(20f, 3f, 36f)]    // capped at 36 m/s
        [InlineData(40f, 3f, 40f)]    // never slower than its own
        [InlineData(-5f, 6f, -30f)]   // diving
        [InlineData(5f, 1f, 5f)]      // 1: the game's speed
        public void ClimbAndDiveSpeeds(float own, float factor, float speed)
        {
            // Own speed times the factor, capped at 36 but never below its own: 5 × 3 = 15, 20 × 3
            // = 60 down to 36, and 40 stays 40; a dive of -5 × 6 reaches -30.
            Assert.Equal(speed, Riding.FasterClimbSpeed(own, factor), 3);
        }

        [Fact]
        public void ADiveSlowsNearTheGroundWithSomeRoom()
        {
            // At 20 m/s down it slows below 10.2 m, and once slowed it stays so up to 12.2 m.
            Assert.True(Riding.SlowNearGround(10f, 20f, 0f, false));
            Assert.False(Riding.SlowNearGround(11f, 20f, 0f, false));
            Assert.True(Riding.SlowNearGround(11f, 20f, 0f, true));
            Assert.False(Riding.SlowNearGround(12.5f, 20f, 0f, true));
            // The planned faster dive counts when the real fall is still slow.
            Assert.True(Riding.SlowNearGround(10f, 2f, 20f, false));
            // Full down input tilts the nose 40 degrees down, slowing levels it to 0, and full up
            // input tilts it 20 degrees up.
            Assert.Equal(40f, Riding.TiltTarget(-1f, false, 40f));
            Assert.Equal(0f, Riding.TiltTarget(-1f, true, 40f));
            Assert.Equal(-20f, Riding.TiltTarget(1f, false, 40f));
        }

        [Theory]
        [InlineData(1f, 3f)]
        [InlineData(2f, 4.2f)]
        [InlineData(4f, 6.8f)]
        public void BigFollowersStopFurtherOff(float radius, float room)
        {
            // A radius of 1 keeps the game's 3 m; bodies of 2 m and 4 m stand 4.2 and 6.8 m off.
            Assert.Equal(room, Riding.Room(radius), 4);
        }

        [Theory]
        [InlineData(100f, 15f, 4.621f)]
        [InlineData(100f, 0.5f, 69.31f)]   // under a second counts as one
        [InlineData(-100f, 15f, 0f)]
        public void RefillRateFromTheRefillTime(float max, float seconds, float regen)
        {
            // Under a second counts as one, so 0.5 s gives the same 69.31 as one second, fifteen
            // times the 4.621 of a 15 s refill; a negative max refills nothing.
            Assert.Equal(regen, Riding.RegenFor(max, seconds), 2);
            // Running drains the given percent of max a second, 3 of 100 here, and nothing for a
            // negative max.
            Assert.Equal(max > 0f ? max * 0.03f : 0f, Riding.DrainFor(max, 3f), 4);
        }
}
}
