using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace PackBeasts
{
    /// Dragging things on a Leash's rope. Look at a dropped item, a cart, a boat, a log or, where a ward allows it, a
    /// building piece up to <see cref="LargestPiece"/> m across, and press the Leash key: your rope goes on it and you
    /// drag it behind you, up to <see cref="Length"/> metres from your hand. You can drag one thing for each Leash you carry.
    /// Press the Leash key on it again, or hold the let-go key (<see cref="LetGoKey"/>) a moment, to let go. It also
    /// slips off when it gets stuck more than <see cref="SlipPast"/> m past the rope, when you die, when you go through a
    /// portal, or when dragging is turned off. Not things someone is using (a cart someone pulls, a boat with someone on
    /// board) or things tied to a rope. With <see cref="AtAim"/> the rope goes on the spot you look at.
    /// Who drags what is written on each player's zdo, so everyone near sees the same drags.
    internal static class Drags
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PiecesToo;
        internal static ConfigEntry<float> Length;
        internal static ConfigEntry<bool> PiecePhysics;
        internal static ConfigEntry<KeyboardShortcut> LetGoKey;
        internal static ConfigEntry<bool> AtAim;
        /// How long (s) the let-go key (see <see cref="LetGoKey"/>) must be held to let go of everything you drag.
        internal const float LetGoHold = 0.35f;

        internal static readonly int KeyDrags = "sylero_pb_drags".GetStableHashCode();
        /// Where each of the drags is tied on, on a thing you'd aimed at (see
        /// <see cref="AtAim"/>) rather than at its middle.
        internal static readonly int KeySpots = "sylero_pb_dragat".GetStableHashCode();

        internal const int KindLoose = 1;
        internal const int KindPiece = 2;
        internal const float Reach = 5f;

        /// How far (m) a dragged thing may go past the length of the rope, after which
        /// it slips off. Not to be confused with 'Drag length': that's where the pull
        /// starts, from your hand.
        internal const float SlipPast = 10f;
        /// The widest (m) a building piece that's close enough may be, for dragging.
        internal const float LargestPiece = 4f;

        /// What the local player drags, by zdo id; written to the player's zdo as `user:id,...`.
        private static readonly System.Collections.Generic.List<ZDOID> s_mine = new System.Collections.Generic.List<ZDOID>();
        /// Where the rope is tied on each of mine, in the thing's own space, when there's a spot for it (see
        /// <see cref="SpotOn"/>).
        private static readonly System.Collections.Generic.Dictionary<ZDOID, Vector3> s_spots = new System.Collections.Generic.Dictionary<ZDOID, Vector3>();
        private static string s_written = "";
        /// <summary>
        /// Before binding, dragging and aiming count as on.
        /// </summary>
        internal static bool On { get { return Enabled == null || Enabled.Value; } }
        internal static bool AimOn { get { return On && (AtAim == null || AtAim.Value); } }
        /// <summary>
        /// Falls back to 2.5 m before the config is bound, and keeps any value within 1 to
        /// SlipPast, so a configured 12 drags at 10 m and 0.5 drags at 1 m. This keeps the pull
        /// always starting before the slip-off distance.
        /// </summary>
        internal static float RopeLength { get { return Length == null ? 2.5f : Mathf.Clamp(Length.Value, 1f, Drags.SlipPast); } }
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[24];
        private static readonly System.Collections.Generic.Comparer<RaycastHit> s_byDistance =
            System.Collections.Generic.Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        private static int s_pathLayer = -2;
        /// When the let-go key was first seen down, for holding it a moment before letting go.
        private static float s_heldSince = -1f;
        private static readonly System.Collections.Generic.HashSet<DraggedThing> s_seen = new System.Collections.Generic.HashSet<DraggedThing>();
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<ZDOID, Vector3>> s_spotTexts =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<ZDOID, Vector3>>();
        private static readonly System.Collections.Generic.Dictionary<ZDOID, Vector3> s_noSpots = new System.Collections.Generic.Dictionary<ZDOID, Vector3>();

        private static float s_nextSync;
        private static float s_nextClaim;
        private static bool s_wasTeleporting;

        internal static void Bind(ConfigFile cfg, string section)
        {
            Enabled = cfg.Bind(section, "Drag things", true, new ConfigDescription(
                "With a Leash in your inventory, look at a dropped item, a cart, a log or a boat close by and press the Leash key: your rope goes on it and you drag it behind you, up to Drag length from your hand (small things swing from it, heavy ones are pulled along the ground). To let go, hold the Let go key (Ctrl) a moment, or press the Leash key on it again (on it, that thing; at anything else while you lead no creature, everything you drag). You can drag one thing for each Leash you carry, and the leashes stay in your inventory. It slips off when the thing gets stuck "
                + Drags.SlipPast.ToString("0", CultureInfo.InvariantCulture)
                + " m further from you than the rope, and when you die, log out or go through a portal. Not things someone is using (a cart someone pulls, a boat with someone on board) or things tied to a rope. Off: the leash only goes on creatures.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PiecesToo = cfg.Bind(section, "Drag building pieces", true, new ConfigDescription(
                "With Drag things: building pieces up to "
                + Drags.LargestPiece.ToString("0", CultureInfo.InvariantCulture)
                + " m across (a chest, a lantern, a brazier, a workbench, a sign, a cart-sized crate...) can be dragged too, where a ward allows you (see Dragged pieces tumble for how it moves), and it stays where you let go (what's in a chest stays in it). Pulling a piece out of a building can leave what it held up without support. Off: pieces can't be dragged.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Length = cfg.Bind(section, "Drag length", 2.5f, new ConfigDescription(
                "How far (m) a dragged thing can be from your hand before the rope pulls it.",
                new AcceptableValueRange<float>(1f, Drags.SlipPast),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PiecePhysics = cfg.Bind(section, "Dragged pieces tumble", true, new ConfigDescription(
                "With Drag building pieces: a building piece you drag is a real, loose thing while it's on the rope, like a cart or a log: it's pulled, slides, bumps, tips over and falls off edges, and stays the way it lands when you let go (it settles first, then it's a building piece again). Off: it slides upright over the ground behind you, as in PackBeasts 1.6.0.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LetGoKey = cfg.Bind(section, "Let go key", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold this key a moment ("
                + Drags.LetGoHold.ToString("0.##", CultureInfo.InvariantCulture)
                + " s) to let go of everything you drag. The Leash key on a dragged thing still lets go of it too. None: only the Leash key lets go.");
            AtAim = cfg.Bind(section, "Rope where you aim", true, new ConfigDescription(
                "With Drag things: your rope is tied on at the very spot you look at when you press the Leash key, and it stays on that spot as the thing moves and turns. Look at one end of a log and you pull the log by that end: it swings round behind you and drags along end first, like a real rope tied round the end of a log; look at its middle and it's pulled by the middle. It's the same on a cart, a boat, a dropped item or a building piece: the rope goes where you aim (on an item, onto the item itself when you aim just beside it). So that a long log can't spin round wildly, a thing pulled by a spot turns a little stiffly while it's on the rope, and never so fast that its ends go round faster than "
                + DragPoints.TipSpeed.ToString("0", CultureInfo.InvariantCulture)
                + " m/s. Everyone near you sees the rope on that spot (players with an older PackBeasts see it on the top of the thing, but the thing moves the same for them). A change counts for the next thing you take. Off: the rope always goes on the top of the thing, over its middle, wherever you look at it, as in PackBeasts 1.6.5.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static void Log(string text)
        {
            // Only the first 40 messages are logged in a session.
            if (s_logs++ < 40) PackBeastsPlugin.Log.LogInfo("Dragging: " + text);
        }
        private static int s_logs;

        /// The Leash key, pressed (a creature within reach, so the key is free).
        internal static bool OnKey(Player p, bool leadingCreatures)
        {
            // On a thing already on the rope (yours): let it go.
            DraggedThing mine = null;
            ZNetView onIt = Aim(p, out var hit);
            if (onIt != null) mine = onIt.GetComponent<DraggedThing>();
            long me = p.GetPlayerID();
            // A thing is only let go of here when all three agree: it carries a DraggedThing, this
            // player drags it, and it is in the local list. A thing someone else drags falls
            // through to Take, which refuses it.
            if (mine != null && mine.DraggerId == me && s_mine.Contains(mine.Id))
            {
                LetGo(p, mine.Id, "you let go");
                p.Message(MessageHud.MessageType.Center, "You let go of " + NameOf(onIt.gameObject));
                return true;
            }
            // While creatures are led, the key stays with them. Nothing past this point (tying,
            // taking, letting go of everything) happens, and false hands the key back.
            if (leadingCreatures)
            {
                return false;
            }
            // Tying a rope end takes priority over dragging, so a thing a rope can be tied to is
            // never taken here.
            if (Ropes.LeashKeyTie(p, onIt))
            {
                return true;
            }
            string said = onIt != null ? Kind(onIt.gameObject, out var k, out _) : "nothing";
            // Taking happens only when Kind found nothing against it and dragging is on; Take
            // checks Kind again before anything changes.
            if (said == null && On)
            {
                Take(p, onIt, hit);
                return true;
            }
            // The reason is shown only to someone who drags nothing and carries a Leash.
            // Otherwise, a press at something undraggable while dragging falls through to letting
            // go of everything.
            if (onIt != null && s_mine.Count == 0 && On && p.GetInventory().GetAllItems().Any(Leashes.IsLeashItem))
            {
                p.Message(MessageHud.MessageType.Center, said);
                return true;
            }
            if (s_mine.Count > 0)
            {
                // The count is read before LetGoAll empties the list, so the message can say how
                // many were let go.
                int n = s_mine.Count;
                LetGoAll(p, "you let go");
                p.Message(MessageHud.MessageType.Center, n == 1 ? "You let go" : "You let go of " + n + " things");
                return true;
            }
            return false;
        }

        /// What you're aiming at: the nearest thing hit by the first thing on the ray, if it's reachable and has a solid collider.
        internal static ZNetView Aim(Player p)
        {
            return Aim(p, out _);
        }

        internal static ZNetView Aim(Player p, out RaycastHit hit)
        {
            hit = new RaycastHit();
            if (GameCamera.instance == null || p == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item", "vehicle", "terrain");
            // The ray is measured from the camera, so the camera-to-eye gap is added to Reach.
            // With the camera 4 m behind the eye, the ray runs 9 m, but a hit still has to be
            // within Reach of the player's feet (see below).
            float max = Vector3.Distance(cam.position, p.GetEyePoint()) + Reach;
            int n = Physics.RaycastNonAlloc(cam.position, cam.forward, s_aimHits, max, mask, QueryTriggerInteraction.Collide);
            // RaycastNonAlloc returns its hits in no set order, so they are sorted by distance
            // first; the loop then decides on the nearest hit that counts, not on whichever came
            // back first.
            System.Array.Sort(s_aimHits, 0, n, s_byDistance);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_aimHits[i];
                // The player's own colliders are skipped so the look can't land on yourself in
                // third person.
                if (h.collider == null || h.collider.GetComponentInParent<Player>() == p)
                {
                    continue;
                }
                // A trigger counts only on a dropped item (its pick-up box).
                if (h.collider.isTrigger && h.collider.GetComponentInParent<ItemDrop>() == null)
                {
                    continue;
                }
                // A rope's own parts (see Ropes.Ignorable) are looked through, unless they're on a creature.
                if (Ropes.Ignorable(h.collider) && h.collider.GetComponentInParent<Character>() == null)
                {
                    continue;
                }
                ZNetView nv = h.collider.GetComponentInParent<ZNetView>();
                // The first hit that counts decides. A wall or the ground with no ZNetView, or a
                // thing more than Reach from the player, stops the search with null rather than
                // letting the look pass through to something behind it.
                if (nv == null || !nv.IsValid() || Vector3.Distance(h.point, p.transform.position) > Reach)
                {
                    return null;
                }
                hit = h;
                return nv;
            }
            return null;
        }

        /// Tells the kind of thing ('loose' for a body, 'piece' for a building piece), or says why it can't be dragged.
        internal static string Kind(GameObject go, out int kind, out Rigidbody body)
        {
            kind = 0;
            body = null;
            // The order matters. Players, creatures, rope parts, a lift, a boarded boat, a pulled
            // cart and a thing tied to a rope are all refused before the body test, because any of
            // them may have a loose Rigidbody.
            if (go.GetComponent<Player>() != null)
            {
                return "You can't drag a player";
            }
            if (go.GetComponent<Character>() != null)
            {
                return "Put a Leash on a creature from your hotbar";
            }
            if (go.GetComponent<TieRing>() != null || go.GetComponentInParent<RopePart>() != null)
            {
                return "That's a rope's end";
            }
            // A scissor lift from another mod drives itself, so there's nothing to grab on it.
            // Found by its type name, so no reference to that mod is needed.
            foreach (MonoBehaviour pc in go.GetComponents<MonoBehaviour>())
            {
                // Compared by full type name as a string, so a renamed or missing type simply
                // never matches.
                if (pc != null && pc.GetType().FullName == "ScissorLift.Lift") return "A lift drives itself";
            }
            Ship s = go.GetComponent<Ship>();
            if (s != null && s.HasPlayerOnboard())
            {
                return "Someone is on that boat";
            }
            Vagon cart = go.GetComponent<Vagon>();
            if (cart != null && cart.InUse())
            {
                return "Someone is pulling that cart";
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.GetZDO().GetLong(RopeThings.KeyThing, 0L) != 0L)
            {
                return "That's tied to a rope";
            }
            // Any non-kinematic Rigidbody makes it loose, whatever else it is. A kinematic body is
            // treated as having none.
            body = go.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                kind = KindLoose;
                return null;
            }
            // The body is cleared here, so the out body is non-null only for KindLoose.
            body = null;
            Piece piece = go.GetComponent<Piece>();
            if (piece == null)
            {
                return "That can't be dragged";
            }
            // Ground pieces and cultivated-ground pieces are refused before the setting is
            // checked, so they are never draggable even with pieces allowed.
            if (piece.m_groundPiece || piece.m_cultivatedGroundOnly)
            {
                return "That's part of the ground";
            }
            if (PiecesToo != null && !PiecesToo.Value)
            {
                return "Building pieces can't be dragged here";
            }
            Bounds b = RopeThings.BoundsOf(go, out bool measured);
            // A piece whose bounds can't be measured is refused, not assumed small.
            if (!measured)
            {
                return "That can't be dragged";
            }
            // Any single axis over LargestPiece refuses it. A piece 3 x 0.5 x 4.2 m is too big
            // because of its 4.2.
            if (b.size.x > Drags.LargestPiece || b.size.y > Drags.LargestPiece || b.size.z > Drags.LargestPiece)
            {
                return "Too big to drag";
            }
            kind = KindPiece;
            return null;
        }

        internal static string NameOf(GameObject go)
        {
            if (go == null) return "it";
            try
            {
                string n = null;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    n = drop.m_itemData.m_shared.m_name;
                }
                Piece piece = go.GetComponent<Piece>();
                if (n == null && piece != null) n = piece.m_name;
                Hoverable h = go.GetComponent<Hoverable>();
                if (n == null && h != null) n = h.GetHoverName();
                // An empty name, as well as a missing one, falls back to the prefab name. Any
                // exception while reading names gives "it".
                if (string.IsNullOrEmpty(n)) n = Utils.GetPrefabName(go);
                if (Localization.instance != null) n = Localization.instance.Localize(n);
                return string.IsNullOrEmpty(n) ? "it" : n;
            }
            catch
            {
                return "it";
            }
        }

        internal static bool DraggingAny { get { return s_mine.Count > 0; } }

        private static void Take(Player p, ZNetView nv, RaycastHit hit)
        {
            GameObject go = nv.gameObject;
            string said = Kind(go, out int kind, out Rigidbody body);
            if (said != null)
            {
                p.Message(MessageHud.MessageType.Center, said);
                Log("can't drag " + Utils.GetPrefabName(go) + ": " + said + ".");
                return;
            }
            ZDOID id = nv.GetZDO().m_uid;
            // Taking something already in the local list does nothing, with no message.
            if (s_mine.Contains(id))
            {
                return;
            }
            DraggedThing other = go.GetComponent<DraggedThing>();
            // Another player's live drag blocks taking. A stale DraggedThing (not Active) or your
            // own does not.
            if (other != null && other.Active && other.DraggerId != p.GetPlayerID())
            {
                p.Message(MessageHud.MessageType.Center,
                    (string.IsNullOrEmpty(other.DraggerName) ? "Someone" : other.DraggerName) + " is dragging that");
                return;
            }
            // A piece inside a ward you can't access is refused with no message here.
            if (kind == KindPiece && !PrivateArea.CheckAccess(go.transform.position, 0f, true, false))
            {
                return;
            }
            // Leashes are counted by stack size across the inventory, and one more is needed than
            // is already in use. Carrying 2 while dragging 2 gives spare 2 <= 2, so it is refused.
            int spare = p.GetInventory().GetAllItems().Where(Leashes.IsLeashItem).Sum(i => i.m_stack);
            if (spare <= s_mine.Count)
            {
                p.Message(MessageHud.MessageType.Center,
                    spare == 0 ? "Make a Leash at a workbench to drag things" : "You drag " + s_mine.Count + " things already: one for each Leash you carry");
                return;
            }
            // 'Rope where you aim': the spot on it that you look at (see SpotOn).
            float from = Vector3.Distance(HandOf(p), go.transform.position);
            string where = null;
            // With aiming off, no spot is stored and the rope goes on the top of the thing.
            Vector3? spot = AimOn ? SpotOn(go, hit, out where) : null;
            // Ownership is claimed and the list written to the zdo before the component is bound,
            // so others reading the zdo see this player as the dragger.
            nv.ClaimOwnership();
            s_mine.Add(id);
            // A stale spot from an earlier drag of the same id is removed when there is no new
            // one.
            if (spot.HasValue) s_spots[id] = spot.Value; else s_spots.Remove(id);
            Write(p);
            (go.GetComponent<DraggedThing>() ?? go.AddComponent<DraggedThing>()).Bind(p, id, kind, spot);
            p.Message(MessageHud.MessageType.Center, "Dragging " + NameOf(go) + ". "
                + TameControls.KeyText(Leashes.Key.Value) + " on it again lets go");
            Log("you drag " + Utils.GetPrefabName(go) + " (" + (kind == KindPiece ? "a building piece" : "loose"
                + (body != null ? ", " + body.mass.ToString("0.#", CultureInfo.InvariantCulture) + " kg" : "")) + ", "
                + from.ToString("0.0", CultureInfo.InvariantCulture) + " m from your hand, rope " + TieRings.Format(RopeLength)
                + "; " + s_mine.Count + " in all).");
            if (where != null) Log(where);
            else if (AimOn) Log("no spot on " + Utils.GetPrefabName(go) + " where you aimed (the look didn't hit it): the rope goes on its top.");
        }

        /// The spot on <paramref name="go"/> that <paramref name="hit"/> struck, in its own space and pulled into its box;
        /// null when the look didn't hit it or the spot isn't usable. <paramref name="said"/> tells where it went.
        internal static Vector3? SpotOn(GameObject go, RaycastHit hit, out string said)
        {
            said = null;
            Collider col = hit.collider;
            // The hit must be on a collider under go's own transform tree. A look that struck
            // something else gives no spot.
            if (go == null || col == null || !col.transform.IsChildOf(go.transform)) return null;
            Transform tr = go.transform;
            Vector3 point = hit.point;
            Vector3 scale = tr.lossyScale;
            float snap = 0f;
            // A trigger (a dropped item's pick-up box) is not a spot on the thing: move onto its nearest solid collider.
            if (col.isTrigger || !col.enabled)
            {
                Vector3 solid = NearestSolid(go, point, out Collider on);
                if (on != null)
                {
                    snap = Vector3.Distance(solid, point);
                    point = solid;
                }
            }
            Vector3 spot = DragPoints.Local(point, tr.position, tr.rotation, scale);
            if (!DragPoints.Usable(spot))
            {
                return null;
            }
            // Measured in the frame of 'go.transform', not of the collider's own transform.
            bool measured = LocalBox(go, out Vector3 lo, out Vector3 hi);
            Vector3 clamped = measured ? DragPoints.Clamp(spot, lo, hi) : spot;
            // The clamp's shift is measured in world metres by applying the lossy scale, since the
            // spot is in go's local space.
            float clippedBack = Vector3.Scale(clamped - spot, scale).magnitude;
            Vector3 mid = measured ? (lo + hi) * 0.5f : Vector3.zero;
            Vector3 size = measured ? Abs(Vector3.Scale(hi - lo, scale)) : Vector3.zero;
            Rigidbody body = go.GetComponent<Rigidbody>();
            said = "the rope goes on " + Utils.GetPrefabName(go) + " where you aimed: " + clamped.ToString("0.00")
                + " in its own space, " + Vector3.Scale(clamped - mid, scale).magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m from its middle"
                + (body != null ? ", " + Vector3.Scale(clamped - body.centerOfMass, scale).magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m from its centre of mass" : "")
                + " (it's " + size.x.ToString("0.00", CultureInfo.InvariantCulture) + " x " + size.y.ToString("0.00", CultureInfo.InvariantCulture) + " x "
                + size.z.ToString("0.00", CultureInfo.InvariantCulture) + " m" + (measured ? "" : ", not measured")
                + "); the look hit its " + (col.isTrigger ? "pick-up box, " : "") + col.GetType().Name + " '" + col.name + "' "
                + hit.distance.ToString("0.0", CultureInfo.InvariantCulture) + " m from the camera"
                + (snap > 0.005f ? ", the spot moved " + snap.ToString("0.00", CultureInfo.InvariantCulture) + " m onto its solid shape" : "")
                + (clippedBack > 0.005f ? ", pulled " + clippedBack.ToString("0.00", CultureInfo.InvariantCulture) + " m into its box" : "") + ".";
            return clamped;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// The point on <paramref name="go"/>'s solid colliders nearest <paramref name="p"/> (<paramref name="p"/> itself, with none).
        private static Vector3 NearestSolid(GameObject go, Vector3 p, out Collider on)
        {
            on = null;
            Vector3 best = p;
            float bestSqr = float.MaxValue;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                var mesh = c as MeshCollider;
                // Unity's ClosestPoint works only for convex mesh colliders, so a non-convex mesh
                // uses its bounds instead.
                Vector3 q = mesh != null && !mesh.convex ? c.ClosestPointOnBounds(p) : c.ClosestPoint(p);
                float d = (q - p).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = q;
                    on = c;
                }
            }
            return best;
        }

        /// The box of <paramref name="go"/>'s own colliders in the frame of <paramref name="go"/> (box, sphere, capsule: exact;
        /// a mesh: its mesh bounds; anything else: its bounds); with no solid collider, the bounds of its model; false when neither is found.
        internal static bool LocalBox(GameObject go, out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            bool any = false;
            Transform up = go.transform;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                Vector3 center, size;
                bool solid = true;
                var box = c as BoxCollider;
                var sphere = c as SphereCollider;
                var capsule = c as CapsuleCollider;
                var mesh = c as MeshCollider;
                if (box != null) { center = box.center; size = box.size; }
                else if (sphere != null) { center = sphere.center; size = Vector3.one * (2f * sphere.radius); }
                else if (capsule != null)
                {
                    center = capsule.center;
                    // A capsule is never shorter than its diameter along its axis. With radius 0.5
                    // and height 0.6, it is 1 x 1 x 1. Direction 0, 1 and 2 are the x, y and z
                    // axes.
                    float d = 2f * capsule.radius, l = Mathf.Max(capsule.height, d);
                    size = new Vector3(capsule.direction == 0 ? l : d, capsule.direction == 1 ? l : d, capsule.direction == 2 ? l : d);
                }
                else if (mesh != null && mesh.sharedMesh != null) { center = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; }
                else { Bounds b = c.bounds; center = b.center; size = b.size; solid = false; }
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, giving all
                    // eight corners. Bit 2 set means the upper corners.
                    Vector3 k = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 inTree = up.InverseTransformPoint(solid ? c.transform.TransformPoint(k) : k);
                    // The box grows from the first corner, not from zero, so a thing away from
                    // go's origin doesn't get a box stretched back to it.
                    if (!any) { min = max = inTree; any = true; }
                    else { min = Vector3.Min(min, inTree); max = Vector3.Max(max, inTree); }
                }
            }
            if (any) return true;
            // No solid collider: the bounds of its model, if it has one.
            Bounds g = RopeThings.BoundsOf(go, out bool measured2);
            // Bounds from BoxCorners are in world space and need only go's inverse transform.
            if (!measured2) return false;
            for (int i = 0; i < 8; i++)
            {
                Vector3 k = new Vector3((i & 1) == 0 ? g.min.x : g.max.x, (i & 2) == 0 ? g.min.y : g.max.y, (i & 4) == 0 ? g.min.z : g.max.z);
                Vector3 inTree = up.InverseTransformPoint(k);
                if (!any) { min = max = inTree; any = true; }
                else { min = Vector3.Min(min, inTree); max = Vector3.Max(max, inTree); }
            }
            return true;
        }


        /// The 'pathblocker' layer, looked up once.
        internal static int PathBlockerLayer
        {
            // -2 means not looked up yet, because NameToLayer gives -1 for a missing layer. A
            // missing layer is then cached as -1 and not looked up again.
            get { return s_pathLayer == -2 ? s_pathLayer = LayerMask.NameToLayer("pathblocker") : s_pathLayer; }
        }

        /// The collider's own corners, bottom and top, in the space of <paramref name="root"/>: its exact shape if it's a box, a sphere
        /// or a capsule, a mesh's or anything else's bounds.
        internal static Vector3[] OwnCorners(Collider c, Transform root)
        {
            Vector3 center, size;
            bool solid = true;
            var box = c as BoxCollider;
            var sphere = c as SphereCollider;
            var capsule = c as CapsuleCollider;
            var mesh = c as MeshCollider;
            if (box != null) { center = box.center; size = box.size; }
            else if (sphere != null) { center = sphere.center; size = Vector3.one * (2f * sphere.radius); }
            else if (capsule != null)
            {
                center = capsule.center;
                float d = 2f * capsule.radius, l = Mathf.Max(capsule.height, d);
                size = new Vector3(capsule.direction == 0 ? l : d, capsule.direction == 1 ? l : d, capsule.direction == 2 ? l : d);
            }
            else if (mesh != null && mesh.sharedMesh != null) { center = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; }
            else { Bounds b = c.bounds; center = b.center; size = b.size; solid = false; }
            // A null 'from' means the box is already in world space.
            return BoxCorners(center, size, solid ? c.transform : null, root);
        }

        /// The eight corners of this box, bottom and top, each carried into the space of <paramref name="root"/>.
        internal static Vector3[] BoxCorners(Vector3 center, Vector3 size, Transform from, Transform root)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                Vector3 k = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                corners[i] = root.InverseTransformPoint(from != null ? from.TransformPoint(k) : k);
            }
            return corners;
        }

        internal static void LetGo(Player p, ZDOID id, string why)
        {
            // An id not in the local list is ignored, so letting go twice, or of another player's
            // drag, changes nothing.
            if (!s_mine.Remove(id))
            {
                return;
            }
            s_spots.Remove(id);
            // The zdo is rewritten before the component is released.
            if (p != null) Write(p);
            // A thing no longer loaded is still removed from the list, and only logged.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            DraggedThing t = go != null ? go.GetComponent<DraggedThing>() : null;
            if (t != null) t.Release(why);
            else Log("let go of something no longer here (" + why + ").");
        }

        internal static void LetGoAll(Player p, string why)
        {
            // The list is copied because LetGo removes from it while this loop runs.
            foreach (ZDOID id in s_mine.ToList())
            {
                LetGo(p, id, why);
            }
            s_mine.Clear();
            s_spots.Clear();
            if (p != null) Write(p);
        }

        private static void Write(Player p)
        {
            ZNetView pv = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the owner of the player's zdo writes it. Elsewhere the local lists change but
            // nothing is written.
            if (pv == null || !pv.IsValid() || !pv.IsOwner())
            {
                return; // only the owner of the player's zdo writes it
            }
            // Each entry is written as user:id, joined by commas. An empty list writes an empty
            // string.
            string value = string.Join(",", s_mine.Select(z => z.UserID.ToString(CultureInfo.InvariantCulture) + ":" + z.ID.ToString(CultureInfo.InvariantCulture)).ToArray());
            string spots = DragPoints.Encode(s_mine, s_spots);
            if (pv.GetZDO().GetString(KeySpots, "") != spots) pv.GetZDO().Set(KeySpots, spots);
            // The spots are written even when the list itself hasn't changed.
            if (value == s_written && pv.GetZDO().GetString(KeyDrags) == value) return;
            s_written = value;
            pv.GetZDO().Set(KeyDrags, value);
        }

        internal static List<ZDOID> ParseList(string text)
        {
            var list = new List<ZDOID>();
            if (string.IsNullOrEmpty(text))
            {
                return list;
            }
            foreach (string next in text.Split(','))
            {
                string[] parts = next.Split(':');
                // Malformed entries, such as a wrong count of parts or non-numbers, are dropped
                // and the rest kept.
                if (parts.Length == 2 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long u)
                    && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                {
                    list.Add(new ZDOID(u, id));
                }
            }
            return list;
        }

        private static void LetGoHeld(Player me)
        {
            KeyboardShortcut k = LetGoKey != null ? LetGoKey.Value : KeyboardShortcut.Empty;
            bool down = false;
            // The let-go key is ignored while typing or with the inventory open, and a None key
            // disables holding.
            if (k.MainKey != KeyCode.None && !Leashes.TypingNow() && !InventoryGui.IsVisible())
            {
                try
                {
                    // Every modifier must be down too. If the input system can't be read directly,
                    // KeyboardShortcut.IsPressed is used instead.
                    down = BepInEx.UnityInput.Current.GetKey(k.MainKey);
                    foreach (KeyCode m in k.Modifiers)
                    {
                        if (!BepInEx.UnityInput.Current.GetKey(m)) down = false;
                    }
                }
                catch
                {
                    down = k.IsPressed();
                }
            }
            if (!down)
            {
                s_heldSince = -1f;
                return;
            }
            // The first frame the key is down only starts the clock; letting go needs it held at
            // least LetGoHold.
            if (s_heldSince < 0f)
            {
                s_heldSince = Time.time;
                return;
            }
            if (Time.time - s_heldSince < LetGoHold) return;
            // The clock is reset, so holding on doesn't let go again after the next hold time.
            s_heldSince = -1f;
            int n = s_mine.Count;
            LetGoAll(me, "you held the let-go key (" + k.ToString() + ")");
            me.Message(MessageHud.MessageType.Center, n == 1 ? "You let go" : "You let go of " + n + " things");
        }

        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                if (s_mine.Count > 0)
                {
                    // Only the start of a teleport lets go, not every frame of it. The previous
                    // state is tracked only while something is dragged.
                    bool teleporting = me.IsTeleporting();
                    if (me.IsDead())
                    {
                        LetGoAll(me, "you died");
                    }
                    else if (teleporting && !s_wasTeleporting)
                    {
                        LetGoAll(me, "you went through a portal");
                    }
                    else if (!On)
                    {
                        LetGoAll(me, "dragging was turned off");
                    }
                    else
                    {
                        LetGoHeld(me);
                    }
                    s_wasTeleporting = teleporting;
                    // Once a second, each drag is checked: gone things are let go, and ownership
                    // is claimed again within 60 m.
                    if (UnityEngine.Time.time >= s_nextClaim)
                    {
                        s_nextClaim = UnityEngine.Time.time + 1f;
                        foreach (ZDOID id in s_mine.ToList())
                        {
                            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                            if (nv == null || !nv.IsValid())
                            {
                                LetGo(me, id, "it's gone");
                                continue;
                            }
                            if (!nv.IsOwner() && (go.transform.position - me.transform.position).sqrMagnitude < 60f * 60f)
                            {
                                nv.ClaimOwnership();
                            }
                            DraggedThing t = go.GetComponent<DraggedThing>();
                            // Slipping uses Stretched, how far the thing is past the rope. Past
                            // SlipPast (10 m), the rope comes off.
                            if (t != null && t.Stretched > SlipPast)
                            {
                                me.Message(MessageHud.MessageType.Center, NameOf(go) + " got stuck and the rope slipped off");
                                LetGo(me, id, "it got stuck " + t.Stretched.ToString("0.0", CultureInfo.InvariantCulture) + " m past the rope");
                            }
                        }
                    }
                }
            }
            else if (s_mine.Count > 0)
            {
                // With no local player, the lists are forgotten without releasing anything, and
                // the written value is reset so the next player's zdo is written fresh.
                s_mine.Clear();
                s_spots.Clear();
                s_written = "";
            }
            // Every quarter second: the drags of every player near us, and their spots.
            if (Time.time < s_nextSync)
            {
                return;
            }
            s_nextSync = Time.time + 0.25f;
            Sync(me);
        }

        /// One player's spots: where each of their drags is tied on a thing they'd
        /// aimed at (see <see cref="Drags.AtAim"/>), read from their zdo and kept for reuse.
        internal static Dictionary<ZDOID, Vector3> SpotsOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return s_noSpots;
            if (s_spotTexts.TryGetValue(text, out var r)) return r;
            // Past 32 texts the whole cache is cleared rather than trimmed.
            if (s_spotTexts.Count > 32) s_spotTexts.Clear(); // what's on ropes comes and goes: they're never kept for long
            return s_spotTexts[text] = DragPoints.Decode(text);
        }

        private static void Sync(Player me)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            s_seen.Clear();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null)
                {
                    continue;
                }
                ZNetView pv = p.GetComponent<ZNetView>();
                if (pv == null || !pv.IsValid())
                {
                    continue;
                }
                // The local player's drags come from memory, other players' from their zdo, so
                // your own show at once, before any zdo write lands. A copy, as LetGo removes from it.
                List<ZDOID> ids = p == me ? s_mine.ToList() : ParseList(pv.GetZDO().GetString(KeyDrags));
                if (ids.Count == 0)
                {
                    continue;
                }
                Dictionary<ZDOID, Vector3> spots = p == me ? s_spots : SpotsOf(pv.GetZDO().GetString(KeySpots));
                foreach (ZDOID id in ids)
                {
                    GameObject go = ZNetScene.instance.FindInstance(id);
                    if (go == null) continue;
                    Vector3? spot = spots.TryGetValue(id, out var at) ? (Vector3?)at : null;
                    DraggedThing t = go.GetComponent<DraggedThing>();
                    if (t == null)
                    {
                        // Kind leaves k at 0 whenever it gives a reason. Another player's such
                        // thing is skipped; your own is let go.
                        if (Kind(go, out int k, out _) != null && k == 0)
                        {
                            if (p != me) continue;
                            LetGo(me, id, "it can't be dragged any more");
                            continue;
                        }
                        t = go.AddComponent<DraggedThing>();
                        t.Bind(p, id, k, spot);
                    }
                    else if (!t.Active || t.DraggerId != p.GetPlayerID())
                    {
                        // A stale or other player's DraggedThing is rebound to this dragger,
                        // keeping piece or loose.
                        t.Bind(p, id, t.Kind != KindPiece ? KindLoose : KindPiece, spot);
                    }
                    else
                    {
                        t.Spot(spot);
                    }
                    t.Seen();
                    s_seen.Add(t);
                }
            }
            // A dragged thing no player's list has any more is let go.
            foreach (DraggedThing t in DraggedThing.All.ToList())
            {
                // A drag is released only after it has gone unseen for more than a second, not on
                // the first sync it is missing from.
                if (t != null && t.Active && !s_seen.Contains(t) && t.Unseen > 1f)
                {
                    t.Release("its rope is gone");
                }
            }
        }

        internal static Vector3 HandOf(Player p)
        {
            VisEquipment vis = p.GetComponent<VisEquipment>();
            // Without a right-hand bone, the player's centre point stands in as the hand.
            return vis != null && vis.m_rightHand != null ? vis.m_rightHand.position : p.GetCenterPoint();
        }
    }
}
