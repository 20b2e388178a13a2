/*
 * Stands a physics ragdoll in for a leashed creature, hung from the leash by a soft rope joint on
 * one of its parts, while the creature's own renderers are hidden. Make copies the game's ragdoll
 * prefab from the creature's death effects, or builds a doll from its skeleton, poses and dresses
 * it in copies of the creature's renderers, then finds the neck part, tunes the rigidbodies, hangs
 * held gear, ties the rope with SetRope and sets up collision rules. From then on FixedUpdate runs
 * BumpStep, pushes parts out of nearby characters and runs the shake and gap watches, LateUpdate
 * swings held gear, and Bumped and Touched record what a part met for the next step and for the
 * logs. Static caches of prefabs, build failures and log gates are shared by every doll, and
 * s_count keeps live dolls to Most. OnDestroy undoes the ignored collisions, shows the creature
 * again and gives back its count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// A ragdoll hanging from a leashed creature's rope: the game's own
    /// ragdoll prefab for the creature where it has one, otherwise one built
    /// from the creature's own skeleton, in the creature's look. The rope is
    /// a soft joint to the neck part, limited to the rope's length. If
    /// nothing can be built, the creature hangs limp as before.
    /// </summary>
    internal sealed class HangDoll : MonoBehaviour
    {
        /// <summary>
        /// Copied from DollBump.Characters when the doll is set up and not changed after; it gates
        /// Near's ignore pairs, KeepOut for the local player, the part speed cap and the
        /// pass-through log.
        /// </summary>
        private bool m_bumpChars;
        /// <summary>
        /// Copied from DollBump.EachOther at setup; in this class it is only reported by BumpNote.
        /// </summary>
        private bool m_bumpDolls;
        // lie still: contacts, solver, joint limits and resting parts tuned
        private bool m_calm;
        // hitboxes: the doll's own copies of its colliders, on their own layer
        private bool m_hitsMade;
        /// <summary>
        /// True only while the hitboxes exist and are enabled.
        /// </summary>
        private bool m_hitsOn;
        /// <summary>
        /// The last DollBump.Hits value SyncHits acted on; it starts false, so nothing happens
        /// until hitboxes are first wanted.
        /// </summary>
        private bool m_hitsWanted;
        /// <summary>
        /// Set on the first attempt to make hitboxes, so an attempt that made none is never
        /// repeated.
        /// </summary>
        private bool m_hitsTried;
        // what each part was doing before this step, who bumped it, and when it last touched the ground
        private Vector3[] m_before;
        private Character[] m_bumpedBy;
        private float[] m_groundAt;
        private float[] m_linear0;
        private float[] m_angular0;
        /// <summary>
        /// The parts' sleep threshold at setup (the last non-null part's), which
        /// DollBump.RestSleepThreshold works from when lie still is on.
        /// </summary>
        private float m_sleep0 = 0.02f;
        /// <summary>
        /// Per shake-watch window: character bumps BumpStep examined and how many had their
        /// velocity replaced; both are reset with the window.
        /// </summary>
        private int m_kicks;
        private int m_kept;
        /// <summary>
        /// Parts counted as on the ground or against something in the latest BumpStep.
        /// </summary>
        private int m_restingParts;
        /// <summary>
        /// The fastest speed a kept part would have flown off at, within the current window.
        /// </summary>
        private float m_keptMost;
        /// <summary>
        /// Time the doll was set up or last bumped by a character or another doll; the rest and gap
        /// logs report the seconds since.
        /// </summary>
        private float m_lastMove;
        /// <summary>
        /// True while some part is awake.
        /// </summary>
        private bool m_awake = true;
        private static int s_bumpFails;
        /// <summary>
        /// 10 m squared: characters whose position is within 10 m of the neck part are tracked by
        /// Near.
        /// </summary>
        private const float NearSq = 10f * 10f;
        /// <summary>
        /// The doll's non-trigger colliders, fixed at setup; the hitboxes, ray tests, gap bounds
        /// and ignore pairs all work from these.
        /// </summary>
        private Collider[] m_solid = new Collider[0];
        private readonly List<Collider> m_hitboxes = new List<Collider>();
        private CapsuleCollider m_bodyCollider;
        /// <summary>
        /// Per nearby character: its measured speed and the collider pairs set to ignore each other
        /// on its account.
        /// </summary>
        private readonly Dictionary<Character, Met> m_met = new Dictionary<Character, Met>();
        // the distance between the ragdoll and the body it hides
        private float m_gapNext;
        /// <summary>
        /// The largest clearance and the largest distance between middles seen by WatchGap, summed
        /// up by SayGap.
        /// </summary>
        private float m_gapMost;
        private float m_centresMost;
        /// <summary>
        /// How many gap checks were made, and how many of them found at least 0.3 m of clearance.
        /// </summary>
        private int m_gapChecks;
        private int m_gapApart;
        /// <summary>
        /// The clearance at the last gap log; -1 until one is logged.
        /// </summary>
        private float m_gapSaid = -1f;
        /// <summary>
        /// Make refuses a new doll while s_count has reached this.
        /// </summary>
        internal const int Most = 10;
        /// <summary>
        /// Live dolls that counted themselves; only those with m_counted set lower it again in
        /// OnDestroy.
        /// </summary>
        private static int s_count;
        private static int s_logged;
        /// <summary>
        /// The leash this doll hangs for; FixedUpdate destroys the doll once the link or its
        /// character is gone.
        /// </summary>
        private LeashLink m_link;
        /// <summary>
        /// True when the doll was built from the skeleton rather than copied from the game's
        /// prefab.
        /// </summary>
        private bool m_built;
        /// <summary>
        /// Set only at the end of a successful Make, so a doll destroyed while half made does not
        /// lower s_count.
        /// </summary>
        private bool m_counted;
        private Rigidbody m_neck;          // the part of the doll the rope is held through
        private Vector3 m_neckLocal;       // where that part's collar is in its own space
        private ConfigurableJoint m_joint; // the rope
        /// <summary>
        /// The world point the rope is tied to and its length limit, as last given to SetRope.
        /// </summary>
        private Vector3 m_anchor;
        private float m_length;

        /// <summary>
        /// Every Rigidbody in the doll, in GetComponentsInChildren order; the per-part arrays and
        /// the index each DollTouch carries follow this order.
        /// </summary>
        private Rigidbody[] m_bodies;
        private CharacterJoint[] m_bodyJoints;    // one per part: which joint bends it, if any
        private Quaternion[] m_rel0;              // each part's rotation to what it hangs on, as it was made
        /// <summary>
        /// All colliders under the doll, triggers included, as gathered in Make.
        /// </summary>
        private Collider[] m_colliders;
        /// <summary>
        /// The creature's renderers this doll turned off, and only those, so OnDestroy turns back
        /// on none that were already off.
        /// </summary>
        private readonly List<Renderer> m_hidden = new List<Renderer>();
        /// <summary>
        /// The hidden creature's colliders, kept so characters can be set to pass through its body.
        /// </summary>
        private readonly List<Collider> m_creatureColliders = new List<Collider>();
        /// <summary>
        /// The player whose colliders currently ignore the hidden body, and those colliders, until
        /// RestorePlayer undoes them.
        /// </summary>
        private Player m_ignoringPlayer;
        private readonly List<Collider> m_playerIgnored = new List<Collider>();
        /// <summary>
        /// Rope colliders already set to pass through this doll, so IgnoreRope does each one once.
        /// </summary>
        private readonly HashSet<Collider> m_ropesIgnored = new HashSet<Collider>();
        /// <summary>
        /// The instance material made by reading Renderer.material, recoloured for the creature's
        /// level and destroyed with the doll.
        /// </summary>
        private Material m_ownMaterial;
        // turbulence: the push applied to parts a character stands in, and the rope's give
        internal const float PushSpring = 60f;
        internal const float PushDamping = 8f;
        internal const float PushMost = 40f;
        internal const float RopeGive = 0.03f;   // m of stretch at the weight resting on it
        // the smallest inertia of a built part, from its mass alone
        internal const float InertiaFloor = 0.004f;   // kg*m2 per kg of part

        // the shake watch
        private float m_made;
        /// <summary>
        /// Start of the current three-second window; held at the present time while the doll is
        /// settling.
        /// </summary>
        private float m_watchFrom;
        /// <summary>
        /// Physics steps and jolts counted in the current window.
        /// </summary>
        private int m_steps;
        private int m_jolts;
        private int m_pushes;
        /// <summary>
        /// Shake logs by this doll (at most 3) and by all dolls together (at most 12).
        /// </summary>
        private int m_shakeLogs;
        private float m_biggest;
        private string m_biggestOn = "";
        /// <summary>
        /// Index in m_bodies of the part with the biggest speed change in the window; -1 when none.
        /// </summary>
        private int m_biggestIdx = -1;
        /// <summary>
        /// Each part's velocity at the previous Watch, so its change over one step can be measured.
        /// </summary>
        private Vector3[] m_lastV;
        /// <summary>
        /// What touched the parts and what pushed them in this window, by name with counts; each
        /// map holds at most 13 names.
        /// </summary>
        private readonly Dictionary<string, int> m_touches = new Dictionary<string, int>();
        private readonly Dictionary<string, int> m_pushers = new Dictionary<string, int>();
        private static int s_shakeLogs;
        private static int s_lengthLogs;
        /// <summary>
        /// Display names of touched colliders by instance ID, shared by all dolls and cleared once
        /// it holds 512.
        /// </summary>
        private static readonly Dictionary<int, string> s_touchNames = new Dictionary<int, string>();

        /// <summary>
        /// One swing per hand whose copied gear hangs far enough from its grip.
        /// </summary>
        private readonly List<GearSwing> m_gear = new List<GearSwing>();

        /// <summary>
        /// When false, Make builds no doll from a skeleton, and FixedUpdate destroys built dolls
        /// already hanging; copies of the game's prefab are unaffected.
        /// </summary>
        internal static bool BuildWhenMissing = true;
        /// <summary>
        /// When false, HangGear adds no swings.
        /// </summary>
        internal static bool GearHangs = true;

        internal GameObject Creature
        {
            get
            {
                return m_link != null && m_link.Character != null ? m_link.Character.gameObject : null;
            }
        }

        /// <summary>
        /// The creature's prefab name, or "?" once it is gone; it keys the per-kind log gates.
        /// </summary>
        internal string Kind
        {
            get { return m_link != null && m_link.Character != null ? Utils.GetPrefabName(m_link.Character.gameObject) : "?"; }
        }

        /// <summary>Whether its hitboxes exist and are on.</summary>
        internal bool TakesHits { get { return m_hitsOn; } }

        // the doll's parts
        internal Collider[] Colliders { get { return m_colliders; } }

        /// <summary>
        /// The collar point on the neck part in world space, following the part as it moves; the
        /// doll's own position while no neck part is set.
        /// </summary>
        internal Vector3 RopeEnd
        {
            get
            {
                return m_neck != null ? m_neck.transform.TransformPoint(m_neckLocal) : transform.position;
            }
        }

        /// <summary>
        /// Ragdoll prefab per creature prefab name; a null value records that the creature has
        /// none, so each name is searched once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Failed skeleton builds per creature prefab name; at two, Make stops trying that kind.
        /// </summary>
        private static readonly Dictionary<string, int> s_buildFailed = new Dictionary<string, int>();
        /// <summary>
        /// Kinds whose built doll has been logged, up to 24 of them.
        /// </summary>
        private static readonly HashSet<string> s_builtLogged = new HashSet<string>();

        /// <summary>
        /// The game's ragdoll prefab for the creature, found among its death
        /// effects. Null where the game has none, and cached either way.
        /// </summary>
        internal static GameObject PrefabOf(Character c)
        {
            if (c == null) { return null; }
            string name = Utils.GetPrefabName(c.gameObject);
            GameObject found;
            // A cached null counts as found, so a creature without a ragdoll is not searched
            // again.
            if (s_prefabs.TryGetValue(name, out found)) { return found; }
            GameObject prefab = null;
            try
            {
                // the first enabled death effect that carries a ragdoll
                if (c.m_deathEffects != null && c.m_deathEffects.m_effectPrefabs != null)
                {
                    // Only the first enabled death effect holding a Ragdoll anywhere in it,
                    // inactive children included, is taken.
                    foreach (EffectList.EffectData data in c.m_deathEffects.m_effectPrefabs)
                    {
                        if (data == null || !data.m_enabled || data.m_prefab == null) { continue; }
                        if (data.m_prefab.GetComponentInChildren<Ragdoll>(true) != null)
                        {
                            prefab = data.m_prefab;
                            break;
                        }
                    }
                }
            }
            catch { prefab = null; }
            // Cached under the prefab name, so every creature of that kind shares the result, null
            // included; a failed search is cached as none too.
            s_prefabs[name] = prefab;
            return prefab;
        }

        /// <summary>Every ragdoll prefab found so far, for the debug look to find an object's saved pose in.</summary>
        internal static IEnumerable<GameObject> KnownRagdolls()
        {
            foreach (GameObject g in s_prefabs.Values)
            {
                // Null entries of creatures without a ragdoll are skipped.
                if (g != null) { yield return g; }
            }
        }

        /// <summary>Makes it, or returns null where it could not be made.</summary>
        internal static HangDoll Make(LeashLink link, Transform neckBone, Vector3 anchor, float length)
        {
            // Refused while Most dolls are alive, e.g. an eleventh while ten hang, or when the
            // link has no creature.
            if (s_count >= Most || link == null || link.Character == null) { return null; }
            Character c = link.Character;
            GameObject prefab = PrefabOf(c);
            // built means the doll must come from the skeleton, since no ragdoll prefab was found.
            bool built = prefab == null;
            // The prefab name keys the failure count, the built log and the gear log.
            string gearKey = Utils.GetPrefabName(c.gameObject);
            if (built)
            {
                // Building from skeletons can be switched off as a whole.
                if (!BuildWhenMissing) { return null; }
                // a creature whose doll could not be built twice is not tried again
                int failed;
                // After two failures, e.g. BuiltDoll.Make returning null and then Dress finding
                // nothing to copy, the kind hangs limp for as long as the counts are kept.
                if (s_buildFailed.TryGetValue(gearKey, out failed) && failed >= 2) { return null; }
            }
            GameObject holder = null;
            GameObject root = null;
            try
            {
                // built under an inactive holder, and taken out of it once wired up
                holder = new GameObject("sylero_hangdoll_holder");
                // Anything made under the inactive holder stays inactive in the hierarchy, so the
                // prefab's behaviours are not woken before they are stripped below.
                holder.SetActive(false);
                GameObject vis = c.GetVisual();
                // Renderers and bones are read from the creature's visual when it has one, else
                // from its root.
                Transform look = vis != null ? vis.transform : c.transform;
                // the creature's look, for the doll to be dressed in
                List<Renderer> builtLook = LookParts(look);
                Renderer sourceMain = null;
                List<DollBody> descriptions = null;
                // Maps a creature bone to its counterpart on the doll, or null; it is used for
                // posing, dressing, the neck and the gear.
                Func<Transform, Transform> find;
                if (built)
                {
                    // No ragdoll of its own: a hanging doll built from the creature's own skeleton
                    Dictionary<Transform, Transform> map;
                    string why;
                    // map pairs creature bones with the built parts, descriptions names each part
                    // for the log below, and why says why nothing could be built.
                    root = BuiltDoll.Make(c, look, neckBone, holder.transform,
                        builtLook, out map, out descriptions, out why);
                    if (root == null)
                    {
                        BuildFailed(gearKey, why);
                        UnityEngine.Object.Destroy(holder);
                        return null;
                    }
                    // The built doll's counterparts are looked up by bone reference, so a bone
                    // missing from the map has none.
                    find = delegate(Transform t)
                    {
                        Transform mapped;
                        return t != null && map.TryGetValue(t, out mapped) ? mapped : null;
                    };
                }
                else
                {
                    // The copy of the game's prefab, inactive because its parent is.
                    root = UnityEngine.Object.Instantiate(prefab, holder.transform);
                    root.name = "sylero_hangdoll";
                    Ragdoll oldRagdoll = root.GetComponentInChildren<Ragdoll>(true);
                    if (oldRagdoll != null)
                    {
                        // The prefab's main model renderer, kept for recolouring in case the doll
                        // is not dressed.
                        sourceMain = oldRagdoll.m_mainModel;
                    }
                    // Strip every behaviour of the prefab, several times over
                    for (int round = 0; round < 3; round++)
                    {
                        // Repeated, so a behaviour that could not be removed on one pass gets
                        // another try; errors are swallowed.
                        foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                            if (mb == null) { continue; }
                            try { UnityEngine.Object.DestroyImmediate(mb); }
                            catch { }
                        }
                    }
                    // Placed where the creature stands, facing its way.
                    root.transform.SetPositionAndRotation(c.transform.position, c.transform.rotation);
                    // The visual's x scale stands for its whole scale: a creature drawn at 1.3
                    // makes the doll 1.3 times the prefab's size, while a difference of 0.01 or
                    // less is ignored.
                    float scale = vis != null ? vis.transform.localScale.x : 1f;
                    if (Mathf.Abs(scale - 1f) > 0.01f)
                    {
                        root.transform.localScale = root.transform.localScale * scale;
                    }

                    // The doll's parts are posed like the creature's bones of the same name
                    Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
                    // The first bone of each name wins, so duplicate names on the creature are
                    // ignored.
                    foreach (Transform t in look.GetComponentsInChildren<Transform>(true))
                    {
                        if (!bones.ContainsKey(t.name)) { bones[t.name] = t; }
                    }
                    Dictionary<string, Transform> dollBones = new Dictionary<string, Transform>();
                    // Each doll transform but the root takes the world pose of the creature's bone
                    // of the same name, so the doll starts in the creature's posture of this
                    // moment.
                    foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    {
                        if (t == root.transform) { continue; }
                        if (!dollBones.ContainsKey(t.name)) { dollBones[t.name] = t; }
                        Transform match;
                        if (bones.TryGetValue(t.name, out match))
                        {
                            t.SetPositionAndRotation(match.position, match.rotation);
                        }
                    }
                    // On the copied prefab, counterparts are found by bone name, not by reference.
                    find = delegate(Transform t)
                    {
                        Transform mapped;
                        return t != null && dollBones.TryGetValue(t.name, out mapped) ? mapped : null;
                    };
                }

                List<Renderer> arrangedLook = new List<Renderer>();
                List<Renderer> lookSources = new List<Renderer>();
                // Dress returns the new renderers and, at the same index, the creature's renderers
                // they copy; its 85% bone check applies only to the copied prefab, whose skeleton
                // is matched by name.
                bool dressed = Dress(root.transform, look, builtLook, find,
                    !built, out arrangedLook, out lookSources);
                // A built doll has no look of its own, so failing to dress it counts as a failed
                // build.
                if (built && !dressed)
                {
                    BuildFailed(gearKey, "nothing of its look to copy");
                    UnityEngine.Object.Destroy(holder);
                    return null;
                }
                // dressed in its own look: the doll's own renderers are hidden
                if (dressed)
                {
                    // Every renderer under the doll except the new copies is turned off, so only
                    // the creature's look shows.
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null) { continue; }
                        if (!arrangedLook.Contains(r)) { r.enabled = false; }
                    }
                }

                // Unparented with its world pose kept; HangDoll is added only afterwards, and its
                // fields are all set within this call, before any physics step can run its
                // FixedUpdate.
                root.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(holder);
                holder = null;
                HangDoll doll = root.AddComponent<HangDoll>();
                doll.m_link = link;
                doll.m_built = built;

                // The ragdoll's own look gets the creature's colour changes
                if (!dressed && sourceMain != null)
                {
                    // Only when not dressed: the prefab's own look shows, so it is tinted with the
                    // creature's level colour changes.
                    LevelEffects lev = c.GetComponentInChildren<LevelEffects>();
                    if (lev != null)
                    {
                        float hue, sat, val;
                        lev.GetColorChanges(out hue, out sat, out val);
                        // Reading material makes an instance for this renderer, which OnDestroy
                        // destroys.
                        doll.m_ownMaterial = sourceMain.material;
                        doll.m_ownMaterial.SetFloat("_Hue", hue);
                        doll.m_ownMaterial.SetFloat("_Saturation", sat);
                        doll.m_ownMaterial.SetFloat("_Value", val);
                    }
                }

                // The counterpart of the beast's neck
                Rigidbody neck = null;
                // The doll's counterpart of the creature's neck bone, which may carry no Rigidbody
                // itself.
                Transform neckBody = find.Invoke(neckBone);
                if (neckBody != null)
                {
                    // Walks up from the counterpart to the nearest transform, itself included,
                    // with a Rigidbody; failing that, the first one beneath it.
                    for (Transform step = neckBody; step != null && neck == null; step = step.parent)
                    {
                        neck = step.GetComponent<Rigidbody>();
                    }
                    if (neck == null) { neck = neckBody.GetComponentInChildren<Rigidbody>(); }
                }
                // The point where the rope meets the creature, in world space.
                Vector3 neckPoint = link.Collar();
                Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
                // Without a counterpart, the part whose centre of mass is nearest the collar is
                // taken; e.g. of parts 0.3 m and 0.1 m away, the second.
                if (neck == null)
                {
                    float best = float.MaxValue;
                    foreach (Rigidbody rb in bodies)
                    {
                        float d = (rb.worldCenterOfMass - neckPoint).sqrMagnitude;
                        if (d < best) { best = d; neck = rb; }
                    }
                }
                // A doll with no Rigidbody at all has nothing to tie the rope to.
                if (neck == null)
                {
                    UnityEngine.Object.Destroy(root);
                    return null;
                }
                doll.m_neck = neck;
                // The collar's spot in the neck part's own space, from the counterpart bone's
                // position, else the creature's collar; SetRope puts the joint's anchor there.
                doll.m_neckLocal = neck.transform.InverseTransformPoint(neckBody != null ? neckBody.position : neckPoint);

                doll.m_bodies = bodies;
                doll.m_bodyJoints = new CharacterJoint[bodies.Length];
                doll.m_rel0 = new Quaternion[bodies.Length];
                // m_bodyJoints and m_rel0 share m_bodies' indices; a part without a joint, or
                // joined to nothing, keeps identity as its starting relative rotation.
                for (int i = 0; i < bodies.Length; i++)
                {
                    CharacterJoint cj = bodies[i] != null ? bodies[i].GetComponent<CharacterJoint>() : null;
                    doll.m_bodyJoints[i] = cj;
                    doll.m_rel0[i] = cj != null && cj.connectedBody != null
                        ? Quaternion.Inverse(cj.connectedBody.rotation) * bodies[i].rotation
                        : Quaternion.identity;
                }
                doll.m_made = Time.time;
                // each part reports what it touches
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] == null) { continue; }
                    DollTouch t = bodies[i].gameObject.AddComponent<DollTouch>();
                    t.Owner = doll;
                    t.Index = i;
                }

                doll.m_colliders = root.GetComponentsInChildren<Collider>(true);
                if (built) { BuiltDoll.IgnoreEachOther(doll.m_colliders); }

                // The parts start with the creature body's velocity, so a moving creature does not
                // stop dead as it turns into a doll.
                Rigidbody belly = c.GetComponent<Rigidbody>();
                Vector3 inheritedVelocity = belly != null ? belly.linearVelocity : Vector3.zero;

                // Every part is made dynamic and interpolated; solver iterations, damping and
                // sleep threshold are raised to these floors and never lowered, while
                // depenetration is capped at 1.5 m/s.
                foreach (Rigidbody rb in bodies)
                {
                    rb.isKinematic = false;
                    rb.interpolation = RigidbodyInterpolation.Interpolate;
                    rb.solverIterations = Mathf.Max(rb.solverIterations, 16);
                    rb.solverVelocityIterations = Mathf.Max(rb.solverVelocityIterations, 6);
                    rb.maxDepenetrationVelocity = 1.5f;
                    rb.linearDamping = Mathf.Max(rb.linearDamping, 0.15f);
                    rb.angularDamping = Mathf.Max(rb.angularDamping, 1.5f);
                    rb.sleepThreshold = Mathf.Max(rb.sleepThreshold, 0.02f);
                    rb.linearVelocity = inheritedVelocity;
                    if (built)
                    {
                        // Built parts take GearDamping, 2.5, as a floor on their angular damping.
                        rb.angularDamping = Mathf.Max(rb.angularDamping, GearDamping);
                        // the inertia from the shapes, with a floor on every axis
                        rb.ResetInertiaTensor();
                        // e.g. a 2 kg part: each axis of the inertia derived from its shapes is
                        // raised to at least 2 * 0.004 = 0.008 kg*m2.
                        float minI = rb.mass * InertiaFloor;
                        Vector3 I = rb.inertiaTensor;
                        rb.inertiaTensor = new Vector3(
                            Mathf.Max(I.x, minI), Mathf.Max(I.y, minI), Mathf.Max(I.z, minI));
                    }
                }

                // the game's own ragdoll's joints are held together by projection
                if (!built)
                {
                    // Projection pulls a joint back once it strays more than 5 cm or 10 degrees;
                    // Calm turns it off again when lie still is on.
                    foreach (CharacterJoint cj in root.GetComponentsInChildren<CharacterJoint>(true))
                    {
                        cj.enableProjection = true;
                        cj.projectionDistance = 0.05f;
                        cj.projectionAngle = 10f;
                    }
                }

                // Gear is hung before the rope is tied; SetRope needs m_neck and m_bodies already
                // set.
                doll.HangGear(c, find, arrangedLook, lookSources, gearKey);
                doll.SetRope(anchor, length);

                // Doll and hidden creature body are set never to collide; the creature's colliders
                // are kept for later pass-through pairs.
                Collider[] creatureColliders = c.GetComponentsInChildren<Collider>(true);
                doll.m_creatureColliders.AddRange(creatureColliders);
                foreach (Collider mine in doll.m_colliders)
                {
                    foreach (Collider theirs in creatureColliders)
                    {
                        if (mine != null && theirs != null) { Physics.IgnoreCollision(mine, theirs, true); }
                    }
                }

                // Needs m_colliders and m_bodies filled above.
                doll.SetUpBumps(built, gearKey);

                // The creature itself is hidden; its line renderers stay
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled) { continue; }
                    if (r is LineRenderer) { continue; }
                    r.enabled = false;
                    doll.m_hidden.Add(r);
                }

                // Counted only here, at the end, so a failure above leaves s_count untouched.
                s_count++;
                doll.m_counted = true;
                if (built)
                {
                    // Logged once per kind, for the first 24 kinds.
                    if (s_builtLogged.Count < 24 && s_builtLogged.Add(gearKey))
                    {
                        List<string> names = new List<string>();
                        foreach (DollBody d in descriptions) { names.Add(d.Name); }
                        PackBeastsPlugin.Log.LogInfo(
                            "Leash: " + gearKey + " hangs as a ragdoll (held by " + neck.name
                            + ", built from its own skeleton, " + descriptions.Count + " parts: "
                            + string.Join(", ", names.ToArray()) + "; in its own look ("
                            + arrangedLook.Count + " parts)).");
                    }
                }
                else if (s_logged < 5)
                {
                    s_logged++;
                    PackBeastsPlugin.Log.LogInfo(
                        "Leash: " + gearKey + " hangs as a ragdoll (held by " + neck.name
                        + (dressed ? ", in its own look (" + arrangedLook.Count + " parts)" : ", in the ragdoll's own look")
                        + ").");
                }
                return doll;
            }
            catch (Exception e)
            {
                // Before unparenting, destroying the holder takes the doll with it; after, the
                // doll itself is destroyed.
                if (holder != null) { UnityEngine.Object.Destroy(holder); }
                else if (root != null) { UnityEngine.Object.Destroy(root); }
                // Only failures of built dolls count towards giving up on the kind.
                if (built) { BuildFailed(gearKey, e.Message); }
                else { PackBeastsPlugin.Log.LogDebug("Making a hanging ragdoll failed: " + e.Message); }
                return null;
            }
        }

        private static void BuildFailed(string key, string why)
        {
            int n;
            s_buildFailed.TryGetValue(key, out n);
            s_buildFailed[key] = n + 1;
            // Logged on a kind's first failure only.
            if (n == 0)
            {
                PackBeastsPlugin.Log.LogInfo(
                    "Leash: " + key + " has no ragdoll of its own and none could be built ("
                    + (why ?? "?") + "); it hangs limp.");
            }
        }

        /// <summary>
        /// What of a creature's look is copied onto its doll: the enabled,
        /// active SkinnedMeshRenderers and MeshRenderers, leaving out those
        /// that are only in LOD levels after the first.
        /// </summary>
        private static List<Renderer> LookParts(Transform from)
        {
            List<Renderer> parts = new List<Renderer>();
            HashSet<Renderer> keep = null;
            HashSet<Renderer> awayFrom = null;
            // Only the first LODGroup found under the creature is read.
            LODGroup group = from.GetComponentInChildren<LODGroup>(true);
            if (group != null)
            {
                LOD[] levels = group.GetLODs();
                if (levels.Length > 0)
                {
                    // Renderers of level 0 are kept, and any renderer found only in later levels
                    // is left out.
                    keep = new HashSet<Renderer>(levels[0].renderers ?? new Renderer[0]);
                    awayFrom = new HashSet<Renderer>();
                    for (int i = 1; i < levels.Length; i++)
                    {
                        foreach (Renderer r in levels[i].renderers ?? new Renderer[0])
                        {
                            if (r != null && !keep.Contains(r)) { awayFrom.Add(r); }
                        }
                    }
                }
            }
            // Inactive objects are not searched and disabled renderers are skipped; renderers
            // outside any LOD level are kept.
            foreach (Renderer r in from.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) { continue; }
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) { continue; }
                if (awayFrom != null && awayFrom.Contains(r)) { continue; }
                parts.Add(r);
            }
            return parts;
        }

        /// <summary>
        /// The creature's look put onto the doll, as GameObjects of their
        /// own: a SkinnedMeshRenderer is worn by the doll's counterparts of
        /// its bones, a MeshRenderer hangs off the doll's counterpart of the
        /// nearest bone above it. On the same skeleton, nothing is dressed
        /// unless at least 85% of the bones are found on the doll.
        /// </summary>
        private static bool Dress(Transform doll, Transform from, List<Renderer> parts,
            Func<Transform, Transform> find, bool sameSkeleton,
            out List<Renderer> made, out List<Renderer> sources)
        {
            made = new List<Renderer>();
            sources = new List<Renderer>();
            // With nothing to copy the doll counts as not dressed.
            if (parts.Count == 0) { return false; }
            if (sameSkeleton)
            {
                // Counts every bone slot of the skinned renderers and how many have a counterpart;
                // e.g. 40 slots with 34 found passes (34 is not below 34), with 33 it does not.
                int used = 0, found = 0;
                foreach (Renderer r in parts)
                {
                    SkinnedMeshRenderer sr = r as SkinnedMeshRenderer;
                    if (sr == null || sr.bones == null) { continue; }
                    foreach (Transform b in sr.bones)
                    {
                        used++;
                        if (b != null && find(b) != null) { found++; }
                    }
                }
                // A copied prefab without skinned bones is never dressed and keeps its own look.
                if (used == 0 || found < used * 0.85f) { return false; }
            }
            // One block reused to carry each source's per-renderer material properties across.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer src in parts)
            {
                if (src == null) { continue; }
                Renderer made1 = null;
                SkinnedMeshRenderer skin = src as SkinnedMeshRenderer;
                if (skin != null)
                {
                    if (skin.sharedMesh == null) { continue; }
                    GameObject g = new GameObject(skin.name);
                    g.transform.SetParent(doll, false);
                    SkinnedMeshRenderer r = g.AddComponent<SkinnedMeshRenderer>();
                    // Each bone slot takes the doll's counterpart; a slot with none binds to the
                    // doll root, so the array keeps its length.
                    Transform[] skel = skin.bones != null ? skin.bones : new Transform[0];
                    Transform[] mine = new Transform[skel.Length];
                    for (int i = 0; i < skel.Length; i++)
                    {
                        Transform t = skel[i] != null ? find(skel[i]) : null;
                        mine[i] = t != null ? t : doll;
                    }
                    r.sharedMesh = skin.sharedMesh;
                    r.bones = mine;
                    Transform root2 = skin.rootBone != null ? find(skin.rootBone) : null;
                    r.rootBone = root2 != null ? root2 : doll;
                    // The source's bounds are kept, and updateWhenOffscreen keeps the copy
                    // skinning while those bounds are out of view.
                    r.localBounds = skin.localBounds;
                    r.updateWhenOffscreen = true;
                    r.quality = skin.quality;
                    // the creature's current blend shapes
                    if (skin.sharedMesh.blendShapeCount > 0)
                    {
                        // The creature's blend shape weights of this moment are copied once and
                        // not followed later.
                        for (int s = 0; s < skin.sharedMesh.blendShapeCount; s++)
                        {
                            r.SetBlendShapeWeight(s, skin.GetBlendShapeWeight(s));
                        }
                    }
                    made1 = r;
                }
                else
                {
                    MeshRenderer mr = src as MeshRenderer;
                    if (mr != null)
                    {
                        MeshFilter mf = mr.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null) { continue; }
                        // put it onto the doll's counterpart of the bone it hangs from
                        Transform attach = doll;
                        // Walks up from the mesh's parent, stopping below the look root, to the
                        // first transform with a counterpart; without one the mesh hangs off the
                        // doll root.
                        for (Transform step = mr.transform.parent; step != null && step != from; step = step.parent)
                        {
                            Transform t = find(step);
                            if (t != null) { attach = t; break; }
                        }
                        GameObject g = new GameObject(mr.name);
                        g.transform.SetParent(attach, false);
                        g.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
                        // World pose copied, then local scale set so world scale matches the
                        // source; e.g. a lossy scale of 2 under an attach of lossy 0.5 gives local
                        // 4.
                        Vector3 ls = mr.transform.lossyScale;
                        Vector3 attachScale = attach.lossyScale;
                        g.transform.localScale = new Vector3(
                            Div(ls.x, attachScale.x), Div(ls.y, attachScale.y), Div(ls.z, attachScale.z));
                        g.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                        made1 = g.AddComponent<MeshRenderer>();
                    }
                }
                if (made1 == null) { continue; }
                // Materials are shared, not copied, along with shadow settings and layer.
                made1.sharedMaterials = src.sharedMaterials;
                made1.shadowCastingMode = src.shadowCastingMode;
                made1.receiveShadows = src.receiveShadows;
                made1.gameObject.layer = src.gameObject.layer;
                if (src.HasPropertyBlock())
                {
                    src.GetPropertyBlock(block);
                    made1.SetPropertyBlock(block);
                }
                // made and sources stay paired by index; HangGear relies on that.
                made.Add(made1);
                sources.Add(src);
            }
            return made.Count > 0;
        }

        private static float Div(float a, float b)
        {
            // Divides, but returns a unchanged when b is within 0.00001 of zero.
            return Mathf.Abs(b) > 0.00001f ? a / b : a;
        }

        /// <summary>
        /// Gear held in the creature's hands swings from its doll's hands
        /// (see LateUpdate); gear held close to the grip stays as it is.
        /// </summary>
        private void HangGear(Character c, Func<Transform, Transform> find,
            List<Renderer> made, List<Renderer> sources, string key)
        {
            try
            {
                if (!GearHangs) { return; }
                VisEquipment vis = c != null ? c.GetComponent<VisEquipment>() : null;
                if (vis == null || made == null || sources == null) { return; }
                List<string> reel = new List<string>();
                // Each hand is handled on its own, right then left.
                foreach (Transform hand in new [] { vis.m_rightHand, vis.m_leftHand })
                {
                    if (hand == null) { continue; }
                    List<Renderer> gear = new List<Renderer>();
                    // Gear is every copied renderer whose source lies below the hand but is not on
                    // the hand itself.
                    for (int i = 0; i < made.Count && i < sources.Count; i++)
                    {
                        if (made[i] == null || sources[i] == null) { continue; }
                        if (!sources[i].transform.IsChildOf(hand)) { continue; }
                        if (sources[i].transform == hand) { continue; }
                        gear.Add(made[i]);
                    }
                    if (gear.Count == 0) { continue; }
                    Transform grip = find(hand);
                    if (grip == null)
                    {
                        // no counterpart of the hand on the doll: a grip is made
                        // under the part the gear's mesh hangs from
                        Transform look = null;
                        foreach (Renderer r in gear)
                        {
                            // Only a mesh renderer's parent gives a place for the grip; a hand
                            // with only skinned gear is skipped.
                            if (r is MeshRenderer) { look = r.transform.parent; break; }
                        }
                        if (look == null) { continue; }
                        grip = new GameObject("sylero_hangdoll_grip").transform;
                        grip.SetParent(look, false);
                        grip.SetPositionAndRotation(hand.position, hand.rotation);
                        foreach (Renderer r in gear)
                        {
                            // Moved under the grip with world pose kept, so turning the grip
                            // swings them.
                            if (r is MeshRenderer && r.transform.parent == look) { r.transform.SetParent(grip, true); }
                        }
                    }
                    bool any = false;
                    // Bounds over all of the hand's gear; their centre is where the pendulum's
                    // weight sits.
                    Bounds b = new Bounds();
                    foreach (Renderer r in gear)
                    {
                        if (r == null) { continue; }
                        Bounds rb = r.bounds;
                        if (!any) { b = rb; any = true; }
                        else { b.Encapsulate(rb); }
                    }
                    if (!any) { continue; }
                    Vector3 center = b.center;
                    // The pendulum length from grip to that centre; e.g. 0.05 m is under 0.08 and
                    // the gear stays as it is.
                    float length = Vector3.Distance(center, grip.position);
                    if (length < 0.08f)
                    {
                        reel.Add(hand.name + ": held close, stays");
                        continue;
                    }
                    // The centre is stored in the grip's space so it turns with the grip.
                    m_gear.Add(new GearSwing
                    {
                        Hand = hand.name, Parts = gear.Count, Grip = grip, Center = grip.InverseTransformPoint(center), Length = length,
                    });
                    reel.Add(hand.name + ": " + gear.Count + " part" + (gear.Count == 1 ? "" : "s") + ", " + length.ToString("0.00") + " m from the grip");
                }
                // One log per kind, for the first 24 kinds.
                if (reel.Count > 0 && s_gearLogged.Count < 24 && s_gearLogged.Add(key))
                {
                    PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + key + "'s gear hangs from its hands (" + string.Join("; ", reel.ToArray()) + ").");
                }
            }
            catch (Exception e)
            {
                // Only the first three failures are warned about.
                if (s_gearFails++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning("Leash: hanging gear from a ragdoll's hands failed: " + e.Message);
                }
            }
        }
        private static int s_gearFails;
        private static readonly HashSet<string> s_gearLogged = new HashSet<string>();

        /// <summary>
        /// One hand's swinging gear: the grip it turns, the gear's centre in grip space, the
        /// pendulum length and the angular velocity in radians a second.
        /// </summary>
        internal sealed class GearSwing
        {
            internal Transform Grip;
            internal Vector3 Center;
            internal float Length;
            internal Vector3 Spin;     // the gear's spin about its grip
            internal string Hand;
            internal int Parts;
        }
        /// <summary>
        /// Exponential decay rate of the gear's spin; also the floor for built parts' angular
        /// damping.
        /// </summary>
        internal const float GearDamping = 2.5f;  // per second

        private void LateUpdate()
        {
            if (m_gear.Count == 0) { return; }
            // The frame time is capped at 0.05 s, so one long frame cannot throw the gear far.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) { return; }
            foreach (GearSwing swing in m_gear)
            {
                if (swing.Grip == null) { continue; }
                Vector3 gripAt = swing.Grip.position;
                // The grip-to-centre vector in world space, from the stored local centre.
                Vector3 hang = swing.Grip.TransformPoint(swing.Center) - gripAt;
                Quaternion turn;
                swing.Spin = GearStep(hang, swing.Spin, swing.Length, dt, out turn);
                // The step's turn is applied in world space on top of the grip's rotation,
                // swinging it and all it carries.
                swing.Grip.rotation = turn * swing.Grip.rotation;
            }
        }

        /// <summary>
        /// One step of held gear swinging about its grip as a pendulum:
        /// gravity pulls its centre down, the spin is damped by GearDamping,
        /// and turn is the rotation for this step.
        /// </summary>
        internal static Vector3 GearStep(Vector3 d, Vector3 spin, float length, float dt, out Quaternion turn)
        {
            turn = Quaternion.identity;
            float side = d.magnitude;
            // A zero-length d or zero step returns the spin unchanged with no turn.
            if (side < 0.0001f || dt <= 0f) { return spin; }
            Vector3 e = d / side;
            // cross's direction is the axis that turns d towards straight down, and its length is
            // the sine of the angle between them; e.g. d horizontal gives 90 deg and sine 1.
            Vector3 cross = Vector3.Cross(e, Vector3.down);
            float sin = cross.magnitude;
            float cos = Vector3.Dot(e, Vector3.down);
            float angle = Mathf.Atan2(sin, cos);
            // Angular acceleration g/L * sin(angle) about that axis, with L at least 0.1 m; e.g. L
            // 0.5 m at 90 deg gives 19.62 rad/s2. Pointing straight up gets a fixed 2 rad/s2 about
            // a horizontal axis to leave that balance; straight down gets none.
            Vector3 accel = sin > 0.00001f
                ? (cross / sin) * (9.81f / Mathf.Max(0.1f, length) * Mathf.Sin(angle))
                : (cos < 0f ? Vector3.Cross(e, Vector3.right).normalized * 2f : Vector3.zero);
            spin += accel * dt;
            // Decays by e^(-2.5 dt): at dt 0.02 s the spin keeps about 95%.
            spin *= Mathf.Exp(-GearDamping * dt);
            // The turn is the spin's angle over this step about its own axis; e.g. 3 rad/s for
            // 0.02 s is 0.06 rad, about 3.4 deg.
            float angleStep = spin.magnitude * dt;
            if (angleStep > 0.000001f)
            {
                turn = Quaternion.AngleAxis(angleStep * Mathf.Rad2Deg, spin.normalized);
            }
            return spin;
        }

        internal void SetRope(Vector3 anchor, float length)
        {
            // Does nothing until the neck part is known.
            if (m_neck == null) { return; }
            // Lengths under 0.2 m are raised to 0.2 m.
            length = Mathf.Max(0.2f, length);
            if (m_joint != null)
            {
                Vector3 delta = anchor - m_anchor;
                // The same anchor and length, each within 1 mm: nothing changes and the doll is
                // not woken.
                if (delta.sqrMagnitude < 0.000001f && Mathf.Abs(length - m_length) < 0.001f) { return; }
            }
            // A length change of 5 cm or more is logged, eight times at most across all dolls.
            if (m_joint != null && Mathf.Abs(length - m_length) >= 0.05f)
            {
                if (s_lengthLogs++ < 8)
                {
                    PackBeastsPlugin.Log.LogInfo(
                        "Leash: the rope of the hanging " + (m_link != null && m_link.Character != null ? Utils.GetPrefabName(m_link.Character.gameObject) : "?")
                        + " is now " + length.ToString("0.0#") + " m (was " + m_length.ToString("0.0#") + ")"
                        + (Asleep() ? "; it was resting, woken up" : "") + ".");
                }
            }
            m_anchor = anchor;
            m_length = length;

            // The joint is made once, on the neck part; later calls only move its anchor and
            // limit.
            if (m_joint == null)
            {
                m_joint = m_neck.gameObject.AddComponent<ConfigurableJoint>();
                m_joint.autoConfigureConnectedAnchor = false;
                m_joint.connectedBody = null;                   // the anchor is a world point
                // All three linear axes limited makes the limit a sphere of the rope's length
                // around the anchor: the neck part can come closer but not go farther, and turns
                // freely.
                m_joint.xMotion = m_joint.yMotion = m_joint.zMotion = ConfigurableJointMotion.Limited;
                m_joint.angularXMotion = m_joint.angularYMotion = m_joint.angularZMotion = ConfigurableJointMotion.Free;
                m_joint.projectionMode = JointProjectionMode.None;
                m_joint.enablePreprocessing = false;
                // The spring is tuned to the whole doll's mass, summed once when the joint is
                // made.
                float total = 0f;
                if (m_bodies != null) { foreach (Rigidbody rb in m_bodies) { if (rb != null) { total += rb.mass; } } }
                float spring, damper;
                RopeSpring(total, out spring, out damper);
                m_joint.linearLimitSpring = new SoftJointLimitSpring { spring = spring, damper = damper };
            }
            m_joint.anchor = m_neckLocal;
            m_joint.connectedAnchor = anchor;
            // contactDistance 0.02 lets the solver feel the limit 2 cm before it is reached.
            m_joint.linearLimit = new SoftJointLimit { limit = length, contactDistance = 0.02f };
            // a changed rope wakes the doll
            if (m_bodies != null)
            {
                foreach (Rigidbody rb in m_bodies)
                {
                    if (rb != null && !rb.isKinematic) { rb.WakeUp(); }
                }
            }
        }

        private bool Asleep()
        {
            // False before the parts exist; otherwise true only when every remaining part sleeps,
            // which also holds when no part remains.
            if (m_bodies == null) { return false; }
            foreach (Rigidbody rb in m_bodies)
            {
                if (rb != null && !rb.IsSleeping()) { return false; }
            }
            return true;
        }

        /// <summary>
        /// The rope's spring, whose stretch at the weight resting on it is
        /// RopeGive, k = m*g/RopeGive (at least 200), damped at 0.7 of
        /// critical. A doll of under half a kilogram counts as half a kilogram.
        /// </summary>
        internal static void RopeSpring(float weight, out float spring, out float damper)
        {
            // e.g. 30 kg: spring 30 * 9.81 / 0.03 = 9810, damper 2 * sqrt(9810 * 30) * 0.7, about
            // 760; a 0.3 kg doll counts as 0.5 kg, its 163.5 is raised to 200, and its damper is
            // 14.
            weight = Mathf.Max(0.5f, weight);
            spring = Mathf.Max(200f, weight * 9.81f / RopeGive);
            damper = 2f * Mathf.Sqrt(spring * weight) * 0.7f;
        }

        /// <summary>The push, as an acceleration, on a part a character stands in: a spring on the overlap less a damper on the speed apart, clamped to PushMost.</summary>
        internal static float Push(float overlap, float apart)
        {
            // e.g. 0.1 m of overlap moving apart at 0.5 m/s: 6 - 4 = 2 m/s2; moving apart at 7.5
            // times the overlap or faster gives 0, and 1 m of overlap at rest gives 60, clamped to
            // 40.
            if (overlap <= 0f) { return 0f; }
            return Mathf.Clamp(overlap * PushSpring - apart * PushDamping, 0f, PushMost);
        }

        private void FixedUpdate()
        {
            // a leash whose creature has gone belongs to no doll
            if (m_link == null || m_link.Character == null || m_neck == null || (m_built && !BuildWhenMissing))
            {
                // The doll also goes when its neck part is gone, or when it was built and building
                // has since been turned off; OnDestroy then shows the creature again.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // BumpStep runs first, on the velocities the last physics step left.
            BumpStep();

            // Turbulence: the doll's parts a character stands in are pushed out of
            // it. A character that hangs as a doll of its own is left alone
            Vector3 neckPos = m_neck.position;
            Player me = Player.m_localPlayer;
            foreach (Character other in Character.GetAllCharacters())
            {
                // Its own creature, dead characters and nulls are skipped.
                if (other == null || other == m_link.Character || other.IsDead()) { continue; }
                bool hangs;
                LeashLink link;
                // A character counts as hanging when the leash tags map it to a link with a doll
                // of its own.
                hangs = Leashes.Tags.Count > 0 && Leashes.Tags.TryGetValue(other, out link)
                    && link != null && link.Doll != null;
                Vector3 p = other.transform.position;
                float d2 = (p - neckPos).sqrMagnitude;
                // Within 10 m, Near keeps up the character's speed and ignore pairs, hanging or
                // not.
                if (d2 <= NearSq) { Near(other, hangs); }
                if (hangs) { continue; }
                // Pushes reach only characters within 6 m of the neck part (36 is 6 squared).
                if (d2 > 36f) { continue; }
                // With bumps into characters off, the local player is set to pass through the
                // hidden body.
                if (other == me && !m_bumpChars) { KeepOut(me); }
                // The character is taken as an upright capsule with a radius of at least 0.25 and
                // a height of at least twice that; e.g. radius 0.5 and height 1.8 give a segment
                // from 0.5 m to 1.3 m above its feet.
                float radius = Mathf.Max(0.25f, other.GetRadius());
                float height = Mathf.Max(radius * 2f, other.GetHeight());
                Vector3 a = p + Vector3.up * radius, b = p + Vector3.up * (height - radius);
                Vector3 vel = other.GetVelocity();
                foreach (Rigidbody part in m_bodies)
                {
                    if (part == null || part.isKinematic) { continue; }
                    Vector3 c = part.worldCenterOfMass;
                    // The closest point on that segment to the part's centre of mass; a part
                    // within radius + 0.12 m of it is inside the character.
                    Vector3 onCreature = RopeSim.Closest(a, b, c);
                    Vector3 from = c - onCreature;
                    float stand = radius + 0.12f;
                    float dist = from.magnitude;
                    if (dist >= stand) { continue; }
                    // A centre right on the segment is pushed along the character's horizontal
                    // facing.
                    Vector3 n = dist > 0.0001f ? from / dist : Vector3.ProjectOnPlane(other.transform.forward, Vector3.up).normalized;
                    // The speed apart is the part's velocity relative to the character, along the
                    // push direction.
                    float magnitude = Push(stand - dist, Vector3.Dot(part.linearVelocity - vel, n));
                    if (magnitude <= 0f) { continue; }
                    // As an acceleration, so the push moves a light and a heavy part alike.
                    part.AddForce(n * magnitude, ForceMode.Acceleration);
                    m_pushes++;
                    Count(m_pushers, Utils.GetPrefabName(other.gameObject));
                    // Logged only when characters pass through the doll.
                    if (!m_bumpChars) { SayThrough(other, part, magnitude); }
                }
            }

            Watch();
            WatchGap();
        }

        /// <summary>How the doll bumps into things, set up once it is made.</summary>
        private void SetUpBumps(bool built, string key)
        {
            try
            {
                // The per-part arrays are sized to m_bodies so the indices given to each DollTouch
                // line up.
                int count = m_bodies != null ? m_bodies.Length : 0;
                m_before = new Vector3[count];
                m_bumpedBy = new Character[count];
                m_groundAt = new float[count];
                m_linear0 = new float[count];
                m_angular0 = new float[count];
                for (int i = 0; i < count; i++)
                {
                    // Ground times start at -1000 s, far in the past.
                    m_groundAt[i] = -1000f;
                    Rigidbody rb = m_bodies[i];
                    if (rb == null) { continue; }
                    m_before[i] = rb.linearVelocity;
                    m_linear0[i] = rb.linearDamping;
                    m_angular0[i] = rb.angularDamping;
                    m_sleep0 = rb.sleepThreshold;
                }
                // Triggers are left out of everything the bump rules touch.
                List<Collider> solid = new List<Collider>();
                if (m_colliders != null)
                {
                    foreach (Collider col in m_colliders)
                    {
                        if (col != null && !col.isTrigger) { solid.Add(col); }
                    }
                }
                m_solid = solid.ToArray();
                m_lastMove = Time.time;
                DollBump.Register(this, m_solid);
                bool chars = DollBump.Characters;
                bool dolls = DollBump.EachOther;
                // The first solid collider's layer speaks for all of them; with none, BuiltDoll's
                // ragdoll layer is used.
                int layer = m_solid.Length != 0 ? m_solid[0].gameObject.layer : BuiltDoll.RagdollLayer();
                int include = DollBump.IncludeMask(layer, DollBump.CharacterLayers(), chars, dolls, new Func<int, int, bool>(DollBump.MatrixTouches));
                // The computed layers are added to each solid collider's include mask, keeping
                // what it had.
                if (include != 0)
                {
                    foreach (Collider col in m_solid)
                    {
                        col.includeLayers = col.includeLayers.value | include;
                    }
                }
                // The copied prefab's parts get the same call the built parts got in Make, but
                // only when dolls bump each other.
                if (dolls && !built) { BuiltDoll.IgnoreEachOther(m_solid); }
                if (chars)
                {
                    foreach (Rigidbody rb in m_bodies)
                    {
                        // With character bumps on, parts are capped at 50 m/s.
                        if (rb != null) { rb.maxLinearVelocity = 50f; }
                    }
                }
                m_bumpChars = chars;
                m_bumpDolls = dolls;
                DollBump.SayLayers(layer, include);
                if (DollBump.Calm)
                {
                    m_calm = true;
                    Calm(built, key);
                }
                // Makes the hitboxes now if they are already wanted.
                SyncHits();
            }
            catch (Exception e)
            {
                // Only the first three failures, across all dolls, are warned about.
                if (s_bumpFails++ < 3)
                {
                    PackBeastsPlugin.Log.LogWarning("Leash: setting up how a hanging ragdoll bumps into things failed: " + e.Message);
                }
            }
        }

        /// <summary>Lie still: contacts, solver steps, depenetration and the game's own ragdoll's joint limits are eased.</summary>
        private void Calm(bool built, string key)
        {
            // The first collider's contact offset before the change, for the log only.
            float was = m_solid.Length != 0 ? m_solid[0].contactOffset : 0f;
            foreach (Collider col in m_solid)
            {
                if (col != null) { col.contactOffset = DollBump.ContactOffset(col.contactOffset); }
            }
            foreach (Rigidbody rb in m_bodies)
            {
                if (rb == null) { continue; }
                int iterations, velocityIterations;
                DollBump.Solver(rb.solverIterations, rb.solverVelocityIterations, out iterations, out velocityIterations);
                rb.solverIterations = iterations;
                rb.solverVelocityIterations = velocityIterations;
                rb.maxDepenetrationVelocity = DollBump.Depenetration(rb.maxDepenetrationVelocity);
            }
            int eased = 0;
            if (!built)
            {
                // Only the prefab's joints: projection goes off and each limit gets a contact
                // distance from LimitEase of its range, the twist range being high minus low and a
                // swing's range twice its limit, as it reaches both ways.
                foreach (CharacterJoint cj in GetComponentsInChildren<CharacterJoint>(true))
                {
                    if (cj == null) { continue; }
                    cj.enableProjection = false;
                    float twist = cj.highTwistLimit.limit - cj.lowTwistLimit.limit;
                    cj.lowTwistLimit = Ease(cj.lowTwistLimit, twist);
                    cj.highTwistLimit = Ease(cj.highTwistLimit, twist);
                    cj.swing1Limit = Ease(cj.swing1Limit, 2f * cj.swing1Limit.limit);
                    cj.swing2Limit = Ease(cj.swing2Limit, 2f * cj.swing2Limit.limit);
                    eased++;
                }
            }
            // Logged when the per-kind gate opens.
            if (DollBump.CalmLog.Open(key, Time.time))
            {
                PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + key + "'s ragdoll is set to lie still: contacts felt "
                    + (DollBump.ContactOffset(was) * 100f).ToString("0") + " cm early (was " + (was * 100f).ToString("0")
                    + "), 20/8 solver steps, pushed out of the ground at " + 1f.ToString("0.0") + " m/s at most, "
                    + (built ? "its joints are soft (built)" : eased + " joints not snapped back, limits felt up to " + 5f.ToString("0") + " deg early")
                    + ", parts on the ground damped " + 1f.ToString("0") + "/" + 4f.ToString("0")
                    + ", asleep below " + 0.04f.ToString("0.00") + " with 2 or more parts on the ground.");
            }
        }

        private static SoftJointLimit Ease(SoftJointLimit limit, float range)
        {
            float ease = DollBump.LimitEase(range);
            // An ease of zero or less leaves the limit as it was.
            if (ease > 0f) { limit.contactDistance = ease; }
            return limit;
        }

        /// <summary>Turns the hitboxes on or off as they are wanted, making them the first time.</summary>
        private void SyncHits()
        {
            bool wanted = DollBump.Hits;
            // Acts only on a change of the setting, checked each physics step from BumpStep.
            if (wanted == m_hitsWanted) { return; }
            m_hitsWanted = wanted;
            // Hitboxes are made the first time they are wanted, and only tried then.
            if (wanted && !m_hitsMade && !m_hitsTried)
            {
                m_hitsTried = true;
                m_hitsMade = MakeHitboxes();
            }
            // If making them failed, they stay off however the setting goes.
            bool on = wanted && m_hitsMade;
            foreach (Collider box in m_hitboxes)
            {
                if (box != null && box.enabled != on) { box.enabled = on; }
            }
            m_hitsOn = on;
        }

        private bool MakeHitboxes()
        {
            int layer = DollBump.HitboxLayer;
            // A negative hitbox layer, no solid parts or no bodies makes none.
            if (layer < 0 || m_solid.Length == 0 || m_bodies == null) { return false; }
            // new colliders change the parts' mass properties, which are put back afterwards
            Vector3[] centres = new Vector3[m_bodies.Length];
            Vector3[] inertias = new Vector3[m_bodies.Length];
            Quaternion[] inertiaRotations = new Quaternion[m_bodies.Length];
            for (int i = 0; i < m_bodies.Length; i++)
            {
                Rigidbody rb = m_bodies[i];
                if (rb == null) { continue; }
                centres[i] = rb.centerOfMass;
                inertias[i] = rb.inertiaTensor;
                inertiaRotations[i] = rb.inertiaTensorRotation;
            }
            foreach (Collider col in m_solid)
            {
                if (col == null) { continue; }
                // Each solid collider gets a twin on the hitbox layer, as a child, so it follows
                // its part.
                GameObject g = new GameObject("sylero_hangdoll_hitbox") { layer = layer };
                g.transform.SetParent(col.transform, false);
                Collider box = DollBump.CopyShape(col, g);
                if (box == null)
                {
                    UnityEngine.Object.Destroy(g);
                    continue;
                }
                // Excludes every layer (-1 sets every bit), so the twin makes no contacts with any
                // collider.
                box.excludeLayers = -1;
                m_hitboxes.Add(box);
            }
            DollBump.SayHitboxLayer(layer, m_hitboxes.Count);
            for (int i = 0; i < m_bodies.Length; i++)
            {
                Rigidbody rb = m_bodies[i];
                if (rb == null) { continue; }
                rb.centerOfMass = centres[i];
                // Inertia is put back only when every saved axis was positive.
                if (inertias[i].x > 0f && inertias[i].y > 0f && inertias[i].z > 0f)
                {
                    rb.inertiaTensor = inertias[i];
                    rb.inertiaTensorRotation = inertiaRotations[i];
                }
            }
            DollBump.Register(this, m_hitboxes);
            // Counts as made only if at least one shape was copied.
            return m_hitboxes.Count > 0;
        }

        /// <summary>
        /// Per physics step: a part a character bumped is kept from flying
        /// off, parts on the ground are counted, and with lie still on they
        /// are damped and put to sleep sooner.
        /// </summary>
        private void BumpStep()
        {
            // Nothing to do before SetUpBumps has filled the arrays.
            if (m_before == null || m_bodies == null) { return; }
            SyncHits();
            float now = Time.fixedTime;
            // The speed gravity adds in one step, e.g. 9.81 * 0.02 = 0.196 m/s, handed to
            // KeepKick.
            float gravityStep = Physics.gravity.magnitude * Time.fixedDeltaTime;
            int resting = 0;
            for (int i = 0; i < m_bodies.Length && i < m_before.Length; i++)
            {
                Rigidbody rb = m_bodies[i];
                if (rb == null || rb.isKinematic) { continue; }
                // A character Bumped recorded since the last step: the velocity saved at the end
                // of the previous BumpStep is the part's speed before the physics step and its
                // collision, the current one after.
                Character by = m_bumpedBy[i];
                if (by != null)
                {
                    // Cleared so each bump is judged once.
                    m_bumpedBy[i] = null;
                    Vector3 after = rb.linearVelocity;
                    Met met;
                    // The bumper's speed is the greater of its reported velocity and the speed
                    // Near measured from its positions.
                    float speed = Mathf.Max(by.GetVelocity().magnitude, m_met.TryGetValue(by, out met) ? met.Speed : 0f);
                    bool keep;
                    Vector3 kept = DollBump.KeepKick(m_before[i], after, speed, gravityStep, out keep);
                    m_kicks++;
                    // When KeepKick says so, its velocity replaces the one the collision gave.
                    if (keep)
                    {
                        rb.linearVelocity = kept;
                        m_kept++;
                        float flew = after.magnitude;
                        if (flew > m_keptMost) { m_keptMost = flew; }
                        if (DollBump.KeptLog.Open(Kind + "|" + GetInstanceID(), Time.time))
                        {
                            PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + Kind + "'s " + rb.name + " (" + rb.mass.ToString("0.00")
                                + " kg), bumped by " + DollBump.Who(by) + ", would have flown off at " + flew.ToString("0.0")
                                + " m/s; kept to " + kept.magnitude.ToString("0.0") + " m/s (" + DollBump.Who(by) + " moves at "
                                + speed.ToString("0.0") + " m/s; the part went " + m_before[i].magnitude.ToString("0.0") + " m/s before).");
                        }
                    }
                }
                // Resting is judged from when the part last touched something solid, as Bumped
                // recorded.
                bool rests = DollBump.Resting(now, m_groundAt[i]);
                if (rests) { resting++; }
                if (m_calm)
                {
                    float linear, angular;
                    DollBump.RestDamping(rests, m_linear0[i], m_angular0[i], out linear, out angular);
                    // Written only on change.
                    if (rb.linearDamping != linear) { rb.linearDamping = linear; }
                    if (rb.angularDamping != angular) { rb.angularDamping = angular; }
                }
                // Saved as the next step's velocity before.
                m_before[i] = rb.linearVelocity;
            }
            m_restingParts = resting;
            if (m_calm)
            {
                // All parts share one sleep threshold, chosen from how many rest.
                float threshold = DollBump.RestSleepThreshold(resting, m_sleep0);
                foreach (Rigidbody rb in m_bodies)
                {
                    if (rb != null && rb.sleepThreshold != threshold) { rb.sleepThreshold = threshold; }
                }
            }
            WatchRest();
        }

        /// <summary>Says when the doll has come to rest, once each time it falls asleep.</summary>
        private void WatchRest()
        {
            if (!Asleep())
            {
                m_awake = true;
                return;
            }
            // Each fall asleep is logged once; after a log nothing more is said until some part
            // wakes.
            if (!m_awake) { return; }
            m_awake = false;
            if (DollBump.RestLog.Open(Kind + "|" + GetInstanceID(), Time.time))
            {
                PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + Kind + "'s ragdoll has come to rest (asleep) "
                    + (Time.time - m_lastMove).ToString("0.0") + " s after it was made or last bumped; "
                    + m_restingParts + " of its " + m_bodies.Length + " parts on the ground or against something; lie still "
                    + (m_calm ? "on" : "off") + ".");
            }
        }

        private void Near(Character ch, bool hanging)
        {
            Met m;
            if (!m_met.TryGetValue(ch, out m))
            {
                // Over 64 entries, destroyed characters are dropped before a new one is added.
                if (m_met.Count > 64) { Prune(); }
                // Hanging starts opposite to the current state, so the first call with character
                // bumps on always sets up its pairs.
                m = new Met { Hanging = !hanging };
                m_met[ch] = m;
            }
            // how fast the character moves, measured on the fixed clock
            float now = Time.fixedTime;
            Vector3 here = ch.transform.position;
            // Speed from two positions on the fixed clock, capped at 40 m/s; e.g. 0.1 m in 0.02 s
            // is 5 m/s. The first sighting only records the position.
            if (m.LastTime >= 0f && now > m.LastTime)
            {
                m.Speed = Mathf.Min(PushMost, (here - m.LastPos).magnitude / (now - m.LastTime));
            }
            m.LastPos = here;
            m.LastTime = now;
            // Pairs change only when bumps with characters are on and the character has started or
            // stopped hanging.
            if (!m_bumpChars || m.Hanging == hanging) { return; }
            // The old pairs are undone first.
            Apart(m);
            m.Hanging = hanging;
            // Only active colliders are taken here.
            foreach (Collider mine in ch.GetComponentsInChildren<Collider>())
            {
                if (!Usable(mine)) { continue; }
                // A hanging character's colliders ignore this doll's solid parts; any other
                // character's ignore only the hidden creature body, so it still collides with the
                // doll.
                if (hanging)
                {
                    foreach (Collider solid in m_solid) { Ignore(m, solid, mine); }
                    continue;
                }
                foreach (Collider theirs in m_creatureColliders) { Ignore(m, mine, theirs); }
            }
        }

        /// <summary>Whether a collider still takes part in contact.</summary>
        private static bool Usable(Collider c)
        {
            return c != null && !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy;
        }

        private static void Ignore(Met met, Collider a, Collider b)
        {
            // Only usable colliders are paired, and every pair is remembered on met so Apart can
            // undo it.
            if (!Usable(a) || !Usable(b)) { return; }
            Physics.IgnoreCollision(a, b, true);
            met.Pairs.Add(new KeyValuePair<Collider, Collider>(a, b));
        }

        /// <summary>Puts back what was told to ignore each other.</summary>
        private static void Apart(Met met)
        {
            foreach (KeyValuePair<Collider, Collider> p in met.Pairs)
            {
                // Pairs whose colliders are gone, off or inactive are not restored but are dropped
                // all the same.
                if (p.Key != null && p.Value != null && p.Key.enabled && p.Value.enabled
                    && p.Key.gameObject.activeInHierarchy && p.Value.gameObject.activeInHierarchy)
                {
                    Physics.IgnoreCollision(p.Key, p.Value, false);
                }
            }
            met.Pairs.Clear();
        }

        /// <summary>Forgets characters that are gone.</summary>
        private void Prune()
        {
            List<Character> dead = new List<Character>();
            foreach (var pair in m_met)
            {
                // Unity's == reports destroyed characters as null.
                if (pair.Key == null) { dead.Add(pair.Key); }
            }
            foreach (Character x in dead) { m_met.Remove(x); }
        }

        /// <summary>A part of the doll hit something: a character, another doll or the ground.</summary>
        internal void Bumped(int i, Collision c, bool first)
        {
            // i indexes m_bodies; a missing collision or an index out of range is ignored.
            if (c == null || m_before == null || i < 0 || i >= m_before.Length) { return; }
            Collider other = c.collider;
            if (other == null) { return; }
            if (DollBump.IsCharacterLayer(other.gameObject.layer))
            {
                // A collider on a character layer that belongs to no character is ignored.
                Character ch = DollBump.CharacterOf(other);
                if (ch == null) { return; }
                // Kept for BumpStep to judge on the next step; first marks the first contact,
                // which alone is counted and logged.
                m_bumpedBy[i] = ch;
                m_lastMove = Time.time;
                if (first)
                {
                    Count(m_pushers, Utils.GetPrefabName(ch.gameObject) + " (bumped)");
                    SayBump(ch, i, c);
                }
                return;
            }
            HangDoll doll = DollBump.DollOf(other);
            if (doll != null)
            {
                // Its own parts do not count as being bumped.
                if (doll != this) { m_lastMove = Time.time; }
                if (first && doll != this) { SayDolls(doll, i, c); }
                return;
            }
            // Anything else solid, not only the ground, marks the part as resting as of now.
            if (!other.isTrigger) { m_groundAt[i] = Time.fixedTime; }
        }

        private void SayBump(Character ch, int i, Collision c)
        {
            // Gated per pair of this doll and that character.
            if (!DollBump.TouchLog.Open(GetInstanceID() + "|" + ch.GetInstanceID(), Time.time)) { return; }
            Rigidbody part = m_bodies != null && i < m_bodies.Length ? m_bodies[i] : null;
            PackBeastsPlugin.Log.LogInfo("Leash: " + DollBump.Who(ch) + " bumps into the hanging " + Kind + "'s ragdoll: its "
                + (part != null ? part.name + " (" + part.mass.ToString("0.00") + " kg)" : "?")
                + ", impulse " + c.impulse.magnitude.ToString("0.00") + " Ns, closing at " + c.relativeVelocity.magnitude.ToString("0.0")
                + " m/s; " + DollBump.Who(ch) + " moves at " + ch.GetVelocity().magnitude.ToString("0.0") + " m/s (layers "
                + DollBump.LayerName(c.collider.gameObject.layer) + " and "
                + DollBump.LayerName(c.contactCount > 0 ? c.GetContact(0).thisCollider.gameObject.layer : -1) + ").");
        }

        private void SayThrough(Character ch, Rigidbody part, float push)
        {
            if (!DollBump.TouchLog.Open(GetInstanceID() + "|" + ch.GetInstanceID(), Time.time)) { return; }
            // The impulse shown is push * mass * fixed step; e.g. 2 m/s2 on 3 kg at 0.02 s is 0.12
            // Ns.
            PackBeastsPlugin.Log.LogInfo("Leash: " + DollBump.Who(ch) + " walks into the hanging " + Kind + "'s ragdoll (its " + part.name
                + ") and passes through it (Ragdolls bump into characters is off): it is only nudged aside, " + push.ToString("0.0")
                + " m/s2, " + (push * part.mass * Time.fixedDeltaTime).ToString("0.00") + " Ns a step.");
        }

        private void SayDolls(HangDoll other, int i, Collision c)
        {
            int mine = GetInstanceID();
            int theirs = other.GetInstanceID();
            // The key orders the two IDs, so both dolls of a pair share one gate.
            if (!DollBump.DollLog.Open(Math.Min(mine, theirs) + "|" + Math.Max(mine, theirs), Time.time)) { return; }
            Rigidbody part = m_bodies != null && i < m_bodies.Length ? m_bodies[i] : null;
            Rigidbody otherPart = c.collider.attachedRigidbody;
            PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + Kind + "'s ragdoll bumps into the hanging " + other.Kind + "'s (its "
                + (part != null ? part.name : "?") + " against " + (otherPart != null ? otherPart.name : c.collider.name)
                + "), impulse " + c.impulse.magnitude.ToString("0.00") + " Ns, closing at " + c.relativeVelocity.magnitude.ToString("0.0") + " m/s.");
        }

        private string BumpNote()
        {
            // Empty until the bump setup has run.
            if (m_before == null) { return ""; }
            string note = "; bumps into characters " + (m_bumpChars ? "on" : "off") + ", other ragdolls " + (m_bumpDolls ? "on" : "off")
                + ", lie still " + (m_calm ? "on" : "off") + ", " + m_restingParts + " parts on the ground";
            if (m_kicks > 0)
            {
                note = note + ", " + m_kicks + " bumps, " + m_kept + " kept from flying off"
                    + (m_kept > 0 ? " (fastest " + m_keptMost.ToString("0.0") + " m/s)" : "");
            }
            return note;
        }

        private void UndoBumps()
        {
            // Every tracked character's ignored pairs are restored before the solids and hitboxes
            // are unregistered.
            foreach (Met met in m_met.Values)
            {
                if (met != null) { Apart(met); }
            }
            m_met.Clear();
            DollBump.Unregister(m_solid);
            DollBump.Unregister(m_hitboxes);
        }

        /// <summary>The creature the doll hangs for</summary>
        internal Character Beast { get { return m_link != null ? m_link.Character : null; } }

        /// <summary>Whether this doll's creature is run in this game or in another player's one</summary>
        private string RunBy()
        {
            ZNetView view = Beast != null ? Beast.GetComponent<ZNetView>() : null;
            // Run by this game when it owns the creature's valid network view.
            return view != null && view.IsValid() && view.IsOwner() ? "run by this game" : "run by another player's game";
        }

        /// <summary>
        /// Whether a ray meets the doll's solid parts within the given
        /// distance, and the nearest hit.
        /// </summary>
        internal bool Meets(Ray ray, float most, out RaycastHit hit)
        {
            hit = new RaycastHit();
            bool any = false;
            if (m_solid == null) { return false; }
            // A cheap bounds test first, then the exact raycast; most shrinks to each hit, so the
            // nearest one is kept.
            foreach (Collider c in m_solid)
            {
                if (c == null || !c.enabled) { continue; }
                float box;
                if (!c.bounds.IntersectRay(ray, out box) || box > most) { continue; }
                RaycastHit h;
                if (!c.Raycast(ray, out h, most) || h.distance >= most) { continue; }
                most = h.distance;
                hit = h;
                any = true;
            }
            return any;
        }


        /// <summary>
        /// Where the hanging ragdoll is with respect to its own hidden body:
        /// the clearance between their bounds, where negative means they are
        /// in one another; how far apart their middles are; and how far the
        /// rope's end on the doll is from the body's neck collar.
        /// </summary>
        internal bool Gap(out float clear, out float centres, out float neck, out Vector3 dollAt, out Vector3 bodyAt)
        {
            clear = centres = neck = 0f;
            dollAt = bodyAt = Vector3.zero;
            Character beast = Beast;
            if (beast == null || m_solid == null || m_bodies == null) { return false; }
            bool any = false;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            // The box around all enabled solid colliders.
            foreach (Collider c in m_solid)
            {
                if (c == null || !c.enabled) { continue; }
                Bounds b = c.bounds;
                if (!any) { lo = b.min; hi = b.max; any = true; }
                else
                {
                    lo = Vector3.Min(lo, b.min);
                    hi = Vector3.Max(hi, b.max);
                }
            }
            if (!any) { return false; }
            // The body's capsule is looked up once and kept.
            if (m_bodyCollider == null) { m_bodyCollider = beast.GetComponent<CapsuleCollider>(); }
            bodyAt = beast.GetCenterPoint();
            // Without an enabled capsule, a 0.5 m box around the body's centre point is used.
            Bounds cap = m_bodyCollider != null && m_bodyCollider.enabled
                ? m_bodyCollider.bounds : new Bounds(bodyAt, Vector3.one * 0.5f);
            clear = DollHover.BoxGap(lo, hi, cap.min, cap.max);
            float mass = 0f;
            Vector3 weightedAt = Vector3.zero;
            // The parts' mass-weighted centre; e.g. 10 kg at x = 0 and 30 kg at x = 4 gives x = 3;
            // with no mass, the box's middle.
            foreach (Rigidbody rb in m_bodies)
            {
                if (rb == null) { continue; }
                weightedAt += rb.worldCenterOfMass * rb.mass;
                mass += rb.mass;
            }
            dollAt = mass > 0f ? weightedAt / mass : (lo + hi) * 0.5f;
            centres = Vector3.Distance(dollAt, bodyAt);
            // How far the rope's end on the doll is from the hidden body's collar.
            neck = m_link != null ? Vector3.Distance(RopeEnd, m_link.Collar()) : 0f;
            return true;
        }

        internal string GapText()
        {
            float clear, centres, neck;
            Vector3 dollAt, bodyAt;
            if (!Gap(out clear, out centres, out neck, out dollAt, out bodyAt))
            {
                return "how far its hidden body is isn't known";
            }
            return (clear > 0f ? "its hidden body is " + clear.ToString("0.0") + " m clear of the ragdoll" : "its hidden body overlaps the ragdoll")
                + " (middles " + centres.ToString("0.0") + " m apart, neck " + neck.ToString("0.0") + " m from the body's collar; "
                + RunBy() + ")";
        }

        private void WatchGap()
        {
            float now = Time.time;
            // Checked once a second.
            if (now < m_gapNext) { return; }
            m_gapNext = now + 1f;
            float clear, centres, neck;
            Vector3 dollAt, bodyAt;
            if (!Gap(out clear, out centres, out neck, out dollAt, out bodyAt)) { return; }
            m_gapChecks++;
            // 0.3 m or more counts as apart.
            if (clear >= 0.3f) { m_gapApart++; }
            if (clear > m_gapMost) { m_gapMost = clear; }
            if (centres > m_centresMost) { m_centresMost = centres; }
            // DollHover.SayApart decides from this clearance and the one last logged whether to
            // say it.
            if (!DollHover.SayApart(clear, m_gapSaid)) { return; }
            if (!DollHover.GapLog.Open(Kind, now)) { return; }
            m_gapSaid = clear;
            PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + Kind + "'s ragdoll is " + clear.ToString("0.0")
                + " m clear of its hidden body (middles " + centres.ToString("0.0") + " m apart, its neck " + neck.ToString("0.0")
                + " m from the body's collar; ragdoll at " + dollAt.ToString("0.0") + ", hidden body at " + bodyAt.ToString("0.0")
                + "; rope " + m_length.ToString("0.0") + " m from " + m_anchor.ToString("0.0")
                + "; " + m_restingParts + " of its " + m_bodies.Length + " parts on the ground or against something; made or last bumped "
                + (now - m_lastMove).ToString("0.0") + " s ago; " + RunBy()
                + "): looking at the ragdoll " + (DollHover.On
                    ? "finds the " + Kind + " (Interact with hanging ragdolls on)."
                    : "finds only what is behind it, and only the spot where the hidden body hangs finds the " + Kind + " (Interact with hanging ragdolls off)."));
        }

        /// <summary>Sums up how far the doll was from its hidden body, when it goes.</summary>
        private void SayGap()
        {
            try
            {
                // Needs at least three checks and a creature still present; errors are swallowed.
                if (m_gapChecks < 3 || m_link == null || m_link.Character == null || !DollHover.GoneLog.Open(Kind, Time.time)) { return; }
                PackBeastsPlugin.Log.LogInfo("Leash: the hanging " + Kind + "'s ragdoll went after " + (Time.time - m_made).ToString("0")
                    + " s: it was at most " + m_gapMost.ToString("0.0") + " m clear of its hidden body (middles at most "
                    + m_centresMost.ToString("0.0") + " m apart), clear of it in " + m_gapApart + " of " + m_gapChecks
                    + " checks; " + RunBy() + ".");
            }
            catch { }
        }

        /// <summary>A part of the doll touched something; counted by name for the shake watch.</summary>
        internal void Touched(Collision c)
        {
            // Stops counting new touches once more than 12 names are held.
            if (c == null || c.collider == null || m_touches.Count > 12) { return; }
            Collider other = c.collider;
            int id = other.GetInstanceID();
            string name;
            if (!s_touchNames.TryGetValue(id, out name))
            {
                string layer = LayerMask.LayerToName(other.gameObject.layer);
                Transform body = other.attachedRigidbody != null ? other.attachedRigidbody.transform : other.transform;
                ZNetView view = other.GetComponentInParent<ZNetView>();
                // Named by the networked object's prefab when it has one, else by its rigidbody's
                // or its own object's name, with its layer's name or number.
                name = (view != null ? Utils.GetPrefabName(view.gameObject) : body.name)
                    + " (" + (string.IsNullOrEmpty(layer) ? other.gameObject.layer.ToString() : layer) + ")";
                if (s_touchNames.Count >= 512) { s_touchNames.Clear(); }
                s_touchNames[id] = name;
            }
            Count(m_touches, name);
        }

        private static void Count(Dictionary<string, int> counts, string key)
        {
            if (key == null) { return; }
            int n;
            counts.TryGetValue(key, out n);
            // A new key is refused once the map holds more than 12, so it holds at most 13.
            if (n == 0 && counts.Count > 12) { return; }
            counts[key] = n + 1;
        }

        /// <summary>
        /// The shake watch: counts sudden changes of the parts' speeds over
        /// three seconds at a time, and says so where the doll shakes.
        /// </summary>
        private void Watch()
        {
            if (m_bodies == null) { return; }
            float now = Time.time;
            // Replaced by a fresh zero array when the number of parts changes.
            if (m_lastV == null || m_lastV.Length != m_bodies.Length) { m_lastV = new Vector3[m_bodies.Length]; }
            float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
            // A jolt is a speed change over three times what gravity adds in a step: at 0.02 s,
            // about 0.589 m/s.
            float jolt = 9.81f * dt * 3f;
            // The first 2 s after making are settling and not judged.
            bool settling = now - m_made < 2f;
            for (int i = 0; i < m_bodies.Length; i++)
            {
                Rigidbody rb = m_bodies[i];
                if (rb == null) { continue; }
                Vector3 v = rb.linearVelocity;
                float change = (v - m_lastV[i]).magnitude;
                // Stored even for skipped parts, so the next change is measured over one step.
                m_lastV[i] = v;
                if (settling || rb.IsSleeping()) { continue; }
                if (change > jolt) { m_jolts++; }
                if (change > m_biggest)
                {
                    m_biggest = change;
                    m_biggestOn = rb.name;
                    m_biggestIdx = i;
                }
            }
            if (settling)
            {
                // The window starts when settling ends.
                m_watchFrom = now;
                return;
            }
            m_steps++;
            // A window closes after 3 s.
            if (now - m_watchFrom < 3f) { return; }
            // Shaking means more jolts than a tenth of the steps; e.g. 150 steps in 3 s need 16
            // jolts, counted over all parts; then at most 3 logs per doll and 12 overall.
            if (m_jolts > m_steps / 10 && m_shakeLogs < 3 && s_shakeLogs < 12)
            {
                m_shakeLogs++;
                s_shakeLogs++;
                PackBeastsPlugin.Log.LogInfo("Leash: hanging " + Utils.GetPrefabName(m_link.Character.gameObject) + " shakes ("
                    + m_jolts + " jolts in " + m_steps + " steps, biggest " + m_biggest.ToString("0.00") + " m/s on " + m_biggestOn
                    + "; touching: " + List(m_touches) + "; pushed by: " + List(m_pushers)
                    + "; rope " + (m_neck != null ? Vector3.Distance(RopeEnd, m_anchor).ToString("0.00") : "?")
                    + " of " + m_length.ToString("0.00") + " m" + (m_built ? "; built" : "; the game's own ragdoll")
                    + "; " + JointState(m_biggestIdx) + BumpNote() + ").");
            }
            // Every window's counters, BumpStep's kick counts included, start again.
            m_watchFrom = now;
            m_steps = m_jolts = m_pushes = 0;
            m_kicks = m_kept = 0;
            m_keptMost = 0f;
            m_biggest = 0f;
            m_biggestOn = "";
            m_biggestIdx = -1;
            m_touches.Clear();
            m_pushers.Clear();
        }

        private static string List(Dictionary<string, int> counts)
        {
            if (counts.Count == 0) { return "nothing"; }
            List<string> items = new List<string>();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                items.Add(pair.Key + " x" + pair.Value);
            }
            return string.Join(", ", items.ToArray());
        }

        /// <summary>A part's state and that of the joint that bends it, for the shake watch.</summary>
        private string JointState(int i)
        {
            try
            {
                // i is m_biggestIdx, -1 when nothing was measured.
                if (m_bodies == null || i < 0 || i >= m_bodies.Length || m_bodies[i] == null) { return "no part"; }
                Rigidbody rb = m_bodies[i];
                CharacterJoint cj = m_bodyJoints != null ? m_bodyJoints[i] : null;
                string state = rb.name + " " + rb.mass.ToString("0.00") + " kg, turning " + rb.angularVelocity.magnitude.ToString("0.0")
                    + " rad/s (most " + rb.maxAngularVelocity.ToString("0") + "), inertia " + rb.inertiaTensor.ToString("0.0000");
                if (cj == null || cj.connectedBody == null) { return state + ", no joint"; }
                Rigidbody on = cj.connectedBody;
                Quaternion rel = Quaternion.Inverse(on.rotation) * rb.rotation;
                // The angle between the part's present rotation relative to its joined part and
                // the one recorded in Make.
                float bent = Quaternion.Angle(m_rel0[i], rel);
                // The joint's two anchors in world space; their distance in cm shows how far the
                // joint has come apart.
                Vector3 mineAt = rb.transform.TransformPoint(cj.anchor);
                Vector3 theirsAt = on.transform.TransformPoint(cj.connectedAnchor);
                return state + ", on " + on.name + " " + on.mass.ToString("0.00") + " kg, bent " + bent.ToString("0")
                    + " deg from how it was made (limits twist " + cj.lowTwistLimit.limit.ToString("0") + "/" + cj.highTwistLimit.limit.ToString("0")
                    + ", swing " + cj.swing1Limit.limit.ToString("0") + "/" + cj.swing2Limit.limit.ToString("0")
                    + ", springs " + cj.twistLimitSpring.spring.ToString("0.#") + "/" + cj.swingLimitSpring.spring.ToString("0.#")
                    + ", projection " + (cj.enableProjection ? "on" : "off") + "), joint apart "
                    + ((mineAt - theirsAt).magnitude * 100f).ToString("0.0") + " cm";
            }
            catch (Exception e)
            {
                return "joint state: " + e.Message;
            }
        }

        /// <summary>The local player walks through the creature's hidden body.</summary>
        private void KeepOut(Player me)
        {
            // Nothing to do while this player is already set; another player first has the old
            // one's pairs undone.
            if (m_ignoringPlayer == me) { return; }
            RestorePlayer();
            m_ignoringPlayer = me;
            // Inactive colliders are included here, unlike in Near.
            foreach (Collider mine in me.GetComponentsInChildren<Collider>(true))
            {
                if (mine == null) { continue; }
                m_playerIgnored.Add(mine);
                foreach (Collider theirs in m_creatureColliders)
                {
                    if (theirs != null) { Physics.IgnoreCollision(mine, theirs, true); }
                }
            }
        }

        private void RestorePlayer()
        {
            foreach (Collider mine in m_playerIgnored)
            {
                if (mine == null) { continue; }
                foreach (Collider theirs in m_creatureColliders)
                {
                    if (theirs != null) { Physics.IgnoreCollision(mine, theirs, false); }
                }
            }
            m_playerIgnored.Clear();
            m_ignoringPlayer = null;
        }

        /// <summary>The rope's parts pass through the doll.</summary>
        internal void IgnoreRope(List<Collider> parts)
        {
            if (parts == null || m_colliders == null) { return; }
            foreach (Collider part in parts)
            {
                // Each rope collider is handled once; all the doll's colliders, triggers too,
                // ignore it.
                if (part == null || !m_ropesIgnored.Add(part)) { continue; }
                foreach (Collider mine in m_colliders)
                {
                    if (mine != null) { Physics.IgnoreCollision(mine, part, true); }
                }
            }
        }

        private void OnDestroy()
        {
            // The gap summary runs first, while the link may still name the creature.
            SayGap();
            // Only a doll that counted itself lowers the count, never below 0.
            if (m_counted) { s_count = Mathf.Max(0, s_count - 1); }
            RestorePlayer();
            UndoBumps();
            foreach (Renderer r in m_hidden)
            {
                // Only the renderers this doll hid come back.
                if (r != null) { r.enabled = true; }
            }
            m_hidden.Clear();
            if (m_ownMaterial != null) { UnityEngine.Object.Destroy(m_ownMaterial); }
        }

        /// <summary>
        /// What a doll tracks of one nearby character: whether it hung as a doll when last seen,
        /// its measured speed and the collider pairs set to ignore each other on its account.
        /// </summary>
        private sealed class Met
        {
            internal bool Hanging;
            internal Vector3 LastPos;            // where it was on the fixed clock, and its speed in metres a second
            internal float Speed;
            internal float LastTime = -1f;       // -1 until it has been seen once
            internal readonly List<KeyValuePair<Collider, Collider>> Pairs = new List<KeyValuePair<Collider, Collider>>();   // what was told to ignore each other
        }
    }
}
