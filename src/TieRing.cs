using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts {
    // A ring ropes are tied to. Hover it and press the use key to set its rope length.
    public class TieRing : MonoBehaviour, Hoverable, Interactable, TextReceiver {
        /// <summary>
        /// The network view this ring lives on; every read and write of ropes, length and tag goes
        /// through its ZDO.
        /// </summary>
        private ZNetView m_nview;
        // The rope list last read off the ZDO, so the visuals only rebuild when it really changes.
        private uint m_seen = uint.MaxValue;
        /// <summary>
        /// Bytes behind m_ropes; compared byte for byte so a new revision with the same ropes
        /// doesn't rebuild anything.
        /// </summary>
        private byte[] m_ropeData;
        /// <summary>
        /// The rope build version the views were made for; -1 forces a rebuild on the next Update.
        /// </summary>
        private int m_built = -1;
        private readonly List<Ropes.Entry> m_ropes = new List<Ropes.Entry>();
        private readonly List<RopeView> m_views = new List<RopeView>();
        private float m_nextCheck, m_since = -1f;
        private const float SettleTime = 10f; // Don't judge whether strung rope's other end is still there while the world settles
        private const int MissingChecks = 3; // ... and then judge three times
        /// <summary>
        /// Rope id to how many checks in a row its far end was found missing; cleared as soon as it
        /// is seen again.
        /// </summary>
        private readonly Dictionary<int, int> m_missing = new Dictionary<int, int>();
        private Transform m_mount, m_ring;
        private Vector3 m_rope;
        private bool m_fitted;
        private float m_nextFit;
        private int m_fits;
        private static int s_fitMask;
        private static int s_relinkLogged;
        private static int s_lengthLogs;
        private static int s_failLogged;

        /// <summary>
        /// A ring joins TieRings.All before its ZDO may be valid; the takedown hook is only wired
        /// when it already is.
        /// </summary>
        private void Awake() {
            m_nview = GetComponent<ZNetView>();
            TieRings.All.Add(this);
            var wnt = GetComponent<WearNTear>();
            if (wnt != null && m_nview != null && m_nview.IsValid()) wnt.m_onDestroyed += LetGoOfThings;
        }

        // A takedown is no break in the rope: whatever these ropes held is set free first.
        private void LetGoOfThings() {
            try {
                foreach (var e in RopeList) {
                    if (e.Thing == 0L) continue;
                    // Untie needs the thing found by its tag; when it isn't loaded, Find is tried
                    // first so it can still be let go.
                    if (TiedThing.ByTag(e.Thing) == null) RopeThings.Find(e, this); // the animal may be out of the world right now
                    RopeThings.Untie(e.Thing, "its ring was taken down");
                }
            } catch (Exception ex) { PackBeastsPlugin.Log.LogWarning("Ropes: letting go of what a ring's ropes hold failed: " + ex.Message); }
        }
        private void Start() { Fit(); }

        // Raised up off its mount so the rope visibly leaves the ring.
        internal void Fit() {
            // Both parts are looked up by name once and kept; if either is missing, its placement
            // is skipped but the rope point is still set.
            if (m_mount == null) m_mount = transform.Find("sylero_tiering_mount");
            if (m_ring == null) m_ring = transform.Find("sylero_tiering_ring");
            // The mount lies against whatever it is set against: that surface is found first.
            Vector3 at = transform.position, seat = Surface(at), f = Flat(transform.forward);
            // Up means set on top of something (normal pointing up); a ring under a ceiling or on
            // a wall hangs its rope downward.
            bool up = seat.y > 0.5f;
            // LookRotation needs an up vector not parallel to the forward one, so on floors and
            // ceilings the flat facing stands in for it.
            Quaternion lying = Quaternion.LookRotation(seat, Mathf.Abs(seat.y) < 0.9f ? Vector3.up : f);
            Vector3 side = Mathf.Abs(seat.y) < 0.5f ? Flat(lying * Vector3.right) : f;
            Vector3 outward = up ? Vector3.up : Vector3.down;
            // The ring sits 4.5 cm off the surface and 5.6 cm up or down; the rope starts 6 cm
            // further along the same way.
            Vector3 h = at + seat * TieRings.EyeOut + outward * 0.056f;
            m_rope = h + outward * TieRings.RingRadius;
            if (m_mount != null) m_mount.SetPositionAndRotation(at, lying);
            if (m_ring != null) m_ring.SetPositionAndRotation(h, Quaternion.LookRotation(Vector3.Cross(side, Vector3.up).normalized, Vector3.up));
            m_fitted = true;
            // Only the owner writes the rope point, and only when it moved by more than 1 mm
            // (squared 1e-6), to avoid needless ZDO traffic.
            if (Valid && m_nview.IsOwner()) {
                var zdo = m_nview.GetZDO();
                if ((zdo.GetVec3(TieRings.KeyRopePoint, Vector3.zero) - m_rope).sqrMagnitude > 1e-6f) zdo.Set(TieRings.KeyRopePoint, m_rope);
            }
        }

        // The surface the ring is set against: probed in six directions around it, the nearest solid hit wins (its own
        // colliders and rope parts are skipped).
        private Vector3 Surface(Vector3 p) {
            // The mask is built once; 0 means not built yet.
            if (s_fitMask == 0) s_fitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 f = Flat(transform.forward), side = Vector3.Cross(Vector3.up, f);
            Vector3[] dirs = { Vector3.down, Vector3.up, -f, f, -side, side };
            float hit = float.MaxValue; Vector3 n = Vector3.up;
            foreach (var d in dirs) {
                // Each ray starts 4 cm behind the ring and runs 14 cm, so it still hits a surface
                // the ring's centre sits slightly inside.
                foreach (var h in Physics.RaycastAll(p - d * 0.04f, d, 0.14f, s_fitMask, QueryTriggerInteraction.Ignore)) {
                    if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.collider.GetComponentInParent<RopePart>() != null) continue;
                    // Near-zero normals are skipped; with no hit at all the surface counts as a
                    // floor (up).
                    if (h.distance >= hit || h.normal.sqrMagnitude < 0.5f) continue;
                    hit = h.distance; n = h.normal.normalized;
                }
            }
            return n;
        }

        /// <summary>
        /// A vertical vector has no flat direction, so world forward is used instead of dividing by
        /// nearly zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward; }

        private void OnDestroy() {
            TieRings.All.Remove(this);
            // Registering 0 drops this ring's old tag from the lookup so ByUid no longer finds a
            // destroyed ring.
            TieRings.Register(this, 0L, m_uid);
            m_uid = 0;
            ClearViews();
            // A rope being carried from this ring has nothing to start from any more.
            if (Ropes.CarryFrom == this) Ropes.CarryFrom = null;
        }

        // ----- access -----

        private bool Valid => m_nview != null && m_nview.IsValid();

        /// <summary>
        /// The this != null check catches a Unity object already destroyed while a reference to it
        /// is still held.
        /// </summary>
        internal bool IsValidRing => this != null && Valid;

        internal ZDOID Id => !Valid ? ZDOID.None : m_nview.GetZDO().m_uid;

        private long m_uid;

        // The identity lives in the ZDO, not in the object.
        internal long Uid => Valid ? m_nview.GetZDO().GetLong(TieRings.KeyUid) : 0L;

        private void KeepTag() {
            long want = Uid;
            // Only the owner may hand out a tag; others wait until the owner's tag arrives through
            // the ZDO.
            if (want == 0 && m_nview.IsOwner()) { want = TieRings.NewUid(); m_nview.GetZDO().Set(TieRings.KeyUid, want); }
            if (want != 0 && want != m_uid && m_nview.IsOwner()) {
                var other = TieRings.ByUid(want); // another ring already wears that tag (a copied object, an old count): give this one a new one
                if (other != null && other != this) { want = TieRings.NewUid(); m_nview.GetZDO().Set(TieRings.KeyUid, want); }
            }
            // Register moves the lookup from the old tag to the new one, keeping each tag pointing
            // at one ring.
            if (want != m_uid) TieRings.Register(this, want, m_uid);
            m_uid = want;
        }

        // The length the builder set for this one, metres; 0 = not set, use the default.
        internal float SetLength {
            get {
                float set = Valid ? m_nview.GetZDO().GetFloat(TieRings.KeyLength) : 0f;
                // Stored values are clamped to 0.5–30 m on read; zero or negative means unset.
                return set > 0f ? Mathf.Clamp(set, TieRings.MinLength, TieRings.MaxLength) : 0f;
            }
        }
        internal float Length => SetLength > 0 ? SetLength : (Leashes.TieLength != null ? Leashes.TieLength.Value : 5f);
        internal Vector3 RopePoint { get { if (!m_fitted) Fit(); return m_rope; } }
        internal List<Ropes.Entry> RopeList { get { ReadRopes(); return m_ropes; } }
        internal int RopeCount => RopeList.Count;

        // ----- activation -----

        public string GetHoverName() => "Tie-up ring";
        public float GetHoverOffset() => 0f;
        public string GetHoverText() {
            if (!Valid) return "";
            string s = "Tie-up ring\nRope: " + TieRings.Format(Length);
            // Without access the hover shows the length but offers no actions.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return Ropes.Localize(s + "\n$piece_noaccess");
            s += "\n[<color=yellow><b>$KEY_Use</b></color>] Set the rope length";
            s += Ropes.HoverLines(this);
            if (Leashes.Key != null && Leashes.LeadingAny()) s += "\n[<color=yellow><b>" + TameControls.KeyText(Leashes.Key.Value) + "</b></color>] Tie the creatures you lead here";
            return Ropes.Localize(s);
        }
        public bool Interact(Humanoid user, bool hold, bool alt) {
            if (hold || !Valid) return false;
            if (alt) return Ropes.AltInteract(this, user);
            // Returning true without access consumes the press so nothing else handles it.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            if (TextInput.instance == null) return false;
            TextInput.instance.RequestText(this, "Rope length in metres (" + TieRings.MinLength.ToString("0.0", CultureInfo.InvariantCulture) +
                                                 " to " + TieRings.MaxLength.ToString("0", CultureInfo.InvariantCulture) + ")", 6);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetText() => Length.ToString("0.##", CultureInfo.InvariantCulture);
        public void SetText(string text) {
            try {
                if (!Valid || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
                var p = Player.m_localPlayer;
                if (!TieRings.ParseLength(text, out float value)) { if (p != null) p.Message(MessageHud.MessageType.Center, "Type a length in metres, like 2.5"); return; }
                // Ownership is claimed before writing so the ZDO change is kept and sent on.
                m_nview.ClaimOwnership();
                m_nview.GetZDO().Set(TieRings.KeyLength, value);
                int n = SetHangingLengths(value); // a rope hanging from it follows the new length
                if (p != null) p.Message(MessageHud.MessageType.Center, "Rope: " + TieRings.Format(value) + (n > 0 ? (n == 1 ? " (and the rope hanging from it)" : " (and the ropes hanging from it)") : ""));
                if (s_lengthLogs++ < 10) PackBeastsPlugin.Log.LogInfo("Ropes: a ring's rope length set to " + TieRings.Format(value) + (n > 0 ? "; " + n + " hanging rope" + (n == 1 ? "" : "s") + " from it follow" : "") + ".");
            } catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Setting a ring's rope failed: " + e.Message); }
        }

        // ----- its ropes -----

        private void ReadRopes() {
            if (!Valid) { m_ropes.Clear(); return; }
            var zdo = m_nview.GetZDO();
            // DataRevision changes on any ZDO write, so this skips the byte read while nothing
            // changed at all.
            if (zdo.DataRevision == m_seen) return;
            m_seen = zdo.DataRevision;
            var data = zdo.GetByteArray(Ropes.KeyRopes);
            // Data written again unchanged leaves the list and views as they are.
            if (Same(data, m_ropeData)) return;
            m_ropeData = data;
            m_ropes.Clear();
            m_ropes.AddRange(Ropes.Read(data));
            m_built = -1; // rebuild the visuals
        }
        private static bool Same(byte[] a, byte[] b) {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private void Save(List<Ropes.Entry> list) {
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(Ropes.KeyRopes, Ropes.Write(list));
            // Reading back at once keeps m_ropes in step with what was just written.
            ReadRopes();
        }

        internal bool AddRope(Ropes.Entry e) {
            if (!Valid) return false;
            var list = new List<Ropes.Entry>(RopeList);
            // A ring holds at most four ropes.
            if (list.Count >= Ropes.MaxPerRing) return false;
            int id = 1;
            // The new id is one past the highest in use, so ids stay unique even after ropes were
            // removed; with none, it is 1.
            foreach (var x in list) if (x.Id >= id) id = x.Id + 1;
            e.Id = id;
            list.Add(e);
            Save(list);
            return true;
        }

        internal int SetHangingLengths(float length) {
            if (!Valid) return 0;
            var list = new List<Ropes.Entry>(RopeList);
            float longest = Ropes.Longest != null ? Ropes.Longest.Value : 30f;
            int n = 0;
            for (int i = 0; i < list.Count; i++) {
                var e = list[i];
                if (!e.Hanging) continue;
                float want = Mathf.Clamp(length, 0.5f, longest);
                // Ropes already within 1 mm of the length are not counted or saved.
                if (Mathf.Abs(e.Length - want) < 0.001f) continue;
                e.Length = want;
                list[i] = e;
                n++;
            }
            if (n > 0) Save(list);
            return n;
        }

        // One rope's length; a strung rope is never made shorter than the gap between its rings. -1 when there is no such rope.
        internal float SetRopeLength(int index, float length) {
            if (!Valid) return -1f;
            var list = new List<Ropes.Entry>(RopeList);
            if (index < 0 || index >= list.Count) return -1f;
            var e = list[index];
            float longest = Ropes.Longest != null ? Ropes.Longest.Value : 30f;
            float want = Mathf.Clamp(length, 0.5f, longest);
            // E.g. rings 6 m apart and 4 m asked: the rope is kept at 6 m.
            if (e.Strung) want = Mathf.Max(want, Vector3.Distance(RopePoint, e.Point));
            float was = e.Length;
            e.Length = want;
            list[index] = e;
            Save(list);
            if (s_lengthLogs++ < 10) PackBeastsPlugin.Log.LogInfo("Ropes: a " + (e.Strung ? "strung" : "hanging") + " rope's length set to " + TieRings.Format(want) + " (was " + TieRings.Format(was) +
                                                                   (want > length + 0.01f ? "; asked for " + TieRings.Format(length) + ", the gap is longer" : "") + ").");
            return want;
        }

        internal bool RemoveRope(int index) {
            if (!Valid) return false;
            var list = new List<Ropes.Entry>(RopeList);
            if (index < 0 || index >= list.Count) return false;
            // The tied thing is let go before its rope disappears, or it would stay tied to
            // nothing.
            if (list[index].Thing != 0L) RopeThings.Untie(list[index].Thing, "its rope was taken down");
            list.RemoveAt(index);
            Save(list);
            return true;
        }

        private void ClearViews() { foreach (var rv in m_views) rv.Destroy(); m_views.Clear(); }

        private void Update() {
            try {
                if (!Valid) { // the ZDO shows up a tick after the ring does
                    if (Time.time >= m_nextFit) { m_nextFit = Time.time + 0.05f; Fit(); }
                    return;
                }
                // Three extra fits after 1.5 s, 3 s and 4.5 s catch pieces built around the ring
                // after it was placed.
                if (m_fits < 3 && Time.time >= m_nextFit) { // fit once more a few times, spread out
                    m_fits++;
                    m_nextFit = Time.time + 1.5f * m_fits;
                    Fit();
                }
                // The settle window is timed from the first tick with a valid ZDO, not from Awake.
                if (m_since < 0f) m_since = Time.time;
                KeepTag();                  // name it before anything is tied to it
                ReadRopes();
                if (m_ropes.Count == 0) { if (m_views.Count > 0) ClearViews(); return; }
                // Any change to the shared build version rebuilds every ring's views, not just
                // changed ones.
                if (m_built != Ropes.BuildVersion) { // rebuilt whatever anyone changes
                    m_built = Ropes.BuildVersion;
                    ClearViews();
                    for (int i = 0; i < m_ropes.Count; i++) m_views.Add(new RopeView(this, i, m_ropes[i]));
                }
                if (Time.time >= m_nextCheck) {
                    // Spreading checks over 2 to 2.75 s by instance id keeps rings from all
                    // checking on the same frame.
                    m_nextCheck = Time.time + 2f + (GetInstanceID() & 3) * 0.25f;
                    // Only the ZDO's owner judges them.
                    if (m_nview.IsOwner()) CheckEnds();
                }
                var cam = Ropes.CameraAt();
                var wind = Ropes.Wind();
                float dt = Time.deltaTime;
                foreach (var rv in m_views) rv.Tick(dt, cam, wind);
            } catch (Exception e) {
                if (s_failLogged++ < 3) PackBeastsPlugin.Log.LogWarning("Drawing a ring's ropes failed: " + e.Message);
            }
        }

        // Each rope's far end is checked now and then: a tied thing that stays gone is let go, a strung rope whose other ring
        // stays gone hangs free, one whose other ring is found again is relinked, and a loose end lying at another ring is
        // strung to it again.
        private void CheckEnds() {
            bool saved = false;
            // Works on a copy so the cached list only changes through Save.
            var list = new List<Ropes.Entry>(m_ropes);
            float longest = Ropes.Longest != null ? Ropes.Longest.Value : 30f;
            for (int i = 0; i < list.Count; i++) {
                var e = list[i];
                if (e.Thing != 0) {
                    // Within the settle window or with the far end's zone unloaded, a missing
                    // thing isn't counted against it.
                    if (TiedThing.ByTag(e.Thing) != null || (Time.time - m_since < SettleTime) || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(e.Point)) {
                        m_missing.Remove(e.Id); continue;
                    }
                    // A tied thing must be missing five checks in a row (about ten seconds) before
                    // it is let go.
                    m_missing.TryGetValue(e.Id, out int n); if (++n < 5) { m_missing[e.Id] = n; continue; }
                    m_missing.Remove(e.Id);
                    if (s_relinkLogged++ < 8) PackBeastsPlugin.Log.LogInfo("Ropes: the " + RopeThings.KindName(e.Kind) + " tied to a rope isn't there any more (picked up, broken or moved away); the rope hangs free.");
                    e.Thing = 0; e.Kind = 0;
                    list[i] = e; saved = true;
                    continue;
                }
                if (!e.Strung) { // a loose end lying at another ring is tied to it again
                    if (!e.Loose) continue;
                    var near = TieRings.Near(e.Point, 0.25f, this);
                    // A ring already joined to this one, or farther than the longest rope plus 0.5
                    // m, is not strung to.
                    if (near == null || Ropes.Joined(this, near) || Vector3.Distance(RopePoint, near.RopePoint) > longest + 0.5f) continue;
                    e.Strung = true; e.Loose = false; e.Other = near.Uid; e.Point = near.RopePoint;
                    e.Length = Mathf.Max(e.Length, Vector3.Distance(RopePoint, e.Point));
                    list[i] = e; saved = true;
                    if (s_relinkLogged++ < 5) PackBeastsPlugin.Log.LogInfo("Ropes: a rope that came loose when the world loaded is tied to its other ring again.");
                    continue;
                }
                var other = Ropes.RingOf(e, this);
                // The end is counted gone only once the settle window has passed and it stayed missing a few checks in a row.
                if (other != null) {
                    m_missing.Remove(e.Id); // found again
                    long uid = other.Uid;
                    var opt = other.RopePoint;
                    if (uid == 0 || e.Other == uid) {
                        // Already agreed and not moved: left as it is.
                        var moved = (e.Point - opt).sqrMagnitude;
                        // 0.0025 squared is a 5 cm move; smaller moves are not saved.
                        if (!(moved > 0.0025f) && !e.Loose) continue;
                    }
                    if (e.Other != uid) { if (s_relinkLogged++ < 5) PackBeastsPlugin.Log.LogInfo("Ropes: a rope found its other ring again."); }
                    if (uid != 0) e.Other = uid; // remember the tag it reported, even if it wasn't there to compare with yet
                    e.Point = opt; e.Loose = false;
                    list[i] = e; saved = true;   // the length is kept
                } else {
                    if (Time.time - m_since < SettleTime) { m_missing.Remove(e.Id); continue; }
                    if (Ropes.EndOf(e, this, out _, out bool settled)) {
                        // An end still loading resets the count instead of adding to it.
                        if (!settled) { m_missing.Remove(e.Id); continue; }
                    }
                    // Three missing checks in a row turn the rope into a hanging one; its length
                    // is kept.
                    m_missing.TryGetValue(e.Id, out int n); if (++n < MissingChecks) { m_missing[e.Id] = n; continue; }
                    m_missing.Remove(e.Id);
                    e.Strung = false; e.Other = 0; e.Loose = false;
                    list[i] = e; saved = true;
                }
            }
            // One save for all changes made in the pass.
            if (saved) Save(list);
        }
    }
}
