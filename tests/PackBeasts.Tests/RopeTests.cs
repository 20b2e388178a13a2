using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class RopeTests
    {
        public RopeTests(GameFixture game) { }

        // ----- helpers -----

        private static TieRing Ring(Scene scene, Vector3 at)
        {
            TieRing ring = scene.Spawn(TieRings.PiecePrefab, at).GetComponent<TieRing>();
            scene.Frames(2);
            return ring;
        }

        // Turns the player's eyes to the point, and runs the frames that put the camera there, find what is looked at
        // and show it under the crosshair.
        private static void LookAt(Scene scene, Vector3 target)
        {
            Player p = scene.Player;
            Vector3 dir = (target - p.GetEyePoint()).normalized;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            p.m_lookYaw = Quaternion.LookRotation(flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward);
            p.m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            scene.Frames(3);
        }

        private static void LookAway(Scene scene)
        {
            scene.Player.m_lookYaw = Quaternion.identity;
            scene.Player.m_lookPitch = -80f;
            scene.Frames(3);
        }

        // A press of a game button (E, or Shift+E with alt), as the player presses it.
        private static void Press(Scene scene, bool alt = false)
        {
            if (alt) scene.Button("AltPlace", true);
            scene.Button("Use", true);
            scene.Frames(1);
            scene.Button("Use", false);
            if (alt) scene.Button("AltPlace", false);
            scene.Frames(1);
        }

        private static List<Ropes.Entry> RopesOn(TieRing ring) => Ropes.Read(ring.GetComponent<ZNetView>().GetZDO().GetByteArray(Ropes.KeyRopes));

        private static void LeashKey(Scene scene)
        {
            scene.Key(KeyCode.T, true);
            scene.Frames(1);
            scene.Key(KeyCode.T, false);
            scene.Frames(1);
        }

        private static ZDO PlayerZdo(Scene scene) => scene.Player.GetComponent<ZNetView>().GetZDO();

        private static string IdText(GameObject go)
        {
            ZDOID id = go.GetComponent<ZNetView>().GetZDO().m_uid;
            return id.UserID + ":" + id.ID;
        }

        // A tamed creature on the player's leash: the Leash key on it, with a Leash in the inventory.
        private static LeashLink Lead(Scene scene, Character c)
        {
            scene.Player.GetInventory().AddItem(Leashes.Item, 1);
            LookAt(scene, c.GetCenterPoint());
            LeashKey(scene);
            LeashLink link = c.GetComponent<LeashLink>();
            Assert.Equal(Leashes.ModeLead, link.Mode);
            return link;
        }

        // A small tamed flyer made from the game's Lox: a third of its size, in the air.
        private static Character Flyer(Scene scene, Vector3 at)
        {
            Character c = scene.Spawn("Lox", at).GetComponent<Character>();
            c.GetComponent<Tameable>().Tame();
            c.transform.localScale = Vector3.one * 0.3f;
            c.m_flying = true;
            return c;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // The creature's move direction once it goes somewhere sideways (a drift that finds no spot tries again 2 s later).
        private static Vector3 Drift(Scene scene, Character c)
        {
            for (int i = 0; i < 400 && Flat(c.GetMoveDir()).sqrMagnitude < 1e-6f; i++) scene.Frames(1);
            return c.GetMoveDir();
        }

        private static void Reset(Scene scene)
        {
            Ropes.CarryFrom = null;
            TextInput.instance.Hide();
            scene.Player.m_lookYaw = Quaternion.identity;
            scene.Player.m_lookPitch = 0f;
        }

        // ----- jobs -----

        [Fact]
        public void L9_TieRingPiece()
        {
            using var scene = new Scene();
            try
            {
                // Made from the item stand when the game's prefabs came.
                var piece = PieceManager.Instance.GetPiece(TieRings.PiecePrefab);
                Assert.NotNull(piece);
                Assert.NotNull(piece.PieceConfig.Icon);
                GameObject prefab = ZNetScene.instance.GetPrefab(TieRings.PiecePrefab);
                Assert.NotNull(prefab.GetComponent<TieRing>());
                Assert.Null(prefab.GetComponentInChildren<ItemStand>(true));
                Assert.NotNull(prefab.transform.Find(TieRings.MountName));
                Assert.NotNull(prefab.transform.Find(TieRings.RingName));

                TieRing ring = Ring(scene, new Vector3(0f, 1f, 2f));
                Assert.NotEqual(0L, ring.Uid);
                Assert.True(Vector3.Distance(new Vector3(0f, 1f, 2f) + TieRings.RopeLocal, ring.RopePoint) < 1e-4f);
                Assert.Equal(ring.RopePoint, TieRings.AnchorOf(ring.Id, Vector3.zero));

                // E on it asks for the length; typed in, it is kept on the ring.
                LookAt(scene, ring.RopePoint);
                Assert.Contains("Rope: 5 m", ring.GetHoverText());
                Press(scene);
                Assert.True(TextInput.IsVisible());
                Assert.Same(ring, TextInput.instance.m_queuedSign);
                TextInput.instance.Enter("2,5 m");
                Assert.Equal(2.5f, ring.GetComponent<ZNetView>().GetZDO().GetFloat(TieRings.KeyLength));
                Assert.Contains("Rope: 2.5 m", ring.GetHoverText());

                // Up to four ropes start from it (here four hanging ones); a fifth isn't given.
                for (int i = 0; i < Ropes.MaxPerRing; i++)
                {
                    LookAt(scene, ring.RopePoint);
                    Press(scene, alt: true);
                    LookAway(scene);
                    Press(scene, alt: true);
                }
                Assert.Equal(4, RopesOn(ring).Count);
                Assert.All(RopesOn(ring), e => Assert.Equal(2.5f, e.Length));
                LookAt(scene, ring.RopePoint);
                Assert.Contains("4 ropes start from this ring", ring.GetHoverText());
                Press(scene, alt: true);
                Assert.Null(Ropes.CarryFrom);
                Assert.Equal("4 ropes start from this ring already", MessageHud.instance.m_lastText);
            }
            finally { Reset(scene); }
        }

        [Fact]
        public void L10_RopesBetweenRings()
        {
            using var scene = new Scene();
            try
            {
                TieRing a = Ring(scene, new Vector3(-1f, 1f, 3f));
                TieRing b = Ring(scene, new Vector3(2f, 1f, 3f));

                // Shift+E on one ring takes a rope; Shift+E on the other strings it.
                LookAt(scene, a.RopePoint);
                Press(scene, alt: true);
                Assert.Same(a, Ropes.CarryFrom);
                LookAt(scene, b.RopePoint);
                Press(scene, alt: true);
                Assert.Null(Ropes.CarryFrom);
                Ropes.Entry strung = Assert.Single(RopesOn(a));
                Assert.True(strung.Strung);
                Assert.Equal(b.Uid, strung.Other);

                // Taken again and let go looking at nothing: it hangs from the ring.
                LookAt(scene, a.RopePoint);
                Press(scene, alt: true);
                LookAway(scene);
                Press(scene, alt: true);
                Assert.Equal(2, RopesOn(a).Count);
                Assert.True(RopesOn(a)[1].Hanging);

                // Taken once more, and Use held looking at nothing: let go, back on its ring.
                LookAt(scene, a.RopePoint);
                Press(scene, alt: true);
                Assert.Same(a, Ropes.CarryFrom);
                Assert.Contains(UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), l => l.enabled && l.transform.parent?.name == "sylero_rope_carry");
                LookAway(scene);
                scene.Button("Use", true);
                scene.Frames(40);
                scene.Button("Use", false);
                Assert.Null(Ropes.CarryFrom);
                Assert.Equal(2, RopesOn(a).Count);

                // The hanging rope: E sets its length, Shift+E takes it down.
                scene.Frames(2);
                RopePart hanging = UnityEngine.Object.FindObjectsByType<RopePart>(FindObjectsSortMode.None).Single(r => r.View.From == a && r.View.Index == 1);
                LookAt(scene, hanging.GetComponentInChildren<Collider>().bounds.center);
                Assert.Contains("Take the rope down", hanging.GetHoverText());
                Press(scene);
                Assert.Same(hanging, TextInput.instance.m_queuedSign);
                TextInput.instance.Enter("4");
                Assert.Equal(4f, RopesOn(a)[1].Length);
                scene.Frames(2);
                hanging = UnityEngine.Object.FindObjectsByType<RopePart>(FindObjectsSortMode.None).Single(r => r.View.From == a && r.View.Index == 1);
                LookAt(scene, hanging.GetComponentInChildren<Collider>().bounds.center);
                Press(scene, alt: true);
                Assert.True(Assert.Single(RopesOn(a)).Strung);

                // A ring just loaded, strung to a ring that isn't found: it waits out the world's settling, then hangs free.
                TieRing c = Ring(scene, new Vector3(0f, 1f, 6f));
                c.GetComponent<ZNetView>().GetZDO().Set(Ropes.KeyRopes, Ropes.Write(new List<Ropes.Entry> { new Ropes.Entry { Other = 99L, Strung = true, Point = new Vector3(0f, 1f, 60f), Length = 5f, Id = 1 } }));
                scene.Frames(400);
                Assert.True(Assert.Single(RopesOn(c)).Strung);
                scene.Frames(500);
                Assert.True(Assert.Single(RopesOn(c)).Hanging);
            }
            finally { Reset(scene); }
        }

        [Fact]
        public void L11_ThingsOnRopes()
        {
            using var scene = new Scene();
            try
            {
                TieRing ring = Ring(scene, new Vector3(0f, 3f, 3f));
                GameObject chest = scene.Spawn("piece_chest_wood", new Vector3(1f, 0f, 3f));
                GameObject copper = scene.Spawn("Copper", new Vector3(-1f, 0.1f, 2f));
                scene.Frames(1);
                Assert.False(chest.GetComponent<WearNTear>().HaveSupport());

                // Carrying a rope, Shift+E on a piece ties it: the rope holds it up.
                LookAt(scene, ring.RopePoint);
                Press(scene, alt: true);
                LookAt(scene, chest.transform.position + Vector3.up * 0.5f);
                Press(scene, alt: true);
                Assert.Null(Ropes.CarryFrom);
                long tag = chest.GetComponent<ZNetView>().GetZDO().GetLong(RopeThings.KeyThing);
                Ropes.Entry held = Assert.Single(RopesOn(ring));
                Assert.NotEqual(0L, tag);
                Assert.Equal(tag, held.Thing);
                Assert.Equal(RopeThings.KindPiece, held.Kind);
                scene.Frames(5);
                Assert.Same(chest.GetComponent<TiedThing>(), TiedThing.ByTag(tag));
                chest.GetComponent<WearNTear>().ClearCachedSupport();
                Assert.True(chest.GetComponent<WearNTear>().HaveSupport());

                // The Leash key on an item while carrying a rope ties it too.
                LookAt(scene, ring.RopePoint);
                Press(scene, alt: true);
                LookAt(scene, copper.transform.position + Vector3.up * 0.1f);
                LeashKey(scene);
                Assert.Null(Ropes.CarryFrom);
                Assert.Equal(2, RopesOn(ring).Count);
                Assert.Equal(RopeThings.KindLoose, RopesOn(ring)[1].Kind);
                Assert.Null(copper.GetComponent<DraggedThing>());
            }
            finally { Reset(scene); }
        }

        [Fact]
        public void L12_RopeTipsByTheCrosshair()
        {
            using var scene = new Scene();
            TMPro.TMP_Text hover = Hud.instance.m_hoverName;
            try
            {
                TieRing ring = Ring(scene, new Vector3(0f, 2f, 3f));
                GameObject copper = scene.Spawn("Copper", new Vector3(-1f, 0.1f, 2f));
                LookAt(scene, ring.RopePoint);
                Assert.DoesNotContain("Let the rope hang", hover.text);
                Press(scene, alt: true);

                LookAway(scene);
                Assert.Contains("Let the rope hang from its ring", hover.text);
                Assert.Contains("Let go of it (back to its ring)", hover.text);
                LookAt(scene, copper.transform.position + Vector3.up * 0.1f);
                Assert.StartsWith(copper.GetComponent<ItemDrop>().GetHoverText() + "\n", hover.text);
                Assert.Contains("Tie the rope to", hover.text);
            }
            finally { Reset(scene); }
        }

        [Fact]
        public void L13_DragThingsOnTheLeashRope()
        {
            using var scene = new Scene();
            ItemDrop.ItemData leash = null;
            GameObject other = scene.Keep(new GameObject("OtherPlayer"));
            try
            {
                scene.Player.GetInventory().AddItem(Leashes.Item, 1);
                leash = scene.Player.GetInventory().GetAllItems().Single(Leashes.IsLeashItem);
                GameObject copper = scene.Spawn("Copper", new Vector3(0f, 0.1f, 2f));
                Vector3 aimed = copper.transform.position + new Vector3(0.1f, 0.1f, -0.15f);

                // The Leash key at an item takes it, on the spot aimed at; the player's ZDO tells others.
                LookAt(scene, aimed);
                LeashKey(scene);
                DraggedThing dragged = copper.GetComponent<DraggedThing>();
                Assert.True(dragged.Active);
                Assert.Equal(scene.Player.GetPlayerID(), dragged.DraggerId);
                Assert.Equal(IdText(copper), PlayerZdo(scene).GetString(Drags.KeyDrags));
                Vector3 spot = DragPoints.Decode(PlayerZdo(scene).GetString(Drags.KeySpots)).Values.Single();
                Assert.True(Vector3.Distance(copper.transform.TransformPoint(spot), aimed) < 0.05f);

                // The key again on it lets go.
                LeashKey(scene);
                Assert.Null(copper.GetComponent<DraggedThing>());
                Assert.Equal("", PlayerZdo(scene).GetString(Drags.KeyDrags));

                // Taken with Rope where you aim off: no spot; the Let go key held lets go.
                Drags.AtAim.Value = false;
                LeashKey(scene);
                Assert.True(copper.GetComponent<DraggedThing>().Active);
                Assert.Equal("", PlayerZdo(scene).GetString(Drags.KeySpots));
                scene.Key(KeyCode.LeftControl, true);
                scene.Frames(25);
                scene.Key(KeyCode.LeftControl, false);
                Assert.Null(copper.GetComponent<DraggedThing>());

                // Another player's drag, read from their ZDO, is built here, and let go once it's gone from there.
                other.AddComponent<ZNetView>();
                Player them = other.AddComponent<Player>();
                them.m_playerID = 4242L;
                other.GetComponent<ZNetView>().GetZDO().Set(Drags.KeyDrags, IdText(copper));
                scene.Frames(15);
                Assert.Equal(4242L, copper.GetComponent<DraggedThing>().DraggerId);
                other.GetComponent<ZNetView>().GetZDO().Set(Drags.KeyDrags, "");
                scene.Frames(80);
                Assert.Null(copper.GetComponent<DraggedThing>());

                // A piece tumbles as a loose body on the rope, and is a piece again once it settled after the let-go. With
                // Dragged pieces tumble off, it slides after the hand, never more than 16 cm a step, until the rope is slack
                // (the rope goes on its top, as aiming is off).
                GameObject chest = scene.Spawn("piece_chest_wood", new Vector3(0f, 0f, 4.5f));
                LookAt(scene, chest.transform.position + Vector3.up * 0.5f);
                LeashKey(scene);
                scene.Frames(2);
                Assert.False(chest.GetComponent<Rigidbody>().isKinematic);
                LeashKey(scene);
                scene.Frames(30);
                Assert.Null(chest.GetComponent<Rigidbody>());
                Assert.Null(chest.GetComponent<DraggedThing>());

                Drags.PiecePhysics.Value = false;
                scene.Key(KeyCode.T, true);
                var steps = new List<float>();
                for (int i = 0; i < 30; i++)
                {
                    float z = chest.transform.position.z;
                    scene.Frames(1);
                    scene.Key(KeyCode.T, false);
                    steps.Add(z - chest.transform.position.z);
                }
                Assert.Null(chest.GetComponent<Rigidbody>());
                Assert.All(steps, d => Assert.InRange(d, -1e-4f, 0.16f + 1e-4f));
                Assert.Equal(2f, steps.Sum(), 3);
                Assert.Equal(Drags.RopeLength, chest.GetComponent<DraggedThing>().AttachPoint.z - Drags.HandOf(scene.Player).z, 3);
                Assert.Equal(chest.transform.position, chest.GetComponent<ZNetView>().GetZDO().GetPosition());

                // Let go, it stays where it slid to.
                Vector3 at = chest.transform.position;
                scene.Key(KeyCode.LeftControl, true);
                scene.Frames(25);
                scene.Key(KeyCode.LeftControl, false);
                Assert.Null(chest.GetComponent<DraggedThing>());
                Assert.Equal(at, chest.transform.position);

                // Two dragged at once (a Leash for each), the chest first. Their area loads again with "Drag building
                // pieces" turned off meanwhile: the sync lets go of the chest and, in the same pass, ties the rope to the
                // copper's new copy.
                scene.Player.GetInventory().AddItem(Leashes.Item, 1);
                GameObject box = scene.Spawn("piece_chest_wood", new Vector3(-1.5f, 0f, 3f));
                GameObject bar = scene.Spawn("Copper", new Vector3(1.5f, 0.1f, 2f));
                LookAt(scene, box.transform.position + Vector3.up * 0.5f);
                LeashKey(scene);
                LookAt(scene, bar.transform.position);
                LeashKey(scene);
                Assert.Equal(IdText(box) + "," + IdText(bar), PlayerZdo(scene).GetString(Drags.KeyDrags));
                Drags.PiecesToo.Value = false;
                ZDO boxZdo = box.GetComponent<ZNetView>().GetZDO(), barZdo = bar.GetComponent<ZNetView>().GetZDO();
                UnityEngine.Object.Destroy(box);
                UnityEngine.Object.Destroy(bar);
                box = scene.Keep(ZNetScene.instance.Load(boxZdo));
                bar = scene.Keep(ZNetScene.instance.Load(barZdo));
                for (int i = 0; i < 20 && PlayerZdo(scene).GetString(Drags.KeyDrags) != IdText(bar); i++) scene.Frames(1);
                Assert.Equal(IdText(bar), PlayerZdo(scene).GetString(Drags.KeyDrags));
                Assert.Null(box.GetComponent<DraggedThing>());
                Assert.True(bar.GetComponent<DraggedThing>().Active);
            }
            finally
            {
                Drags.PiecesToo.Value = true;
                Drags.LetGoAll(scene.Player, "the test is over");
                Drags.AtAim.Value = true;
                Drags.PiecePhysics.Value = true;
                if (leash != null) scene.Player.GetInventory().RemoveItem(leash);
                Reset(scene);
            }
        }

        [Fact]
        public void L14_FlyersMoveOnTheRope()
        {
            using var scene = new Scene();
            try
            {
                TieRing ring = Ring(scene, new Vector3(-3f, 2f, 4f));
                // Led, below the hand and facing it: the game's Follow leaves it still, and after a moment on the lead
                // it drifts, slowly (a share of its flying speed).
                Character bird = Flyer(scene, new Vector3(2f, -1.5f, 0f));
                bird.transform.rotation = Quaternion.LookRotation(Vector3.left);
                LeashLink link = Lead(scene, bird);
                scene.Frames(60);
                Assert.Equal(Vector3.zero, bird.GetMoveDir());
                Vector3 led = Drift(scene, bird);
                Assert.InRange(Flat(led).magnitude, 0.01f, RopeFlyRules.DriftSpeed / bird.m_flySlowSpeed + 1e-4f);
                Assert.False(bird.m_run);

                // Tied to the ring and out at 4 m on its 5 m rope, past the drift's reach: it drifts back in.
                LookAt(scene, ring.RopePoint);
                LeashKey(scene);
                Assert.Equal(Leashes.ModeTied, link.Mode);
                Vector3 anchor = ring.RopePoint;
                bird.transform.position = anchor + Vector3.right * 4f - (link.Collar() - bird.transform.position);
                Vector3 tied = Drift(scene, bird);
                Assert.InRange(Flat(tied).magnitude, 0.01f, RopeFlyRules.AcrossMost);
                Assert.True(Vector3.Dot(Flat(tied), Flat(anchor - link.Collar())) > 0f, "drifts " + tied + " from " + link.Collar());
            }
            finally { Reset(scene); }
        }

        [Fact]
        public void L15_TiedCreaturesStayWithinTheRope()
        {
            using var scene = new Scene();
            try
            {
                // A ring at the height of a lox's neck, its rope set to 3.5 m; a lox tied to it (the ring looked at in first
                // person, so the lox beside the player isn't in the way).
                Vector3 anchor = new Vector3(0f, 2.6f, 4f);
                TieRing ring = Ring(scene, anchor - TieRings.RopeLocal);
                LookAt(scene, ring.RopePoint);
                Press(scene);
                TextInput.instance.Enter("3.5");
                Assert.Equal(3.5f, ring.Length);
                Character lox = scene.Spawn("Lox", new Vector3(-1.3f, 0f, -1.3f)).GetComponent<Character>();
                lox.GetComponent<Tameable>().Tame();
                LeashLink link = Lead(scene, lox);
                GameCamera.instance.m_distance = 0f;
                LookAt(scene, ring.RopePoint);
                LeashKey(scene);
                Assert.Equal(Leashes.ModeTied, link.Mode);
                MonsterAI ai = lox.GetComponent<MonsterAI>();
                GameObject food = scene.Spawn("Copper", Vector3.zero);
                ai.m_consumeItems.Add(food.GetComponent<ItemDrop>());

                // Food out of its reach: it walks to the spot inside the rope that's towards the food, not to the food.
                lox.transform.position = anchor + new Vector3(0f, -2.6f, -2f);
                food.transform.position = anchor + new Vector3(4f, -2.6f, -1f);
                scene.Frames(3);
                float neckAhead = Flat(link.Collar() - lox.transform.position).magnitude;
                Vector3 inside = anchor + Flat(food.transform.position - anchor).normalized * (3.5f - RopeReach.Margin - neckAhead);
                Vector3 want = Flat(inside - lox.transform.position).normalized;
                Assert.True(Vector3.Distance(want, lox.GetMoveDir()) < 0.01f, lox.GetMoveDir() + " wanted " + want);

                // At the end of its rope, facing out, food it can reach from there ahead and to the side: the outward part of
                // its step is taken off, and it walks along the edge.
                lox.transform.position = anchor + new Vector3(0f, -2.6f, 2f);
                lox.transform.rotation = Quaternion.identity;
                lox.SetLookDir(Vector3.forward);
                food.transform.position = lox.transform.position + new Vector3(Mathf.Sin(60f * Mathf.Deg2Rad), 0f, 0.5f) * 2.1f;
                scene.Frames(1);
                Assert.True(Vector3.Distance(new Vector3(Mathf.Sin(60f * Mathf.Deg2Rad), 0f, 0f), lox.GetMoveDir()) < 0.01f, lox.GetMoveDir().ToString());
            }
            finally
            {
                GameCamera.instance.m_distance = 4f;
                Reset(scene);
            }
        }

        // ----- the rules under them -----

        [Fact]
        public void Ropes_WriteAndReadBack()
        {
            var strung = new Ropes.Entry { Other = 77L, Strung = true, Point = new Vector3(1f, 2f, 3f), Length = 6.5f, Id = 3 };
            var loose = new Ropes.Entry { Loose = true, Point = new Vector3(-1f, 0f, 4f), Length = 2f, Id = 5 };
            var holding = new Ropes.Entry { Point = new Vector3(0f, 1f, 0f), Length = 1.5f, Id = 6, Thing = 99L, Attach = new Vector3(0f, 0.4f, 0f), Kind = RopeThings.KindPiece };

            // Without a thing on any rope: version 3, 32 bytes a rope; with one, version 4 and the thing fields on every rope.
            byte[] plain = Ropes.Write(new List<Ropes.Entry> { strung, loose });
            Assert.Equal(3, BitConverter.ToInt32(plain, 0));
            Assert.Equal(8 + 2 * 32, plain.Length);
            Assert.Equal(new[] { strung, loose }, Ropes.Read(plain));
            byte[] things = Ropes.Write(new List<Ropes.Entry> { strung, holding });
            Assert.Equal(4, BitConverter.ToInt32(things, 0));
            Assert.Equal(8 + 2 * 56, things.Length);
            Assert.Equal(new[] { strung, holding }, Ropes.Read(things));
            Assert.Empty(Ropes.Read(Ropes.Write(new List<Ropes.Entry>())));
        }

        [Fact]
        public void Ropes_ReadOldVersionsAndBadData()
        {
            // Version 1: the other ring as a ZDOID (none = a loose end), numbered in order; version 2 adds the number.
            var v1 = new ZPackage();
            v1.Write(1); v1.Write(2);
            v1.Write(new ZDOID(5L, 9u)); v1.Write(new Vector3(1f, 1f, 1f)); v1.Write(3f);
            v1.Write(ZDOID.None); v1.Write(new Vector3(2f, 2f, 2f)); v1.Write(4f);
            List<Ropes.Entry> old = Ropes.Read(v1.GetArray());
            Assert.Equal(2, old.Count);
            Assert.True(old[0].Strung && !old[0].Loose && old[0].Id == 1 && old[0].Length == 3f);
            Assert.True(!old[1].Strung && old[1].Loose && old[1].Id == 2 && old[1].Point == new Vector3(2f, 2f, 2f));
            var v2 = new ZPackage();
            v2.Write(2); v2.Write(1);
            v2.Write(ZDOID.None); v2.Write(Vector3.zero); v2.Write(2f); v2.Write(7);
            Assert.Equal(7, Assert.Single(Ropes.Read(v2.GetArray())).Id);

            // Ropes without a length are left out, the ones after them still read; a cut-off blob gives what came before the cut.
            var list = new List<Ropes.Entry>
            {
                new Ropes.Entry { Length = 0f, Id = 1 }, new Ropes.Entry { Length = float.NaN, Id = 2 },
                new Ropes.Entry { Length = -1f, Id = 3 }, new Ropes.Entry { Length = 2f, Id = 4 }, new Ropes.Entry { Length = 3f, Id = 5 },
            };
            byte[] data = Ropes.Write(list);
            Assert.Equal(new[] { 4, 5 }, Ropes.Read(data).Select(e => e.Id));
            Assert.Equal(new[] { 4 }, Ropes.Read(data.Take(data.Length - 10).ToArray()).Select(e => e.Id));

            // Nothing, too short, or a version it doesn't know: no ropes.
            Assert.Empty(Ropes.Read(null));
            Assert.Empty(Ropes.Read(new byte[] { 3, 0, 0, 0 }));
            var v9 = new ZPackage();
            v9.Write(9); v9.Write(1); v9.Write(0L); v9.Write(0); v9.Write(Vector3.zero); v9.Write(2f); v9.Write(1);
            Assert.Empty(Ropes.Read(v9.GetArray()));
        }

        [Theory]
        [InlineData(5f, 3f)]      // 60 percent of the rope
        [InlineData(1f, 0.4f)]    // kept 0.6 m short of its end
        [InlineData(1.5f, 0.9f)]  // where the two meet
        [InlineData(0f, 0f)]
        [InlineData(-2f, 0f)]
        public void RopeFlyRules_Reach(float length, float reach)
        {
            Assert.Equal(reach, RopeFlyRules.Reach(length), 4);
        }

        [Fact]
        public void RopeFlyRules_SpotsWithinTheRope()
        {
            Vector3 anchor = new Vector3(0f, 10f, 0f);
            // Lift: the flyer's own least height, held between 0.8 and 3 m.
            Assert.Equal(RopeFlyRules.LiftLeast, RopeFlyRules.Lift(0.2f));
            Assert.Equal(2f, RopeFlyRules.Lift(2f));
            Assert.Equal(3f, RopeFlyRules.Lift(9f));

            // Raised to the lift over the floor where the rope allows it, else to at least LiftLeast; never lowered.
            Assert.Equal(12f, RopeFlyRules.OverFloor(new Vector3(1f, 10.3f, 0f), 10f, 2f, Vector3.zero, anchor, 3f, false), 4);
            Assert.Equal(10.8f, RopeFlyRules.OverFloor(new Vector3(1f, 10.3f, 0f), 10f, 2f, Vector3.zero, anchor + Vector3.down * 3f, 1.5f, false), 4);
            Assert.Equal(12.5f, RopeFlyRules.OverFloor(new Vector3(1f, 12.5f, 0f), 10f, 2f, Vector3.zero, anchor, 0.1f, false), 4);

            // The span from neck to tie; flat up, a neck below the tie counts only its level distance.
            Assert.Equal(5f, RopeFlyRules.RopeSpan(anchor + new Vector3(3f, -4f, 0f), anchor, false), 4);
            Assert.Equal(3f, RopeFlyRules.RopeSpan(anchor + new Vector3(3f, -4f, 0f), anchor, true), 4);
            Assert.Equal(5f, RopeFlyRules.RopeSpan(anchor + new Vector3(3f, 4f, 0f), anchor, true), 4);

            // Pulled in to the reach (the neck, not the body), flat up only across the level.
            Vector3 neck = new Vector3(0f, 1f, 0f);
            Vector3 body = anchor + new Vector3(6f, 8f, 0f) - neck;
            Assert.True(Vector3.Distance(anchor + new Vector3(3f, 4f, 0f) - neck, RopeFlyRules.IntoReach(body, neck, anchor, 5f, false)) < 1e-4f);
            body = anchor + new Vector3(6f, -8f, 0f) - neck;
            Assert.True(Vector3.Distance(anchor + new Vector3(5f, -8f, 0f) - neck, RopeFlyRules.IntoReach(body, neck, anchor, 5f, true)) < 1e-4f);
            Vector3 within = anchor + new Vector3(1f, 1f, 0f);
            Assert.Equal(within, RopeFlyRules.IntoReach(within, neck, anchor, 5f, false));
            Assert.Equal(anchor - neck, RopeFlyRules.IntoReach(anchor - neck, neck, anchor, 0f, false));

            // Near the one holding the rope: inside the room seen less 0.3 m, but not on top of them.
            Vector3 holder = Vector3.zero;
            Assert.True(RopeFlyRules.NearHolder(new Vector3(2f, 0f, 0f), holder, 3f, 0.5f));
            Assert.False(RopeFlyRules.NearHolder(new Vector3(2.8f, 0f, 0f), holder, 3f, 0.5f));
            Assert.False(RopeFlyRules.NearHolder(new Vector3(1.2f, 1f, 0f), holder, 3f, 0.5f));
        }

        [Fact]
        public void RopeFlyRules_DriftDirection()
        {
            // Across at 1 m/s as a share of its own speed; never under TurnLeast while further than TurnFrom, never over AcrossMost.
            Assert.True(Vector3.Distance(new Vector3(0.15f, 0f, 0.2f), RopeFlyRules.DriftDir(new Vector3(3f, 0f, 4f), 4f, 0f)) < 1e-4f);
            Assert.Equal(RopeFlyRules.TurnLeast, RopeFlyRules.DriftDir(new Vector3(5f, 0f, 0f), 20f, 0f).x, 4);
            Assert.Equal(0.02f, RopeFlyRules.DriftDir(new Vector3(0.4f, 0f, 0f), 20f, 0f).x, 4);
            Assert.Equal(RopeFlyRules.AcrossMost, RopeFlyRules.DriftDir(new Vector3(5f, 0f, 0f), 1f, 0f).x, 4);

            // Climbing is held to what the sideways share allows: StillMost when still, PitchMost of it when moving.
            Assert.Equal(RopeFlyRules.StillMost, RopeFlyRules.DriftDir(new Vector3(0f, 2f, 0f), 4f, 0f).y, 4);
            Assert.Equal(-RopeFlyRules.StillMost, RopeFlyRules.DriftDir(new Vector3(0f, -2f, 0f), 4f, 0f).y, 4);
            Assert.Equal(RopeFlyRules.PitchMost * 0.25f, RopeFlyRules.DriftDir(new Vector3(3f, 2f, 4f), 4f, 0f).y, 4);
            Assert.Equal(0.05f / 4f, RopeFlyRules.DriftDir(new Vector3(0f, 0f, 0f), 4f, 0.05f).y, 4);
            Assert.Equal(Vector3.zero, RopeFlyRules.DriftDir(new Vector3(3f, 2f, 4f), 0f, 0f));
            Assert.Equal(Vector3.zero, RopeFlyRules.DriftDir(new Vector3(3f, 2f, 4f), float.NaN, 0f));

            // The stopping bob: BobHeight up and down, its speed the derivative.
            Assert.Equal(RopeFlyRules.BobHeight * 2f * Mathf.PI / 3f, RopeFlyRules.BobSpeed(0f, 3f, 0f), 4);
            Assert.Equal(0f, RopeFlyRules.BobSpeed(0.75f, 3f, 0f), 4);
            Assert.Equal(0f, RopeFlyRules.BobSpeed(1f, 0f, 0f));
        }

        [Fact]
        public void DragPoints_EncodeAndDecode()
        {
            var a = new ZDOID(7L, 1u);
            var b = new ZDOID(7L, 2u);
            var c = new ZDOID(-8L, 3u);
            var spots = new Dictionary<ZDOID, Vector3>
            {
                [c] = new Vector3(0.1f, -0.0001f, 64f),
                [a] = new Vector3(1.23456f, -0.5f, 0f),
                [b] = new Vector3(65f, 0f, 0f),           // too far to be a spot on a thing: left out
                [new ZDOID(9L, 9u)] = Vector3.one,       // not dragged: left out
            };
            string text = DragPoints.Encode(new List<ZDOID> { a, b, c }, spots);
            Assert.Equal("7:1:1.235:-0.5:0,-8:3:0.1:0:64", text);
            Dictionary<ZDOID, Vector3> back = DragPoints.Decode(text);
            Assert.Equal(new[] { a, c }, back.Keys.OrderBy(k => k.ID));
            Assert.Equal(new Vector3(1.235f, -0.5f, 0f), back[a]);
            Assert.Equal(new Vector3(0.1f, 0f, 64f), back[c]);
            Assert.Equal("", DragPoints.Encode(new List<ZDOID>(), spots));
            Assert.Equal("", DragPoints.Encode(new List<ZDOID> { a }, new Dictionary<ZDOID, Vector3>()));

            // Bad entries are dropped one by one; an id given twice keeps the last.
            back = DragPoints.Decode("7:1:1:2:3,junk,7:2:1:2,7:3:x:0:0,7:4:NaN:0:0,7:5:0:Infinity:0,7:6:0:0:64.5,1.5:7:0:0:0,7:-1:0:0:0,7:1:4:5:6");
            Assert.Equal(new Vector3(4f, 5f, 6f), Assert.Single(back).Value);
            Assert.Empty(DragPoints.Decode(""));
            Assert.Empty(DragPoints.Decode(null));
        }

        [Theory]
        [InlineData(3f, 4f, 2.5f, true, 1.5f, 2f)]     // pulled in along the line from the tie, its height kept
        [InlineData(1f, 1f, 2.5f, false, 1f, 1f)]      // inside: left alone
        [InlineData(0f, 2.5f, 2.5f, false, 0f, 2.5f)]  // on the edge: left alone
        [InlineData(0f, 3f, 0f, true, 0f, 0f)]         // no room at all: to the tie
        [InlineData(0f, 3f, -1f, true, 0f, 0f)]
        public void RopeReach_KeepInTheRope(float x, float z, float radius, bool moved, float wantX, float wantZ)
        {
            Vector3 anchor = new Vector3(10f, 5f, 10f);
            Vector3 point = anchor + new Vector3(x, -4f, z);
            Assert.Equal(moved, RopeReach.KeepIn(anchor, radius, ref point));
            Assert.True(Vector3.Distance(anchor + new Vector3(wantX, -4f, wantZ), point) < 1e-4f, point.ToString());
        }

        [Fact]
        public void RopeReach_HowFarItWalks()
        {
            // The spot radius: the rope across the ground less the margin and the neck's lead; a rope lifted too steep leaves none.
            Assert.Equal(4f - RopeReach.Margin - 1f, RopeReach.SpotRadius(5f, 3f, 1f), 4);
            Assert.Equal(5f - RopeReach.Margin, RopeReach.SpotRadius(5f, 0f, -1f), 4);
            Assert.Equal(0f, RopeReach.SpotRadius(5f, 6f, 0f));
            Assert.Equal(0f, RopeReach.SpotRadius(2f, 0f, 3f));

            // Food: reached from the feet at the rope's end plus the eating distance (at least 0.5 m).
            float feet = RopeReach.FoodFeet(5.25f, 3f, 1f);
            Assert.Equal(3f, feet, 4);
            Assert.True(RopeReach.FoodInReach(4.9f, feet, 2f));
            Assert.False(RopeReach.FoodInReach(5f, feet, 2f));
            Assert.True(RopeReach.FoodInReach(3.4f, feet, 0f));
            Assert.False(RopeReach.FoodInReach(float.NaN, feet, 2f));

            // At the end of the rope within Edge of its length.
            Assert.True(RopeReach.AtEnd(4.75f, 5f));
            Assert.False(RopeReach.AtEnd(4.7f, 5f));
            Assert.False(RopeReach.AtEnd(float.NaN, 5f));
            Assert.False(RopeReach.AtEnd(1f, 0f));
        }

        [Fact]
        public void RopeReach_NoStepOutward()
        {
            Vector3 anchor = new Vector3(0f, 3f, 0f);
            Vector3 neck = new Vector3(0f, 2f, 4f);     // out along +z

            // Half outward: the sideways half is kept, with the step's own height.
            Vector3 dir = new Vector3(0.6f, 0.1f, 0.8f);
            Assert.True(RopeReach.NoOutward(neck, anchor, dir, out Vector3 kept, out Vector3 outward, out float share));
            Assert.True(Vector3.Distance(new Vector3(0.6f, 0.1f, 0f), kept) < 1e-4f);
            Assert.Equal(Vector3.forward, outward);
            Assert.Equal(0.6f, share, 4);
            // Sideways or back in, straight up, or right over the tie: nothing to take off.
            Assert.False(RopeReach.NoOutward(neck, anchor, new Vector3(1f, 0f, 0f), out _, out _, out _));
            Assert.False(RopeReach.NoOutward(neck, anchor, new Vector3(0.5f, 0f, -1f), out _, out _, out _));
            Assert.False(RopeReach.NoOutward(neck, anchor, Vector3.up, out _, out _, out _));
            Assert.False(RopeReach.NoOutward(new Vector3(0f, 1f, 0f), anchor, dir, out _, out _, out _));

            // The move left behind loses its outward part too; standing keeps only its height.
            Assert.Equal(new Vector3(0.6f, 0.2f, 0f), RopeReach.TakeOff(new Vector3(0.6f, 0.2f, 0.8f), Vector3.forward, false));
            Assert.Equal(new Vector3(0.6f, 0.2f, -0.8f), RopeReach.TakeOff(new Vector3(0.6f, 0.2f, -0.8f), Vector3.forward, false));
            Assert.Equal(new Vector3(0f, 0.2f, 0f), RopeReach.TakeOff(new Vector3(0.6f, 0.2f, 0.8f), Vector3.forward, true));
        }
    }
}
