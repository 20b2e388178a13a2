using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PackBeasts
{
    // Alternate-use something while carrying a tie ring to tie it to the ring with a rope.
    //
    // Kind 1 - a loose body (a non-kinematic Rigidbody): while this game owns it, it hangs on a
    // ConfigurableJoint anchored at the ring, its travel limited to the rope's length by a soft
    // spring sized for its mass. Kind 2 - a small piece of a build: its owner moves it to hang
    // below the ring (resting on whatever is under it), other games follow its position, and it
    // counts as supported while it's on a rope. Let go, it is lowered onto what's under it.
    internal static class RopeThings
    {
        internal const int KindLoose = 1;
        internal const int KindPiece = 2;
        internal const float LargestPiece = 4f; // a build's piece this much across is too big to hang by one rope

        private static int s_logs;

        internal static bool On
        {
            // With no config entry bound, the feature counts as on.
            get { return Ropes.Things == null || Ropes.Things.Value; }
        }

        internal static string KindName(int kind)
        {
            return kind == KindPiece ? "piece" : "thing";
        }

        internal static void Log(string text)
        {
            // Only the first 40 messages are written, so a busy session can't flood the log. After
            // that every call returns without logging.
            if (s_logs++ >= 40)
            {
                return;
            }

            PackBeastsPlugin.Log.LogInfo("Ropes: " + text);
        }

        // The tag of the rope a thing is tied to, kept on the thing's ZDO.
        internal static readonly int KeyThing = "anwo_pb_thing".GetStableHashCode();

        internal static bool TryTie(Player p, GameObject go)
        {
            TieRing from = Ropes.CarryFrom;
            if (p == null || from == null || go == null)
            {
                return false;
            }

            if (go.GetComponentInParent<TieRing>() != null || go.GetComponentInParent<RopePart>() != null ||
                go.GetComponentInParent<Character>() != null)
            {
                return false;
            }

            ZNetView nview = go.GetComponentInParent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            if (!On)
            {
                p.Message(MessageHud.MessageType.Center, "Tying things to ropes is off here");
                // Returning true means the press was handled, so the player's normal interact is
                // skipped even when only a message is shown.
                return true;
            }

            int kind;
            Rigidbody body;
            string failure = Kind(nview.gameObject, out kind, out body);
            if (failure != null)
            {
                p.Message(MessageHud.MessageType.Center, failure);
                Log("can't tie " + Utils.GetPrefabName(nview.gameObject) + ": " + failure + ".");
                return true;
            }

            // The third argument is true here and false in TipFor. The check on a real press may
            // signal the ward; the prompt only asks.
            if (!PrivateArea.CheckAccess(from.transform.position, 0f, true, false) ||
                !PrivateArea.CheckAccess(nview.transform.position, 0f, true, false))
            {
                // The ward check is done before any tag is written or rope added, so nothing is
                // changed when access is refused.
                return true;
            }

            // A tag left on the ZDO with no live TiedThing behind it does not block tying again.
            // Only a thing that is held in this game counts as tied already.
            if (nview.GetZDO().GetLong(KeyThing) != 0 && TiedThing.ByTag(nview.GetZDO().GetLong(KeyThing)) != null)
            {
                p.Message(MessageHud.MessageType.Center, "That's tied to a rope already");
                return true;
            }

            bool any;
            Bounds box = BoundsOf(nview.gameObject, out any);
            if (!any)
            {
                p.Message(MessageHud.MessageType.Center, "That can't be tied to a rope");
                return true;
            }

            // The knot sits at the top centre of the combined bounds. For bounds spanning y 2..3.5
            // centred at (5, _, 7), the knot is (5, 3.5, 7).
            Vector3 knot = new Vector3(box.center.x, box.max.y, box.center.z);
            float span = Vector3.Distance(from.RopePoint, knot);
            float longest = Ropes.Longest != null ? Ropes.Longest.Value : 30f;
            if (span > longest)
            {
                p.Message(MessageHud.MessageType.Center, "Too far for a rope: " + TieRings.Format(span) + " (" +
                    TieRings.Format(longest) + " at most)");
                return true;
            }

            // A ring holds at most 4 ropes. The same limit is checked in TipFor, so the prompt and
            // the press agree.
            if (from.RopeCount >= Ropes.MaxPerRing)
            {
                p.Message(MessageHud.MessageType.Center, Ropes.MaxPerRing + " ropes start from that ring already");
                return true;
            }

            float length = Ropes.NewLength(from.SetLength, span, true, longest);
            long tag = TieRings.NewUid();

            // Claim the thing and mark it with the rope's tag; the knot sits on top of it.
            nview.ClaimOwnership();
            // The tag goes on the ZDO before AddRope. If the ring refuses the rope, the tag is set
            // back to 0 just below.
            nview.GetZDO().Set(KeyThing, tag);
            Ropes.Entry entry = new Ropes.Entry
            {
                Strung = false,
                Point = knot,
                Length = length,
                Thing = tag,
                Attach = nview.transform.InverseTransformPoint(knot),
                Kind = kind,
            };

            if (!from.AddRope(entry))
            {
                nview.GetZDO().Set(KeyThing, 0L); // no room for it after all
                return true;
            }

            string name = Utils.GetPrefabName(nview.gameObject);
            p.Message(MessageHud.MessageType.Center, "Tied to the rope (" + TieRings.Format(length) + ")" +
                (kind == KindPiece && length < span - 0.05f ? ": it goes to hang below the ring" : ""));
            Log("tied " + name + " (" + KindName(kind) + (body != null ? ", " + body.mass.ToString("0.#") + " kg" : "") +
                ") to a rope " + TieRings.Format(length) + " long, " + span.ToString("0.0") + " m from its ring, at " +
                entry.Attach.ToString("0.00") + " on it.");

            // The carried rope end is dropped once it is used for the tie.
            Ropes.Drop(p, null);
            return true;
        }

        // The prompt over something in reach while a ring is carried: what the alternate press
        // would tie to a rope, or why it can't; null when the press isn't this feature's.
        internal static string TipFor(TieRing from, GameObject go, out bool can)
        {
            can = false;
            if (from == null || go == null)
            {
                return null;
            }

            // Rings, rope parts and creatures are left to their own interactions; null tells the
            // caller this press isn't this feature's.
            if (go.GetComponentInParent<TieRing>() != null || go.GetComponentInParent<RopePart>() != null ||
                go.GetComponentInParent<Character>() != null)
            {
                return null;
            }

            ZNetView nview = go.GetComponentInParent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return null;
            }

            if (!On)
            {
                return "Tying things to ropes is off here";
            }

            int unused;
            Rigidbody also;
            string failure = Kind(nview.gameObject, out unused, out also);
            if (failure != null)
            {
                return failure;
            }

            if (nview.GetZDO().GetLong(KeyThing) != 0 && TiedThing.ByTag(nview.GetZDO().GetLong(KeyThing)) != null)
            {
                return "That's tied to a rope already";
            }

            bool any;
            Bounds box = BoundsOf(nview.gameObject, out any);
            if (!any)
            {
                return "That can't be tied to a rope";
            }

            float span = Vector3.Distance(from.RopePoint, new Vector3(box.center.x, box.max.y, box.center.z));
            float longest = Ropes.Longest != null ? Ropes.Longest.Value : 30f;
            if (span > longest)
            {
                return "Too far for a rope: " + TieRings.Format(span) + " (" + TieRings.Format(longest) + " at most)";
            }

            if (from.RopeCount >= Ropes.MaxPerRing)
            {
                return Ropes.MaxPerRing + " ropes start from that ring already";
            }

            // This is the same order of checks as TryTie, except that the ward comes last here. A
            // failed ward check only changes the prompt text.
            if (!PrivateArea.CheckAccess(from.transform.position, 0f, false, false) ||
                !PrivateArea.CheckAccess(nview.transform.position, 0f, false, false))
            {
                return "A ward stops you here";
            }

            can = true;
            return "Tie the rope to " + Drags.NameOf(nview.gameObject) + " (" +
                TieRings.Format(Ropes.NewLength(from.SetLength, span, true, longest)) + ")";
        }

        // Whether something can be tied to a rope, and which kind: a loose body, or a small
        // piece of a build. Null means it can; otherwise the reason it can't.
        internal static string Kind(GameObject go, out int kind, out Rigidbody body)
        {
            kind = 0;
            body = null;
            // Ships, creatures and lifts are turned down even when they carry a moving Rigidbody,
            // because these checks come before the body check.
            if (go.GetComponent<Ship>() != null)
            {
                return "A ship can't hang on a rope";
            }

            if (go.GetComponent<Character>() != null)
            {
                return "Use a Leash for creatures";
            }

            // Another mod's lift, matched by type name so there's no hard reference to its assembly.
            foreach (MonoBehaviour beh in go.GetComponents<MonoBehaviour>())
            {
                if (beh != null && beh.GetType().FullName == "ScissorLift.Lift")
                {
                    return "A lift can't hang on a rope";
                }
            }

            // A kinematic body is not a loose thing. It falls through to the piece checks and must
            // be a small Piece to be tied.
            body = go.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                kind = KindLoose;
                return null;
            }

            body = null;
            Piece piece = go.GetComponent<Piece>();
            if (piece == null)
            {
                return "That can't be tied to a rope";
            }

            if (piece.m_groundPiece || piece.m_cultivatedGroundOnly)
            {
                return "That's part of the ground";
            }

            bool any;
            Bounds box = BoundsOf(go, out any);
            if (!any)
            {
                return "That can't be tied to a rope";
            }

            // Each axis is tested on its own. A piece 4.5 m long is refused even if it is thin.
            if (box.size.x > LargestPiece || box.size.y > LargestPiece || box.size.z > LargestPiece)
            {
                return "Too big to hang on a rope";
            }

            kind = KindPiece;
            return null;
        }

        internal static Bounds BoundsOf(GameObject go, out bool any)
        {
            any = false;
            // If nothing is found, the result is a zero-size box at the object's position with any
            // left false.
            Bounds box = new Bounds(go.transform.position, Vector3.zero);
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled)
                {
                    continue;
                }

                if (!any)
                {
                    box = c.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(c.bounds);
                }
            }

            if (any)
            {
                return box;
            }

            // Renderers are used only when no enabled, non-trigger collider exists. Only mesh and
            // skinned renderers count, so particles and lines don't widen the box.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    continue;
                }

                if (!any)
                {
                    box = r.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(r.bounds);
                }
            }

            return box;
        }

        // Looks for the loaded object near the ring that carries the rope's tag and attaches a
        // TiedThing to it.
        internal static TiedThing Find(Ropes.Entry entry, TieRing ring)
        {
            try
            {
                if (entry.Thing == 0 || ring == null || ZNetScene.instance == null)
                {
                    return null;
                }

                if (s_instancesField == null)
                {
                    s_instancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
                }

                Dictionary<ZDO, ZNetView> all = s_instancesField != null
                    ? s_instancesField.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>
                    : null;
                if (all == null)
                {
                    return null;
                }

                Vector3 at = ring.RopePoint;
                // The search radius covers both the rope's length and where the knot was tied,
                // plus 6 m slack. For example, a 10 m rope with its knot 4 m away gives a reach of
                // 16 m, which is 256 when squared.
                float reach = Mathf.Max(entry.Length, Vector3.Distance(at, entry.Point)) + 6f;
                float reachSq = reach * reach;

                foreach (KeyValuePair<ZDO, ZNetView> pair in all)
                {
                    ZDO zdo = pair.Key;
                    if (zdo == null || pair.Value == null)
                    {
                        continue;
                    }

                    // The cheap squared-distance test runs before the ZDO lookup, so far objects
                    // are skipped without reading the tag.
                    if ((zdo.GetPosition() - at).sqrMagnitude > reachSq)
                    {
                        continue;
                    }

                    if (zdo.GetLong(KeyThing) != entry.Thing)
                    {
                        continue;
                    }

                    TiedThing tied = pair.Value.GetComponent<TiedThing>();
                    if (tied == null)
                    {
                        tied = pair.Value.gameObject.AddComponent<TiedThing>();
                    }

                    // The first loaded object whose ZDO carries the tag is taken. Init is a no-op
                    // if it already holds that tag.
                    tied.Init(entry.Thing, entry.Kind, entry.Attach);
                    return tied;
                }
            }
            catch (Exception e)
            {
                // Only the first 3 failures are logged. The search then returns null and is tried
                // again on the next call.
                if (s_findFails++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning("Ropes: looking for a thing tied to a rope failed: " + e.Message);
                }
            }

            return null;
        }

        // Lets go of the thing tied by this tag, if it's loaded here.
        internal static void Untie(long tag, string why)
        {
            TiedThing tied = TiedThing.ByTag(tag);
            if (tied != null)
            {
                tied.Release(why);
            }
        }

        private static FieldInfo s_instancesField;
        private static int s_findFails;
        private static int s_heldLogs;

        // A build's piece tied to a rope counts as supported, and so does one carrying a
        // DraggedThing.
        [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
        internal static class SupportPatch
        {
            [HarmonyPostfix]
            private static void HeldByRope(WearNTear __instance, ref bool __result)
            {
                // This only ever turns a false result into true. Pieces that already have support
                // are never touched.
                if (__result || __instance == null)
                {
                    return;
                }

                try
                {
                    ZNetView nview = __instance.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid() && nview.GetZDO().GetLong(KeyThing) != 0)
                    {
                        // Any non-zero tag counts, even one with no TiedThing loaded in this game.
                        // This keeps a piece standing on games that only follow it.
                        __result = true;
                        if (s_heldLogs++ < 3)
                        {
                            Log(Utils.GetPrefabName(__instance.gameObject) +
                                " is held up by its rope (nothing else holds it).");
                        }
                    }
                    else if (__instance.GetComponent<DraggedThing>() != null)
                    {
                        __result = true;
                    }
                }
                catch
                {
                }
            }
        }

        // The alternate interact while the local player carries a ring ties the target to a
        // rope instead of its normal use.
        [HarmonyPatch(typeof(Player), "Interact")]
        internal static class InteractPatch
        {
            [HarmonyPrefix]
            private static bool TieInstead(Player __instance, GameObject go, bool hold, bool alt)
            {
                try
                {
                    if (!alt || hold || Ropes.CarryFrom == null || __instance != Player.m_localPlayer)
                    {
                        return true;
                    }

                    // Returning false skips the original Interact, so a handled tie never also
                    // uses or picks up the object.
                    return !TryTie(__instance, go);
                }
                catch (Exception e)
                {
                    PackBeastsPlugin.Log.LogWarning("Ropes: tying a thing failed: " + e.Message);
                    return true;
                }
            }
        }
    }

    // One thing tied to a rope, on every game that has it loaded. A loose thing
    // (RopeThings.KindLoose) hangs on a joint while this game owns it. A build's piece
    // (RopeThings.KindPiece) is moved by its owner to hang below the ring, and the other games
    // follow its position. When the tag on its ZDO no longer matches, this game lets go too.
    internal sealed class TiedThing : MonoBehaviour
    {
        internal long Tag;
        internal int Kind;

        private Vector3 m_attach;
        private ZNetView m_nview;
        private Rigidbody m_body;
        private WearNTear m_wear;
        private ItemDrop m_item;
        private bool m_pickupWas;
        private bool m_destroyWas;
        private bool m_ready;
        private ConfigurableJoint m_joint;
        private float m_jointLength = -1f;
        private Vector3 m_jointAnchor;
        private Vector3 m_ringPoint;
        private float m_length;
        private float m_bottom;
        private float m_boundAt = -100f;
        private float m_nextWearReset;
        private bool m_moved;
        private int m_logs;
        private float m_nextTagLook;

        private static int s_forgotLogs;
        private static FieldInfo s_wearColliders;
        private static MethodInfo s_clearSupport;
        private static int s_groundMask;

        internal static TiedThing ByTag(long tag)
        {
            if (tag == 0)
            {
                return null;
            }

            TiedThing t;
            return s_all.TryGetValue(tag, out t) && t != null ? t : null;
        }

        internal Vector3 AttachPoint
        {
            get { return transform.TransformPoint(m_attach); }
        }

        internal void Init(long tag, int kind, Vector3 attach)
        {
            // Calling again with the same tag keeps the current state. Bind, not Init, refreshes
            // length and attach point.
            if (m_ready && Tag == tag)
            {
                return;
            }

            TiedThing old;
            // The old key is removed only if it still maps to this component, so another thing's
            // entry is never dropped.
            if (Tag != 0 && s_all.TryGetValue(Tag, out old) && old == this)
            {
                s_all.Remove(Tag);
            }

            Tag = tag;
            Kind = kind;
            m_attach = attach;
            s_all[tag] = this;

            m_nview = GetComponent<ZNetView>();
            m_body = kind == RopeThings.KindLoose ? GetComponent<Rigidbody>() : null;
            m_wear = GetComponent<WearNTear>();
            m_item = GetComponent<ItemDrop>();
            // The original pickup and auto-destroy flags are saved only on the first Init. A
            // re-init under a new tag would otherwise save the already-cleared false values, and
            // OnDestroy would restore those.
            if (m_item != null && !m_ready)
            {
                // Keep a tied item from being picked up or cleaned away while it hangs.
                m_pickupWas = m_item.m_autoPickup;
                m_destroyWas = m_item.m_autoDestroy;
                m_item.m_autoPickup = false;
                m_item.m_autoDestroy = false;
            }

            bool any;
            Bounds box = RopeThings.BoundsOf(gameObject, out any);
            // This is the distance from the knot down to the thing's lowest point, never negative.
            // For a knot at y 10 with bounds down to 8.5, it is 1.5 m.
            m_bottom = any ? Mathf.Max(0f, AttachPoint.y - box.min.y) : 0f;
            m_ready = true;
            RopeThings.Log("found the " + RopeThings.KindName(kind) + " " + Utils.GetPrefabName(gameObject) +
                " tied to a rope (" + (m_nview != null && m_nview.IsOwner() ? "run by this game" : "run by another game") +
                ", " + m_bottom.ToString("0.00") + " m below its knot).");
        }

        internal void Bind(TieRing ring, Ropes.Entry entry)
        {
            if (ring == null)
            {
                return;
            }

            m_ringPoint = ring.RopePoint;
            m_length = entry.Length;
            m_attach = entry.Attach;
            m_boundAt = Time.time;
        }

        private bool Bound
        {
            // Holding continues only while Bind was called within the last 1.5 s. If the ring
            // stops binding, a loose thing loses its joint and a piece stops moving.
            get { return Time.time - m_boundAt < 1.5f; }
        }

        private void FixedUpdate()
        {
            if (!m_ready || m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            try
            {
                // The ZDO tag is compared once a second, not every physics step.
                if (Time.time >= m_nextTagLook)
                {
                    m_nextTagLook = Time.time + 1f;
                    long now = m_nview.GetZDO().GetLong(RopeThings.KeyThing);
                    if (now != Tag)
                    {
                        // Another game took the thing off this rope: stop holding it here too.
                        if (s_forgotLogs++ < 8)
                        {
                            RopeThings.Log(Utils.GetPrefabName(gameObject) + " was let go of on another game (" +
                                (now == 0 ? "its rope was taken down there" : "it's on another rope now") + "); this game lets go of it too" +
                                (m_item != null ? " (it can be picked up and cleaned away again)" : "") + ".");
                        }

                        // Destroying the component runs OnDestroy, which drops the joint and
                        // restores the item flags.
                        Destroy(this);
                        return;
                    }
                }

                if (Kind == RopeThings.KindLoose)
                {
                    // The joint exists only on the owner. Everyone else, or a thing no longer
                    // bound, has its joint removed and is left to synced physics.
                    if (Bound && m_nview.IsOwner() && m_body != null)
                    {
                        Hold();
                    }
                    else
                    {
                        DropJoint();
                    }
                }
                else if (Bound)
                {
                    if (m_nview.IsOwner())
                    {
                        Hang(Time.fixedDeltaTime);
                    }
                    else
                    {
                        Follow(Time.fixedDeltaTime);
                    }
                }
            }
            catch (Exception e)
            {
                if (m_logs++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning("Ropes: holding a thing on its rope failed: " + e.Message);
                }
            }
        }

        // Hangs a loose body on a ConfigurableJoint anchored at the ring: its travel is limited
        // to the rope's length by a soft spring sized for its mass (HangDoll.RopeSpring), its
        // rotation is left free. The joint is reset when the rope's length or the ring moves.
        private void Hold()
        {
            // The anchor is recomputed every step but is written to the joint only when the rope
            // length or ring point changes.
            Vector3 anchor = m_body.transform.InverseTransformPoint(AttachPoint);
            if (m_joint == null)
            {
                m_joint = m_body.gameObject.AddComponent<ConfigurableJoint>();
                m_joint.autoConfigureConnectedAnchor = false;
                // With no connected body, connectedAnchor is a world position, so the ring point
                // is used as given.
                m_joint.connectedBody = null;

                m_joint.xMotion = m_joint.yMotion = m_joint.zMotion = ConfigurableJointMotion.Limited;
                m_joint.angularXMotion = m_joint.angularYMotion = m_joint.angularZMotion = ConfigurableJointMotion.Free;

                m_joint.projectionMode = JointProjectionMode.None;
                m_joint.enablePreprocessing = false;
                float driveSpring, driveDamper;
                HangDoll.RopeSpring(m_body.mass, out driveSpring, out driveDamper);
                m_joint.linearLimitSpring = new SoftJointLimitSpring
                {
                    spring = driveSpring,
                    damper = driveDamper,
                };
                m_jointLength = -1f;

                if (m_logs++ < 2)
                {
                    RopeThings.Log(Utils.GetPrefabName(gameObject) + " hangs on its rope (" + m_body.mass.ToString("0.#") +
                        " kg, rope " + TieRings.Format(m_length) + ", " +
                        Vector3.Distance(AttachPoint, m_ringPoint).ToString("0.0") + " m from the ring now).");
                }
            }

            // The joint is rewritten only when the length changes by more than 1 mm or the ring
            // point moves more than 1 mm (1e-6 squared). Writing it every step would keep waking
            // the body.
            if (Mathf.Abs(m_jointLength - m_length) > 0.001f || (m_jointAnchor - m_ringPoint).sqrMagnitude > 1e-6f)
            {
                m_joint.anchor = anchor;
                m_joint.connectedAnchor = m_ringPoint;
                // The limit never drops below 0.2 m, which matches HangKnot's minimum drop.
                m_joint.linearLimit = new SoftJointLimit { limit = Mathf.Max(0.2f, m_length), contactDistance = 0.02f };
                m_jointLength = m_length;
                m_jointAnchor = m_ringPoint;
                // A sleeping body would ignore the new limit until something else woke it.
                m_body.WakeUp();
            }
        }

        private void DropJoint()
        {
            if (m_joint == null)
            {
                return;
            }

            Destroy(m_joint);
            m_joint = null;
            if (m_body != null)
            {
                m_body.WakeUp();
            }
        }

        // Where a thing's knot hangs: the rope's length straight below the ring, or raised so
        // the thing's bottom rests on the ground found under the ring (but still below the ring).
        internal static Vector3 HangKnot(Vector3 ring, float length, float bottom, float ground)
        {
            // The knot hangs the rope's length below the ring, or at least 0.2 m. It is raised if
            // the thing's bottom would sink below the ground. For example, with the ring at y 10,
            // a 5 m rope, a bottom of 1 and ground at 6: the knot would be at 5 with the bottom at
            // 4, so the knot is raised to min(9.95, 7) = 7.
            Vector3 knot = ring + Vector3.down * Mathf.Max(0.2f, length);
            if (!float.IsNegativeInfinity(ground) && knot.y - bottom < ground)
            {
                // The knot always stays at least 5 cm below the ring, even when the ground is
                // higher than that.
                knot.y = Mathf.Min(ring.y - 0.05f, ground + bottom);
            }

            return knot;
        }

        // The owner moves a build's piece toward where its knot should hang and writes the new
        // position to its ZDO; the wear state is reset now and then while it moves.
        private void Hang(float dt)
        {
            float ground = GroundUnderRing();
            Vector3 want = HangKnot(m_ringPoint, m_length, m_bottom, ground);

            Vector3 have = AttachPoint;
            Vector3 diff = want - have;
            float distance = diff.magnitude;
            if (distance < 0.002f)
            {
                SettleWear();
                return;
            }

            // More than 6 m off: jump there at once.
            Vector3 step = distance > 6f ? diff : Vector3.MoveTowards(Vector3.zero, diff, Mathf.Max(1.5f, distance * 3f) * dt);
            transform.position += step;
            // Other games read this ZDO position in Follow, so it is written on every step of the
            // move.
            m_nview.GetZDO().SetPosition(transform.position);

            if (!m_moved && m_logs++ < 4)
            {
                RopeThings.Log(Utils.GetPrefabName(gameObject) + " goes to hang " + distance.ToString("0.00") +
                    " m away, its knot " + (m_ringPoint.y - want.y).ToString("0.00") + " m below the ring" +
                    (want.y > m_ringPoint.y - m_length + 0.01f ? " (standing on what's under it)" : "") + ".");
            }

            m_moved = true;
            // The wear state is refreshed at most once a second while moving, and once more by
            // SettleWear when the thing stops.
            if (Time.time >= m_nextWearReset)
            {
                m_nextWearReset = Time.time + 1f;
                ResetWear();
            }
        }

        private void Follow(float dt)
        {
            Vector3 want = m_nview.GetZDO().GetPosition();
            Vector3 have = transform.position;
            float distance = Vector3.Distance(want, have);
            if (distance < 0.002f)
            {
                SettleWear();
                return;
            }

            // Followers close the gap twice as fast as the owner moves, so they catch up to the
            // synced position. Past 6 m they snap straight there.
            transform.position = distance > 6f ? want : Vector3.MoveTowards(have, want, Mathf.Max(1.5f, distance * 6f) * dt);
            m_moved = true;
            if (Time.time >= m_nextWearReset)
            {
                m_nextWearReset = Time.time + 1f;
                ResetWear();
            }
        }

        // Once it stops moving, reset the structure state once more and stop.
        private void SettleWear()
        {
            if (!m_moved)
            {
                return;
            }

            m_moved = false;
            ResetWear();
        }

        // WearNTear caches its colliders and its support; after a move both are stale, so the
        // collider list is dropped and the cached support cleared.
        private void ResetWear()
        {
            if (m_wear == null)
            {
                return;
            }

            if (s_wearColliders == null)
            {
                s_wearColliders = AccessTools.Field(typeof(WearNTear), "m_colliders");
            }

            if (s_clearSupport == null)
            {
                s_clearSupport = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
            }

            try
            {
                // Clearing the cached colliders lets WearNTear gather them again at the new place.
                // Any reflection failure is ignored and the move goes on.
                s_wearColliders?.SetValue(m_wear, null);
                s_clearSupport?.Invoke(m_wear, null);
            }
            catch
            {
            }
        }

        // The highest hit of a ray down from just below the ring, ignoring this thing itself;
        // negative infinity when nothing is found within reach.
        private float GroundUnderRing()
        {
            if (s_groundMask == 0)
            {
                s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            Vector3 from = m_ringPoint + Vector3.down * 0.1f;
            // The reach is the rope's length plus how far the thing hangs below its knot, plus 0.5
            // m.
            float reach = m_length + m_bottom + 0.5f; // nothing further down can be the thing's floor
            int count = Physics.RaycastNonAlloc(from, Vector3.down, s_hits, reach, s_groundMask, QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                Collider c = s_hits[i].collider;
                // The thing's own colliders and whatever Ropes treats as ignorable are skipped, so
                // it can't stand on itself.
                if (c == null || c.transform.IsChildOf(transform) || Ropes.Ignorable(c))
                {
                    continue;
                }

                top = Mathf.Max(top, s_hits[i].point.y);
            }

            return top;
        }

        // Let go: the joint goes, the tag is cleared, and a build's piece is lowered onto
        // whatever is under it.
        internal void Release(string why)
        {
            try
            {
                DropJoint();

                if (m_nview != null && m_nview.IsValid())
                {
                    // Ownership is claimed before the tag is cleared, so this game writes the ZDO.
                    // Every other game then sees the changed tag within a second and lets go too.
                    m_nview.ClaimOwnership();
                    m_nview.GetZDO().Set(RopeThings.KeyThing, 0L);
                    if (Kind == RopeThings.KindPiece)
                    {
                        PutDown();
                    }
                }

                RopeThings.Log(Utils.GetPrefabName(gameObject) + " let go: " + why + ".");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Ropes: letting go of a tied thing failed: " + e.Message);
            }

            // The component is destroyed even when releasing threw, so a failed release can't
            // leave the thing held.
            Destroy(this);
        }

        // Lowers a released piece onto the highest thing found up to 40 m below it; it is only
        // ever moved down.
        private void PutDown()
        {
            if (s_groundMask == 0)
            {
                s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            bool any;
            Bounds box = RopeThings.BoundsOf(gameObject, out any);
            if (!any)
            {
                return;
            }

            // The ray starts 5 cm above the thing's bottom, so a surface flush with its underside
            // is still hit. Anything more than 40 m below is not found.
            int count = Physics.RaycastNonAlloc(new Vector3(box.center.x, box.min.y + 0.05f, box.center.z), Vector3.down, s_hits, 40f, s_groundMask, QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                Collider c = s_hits[i].collider;
                if (c == null || c.transform.IsChildOf(transform) || Ropes.Ignorable(c))
                {
                    continue;
                }

                top = Mathf.Max(top, s_hits[i].point.y);
            }

            if (float.IsNegativeInfinity(top))
            {
                return;
            }

            float down = box.min.y - top;
            // A piece already resting on something, or above nothing found, stays where it is. It
            // is never moved up.
            if (down <= 0.01f)
            {
                return;
            }

            transform.position += Vector3.down * down;
            m_nview.GetZDO().SetPosition(transform.position);
            ResetWear();
            RopeThings.Log(Utils.GetPrefabName(gameObject) + " put down " + down.ToString("0.00") + " m onto what's under it.");
        }

        private void OnDestroy()
        {
            TiedThing t;
            // The registry entry is removed only if it still points at this component, since a
            // later Init may have replaced it.
            if (Tag != 0 && s_all.TryGetValue(Tag, out t) && t == this)
            {
                s_all.Remove(Tag);
            }

            if (m_joint != null)
            {
                Destroy(m_joint);
            }

            if (m_item != null && m_ready)
            {
                m_item.m_autoPickup = m_pickupWas;
                m_item.m_autoDestroy = m_destroyWas;
            }
        }

        private static readonly Dictionary<long, TiedThing> s_all = new Dictionary<long, TiedThing>();
        /// <summary>
        /// One buffer serves every raycast here, which only works because they run on the main
        /// thread. Only the first 16 hits of a ray are considered.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
    }
}
