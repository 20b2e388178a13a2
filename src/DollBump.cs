/*
 * Decides how the ragdolls of hanging creatures meet colliders, and passes hits and fire on those
 * ragdolls to the creature. Four config switches, bound by Bind, are read through properties that
 * count as on until the entries exist. Pure helpers turn the game's current values into what a
 * ragdoll should use: collision masks, speed bounds, solver counts, damping and sleep thresholds.
 * Register fills a collider-to-HangDoll map that the Harmony patches consult. A projectile hit on
 * a registered collider is redirected to the creature's GameObject, and within one Fire.Dot call a
 * hanging creature takes damage only on its first touch. Log output is rate-limited through Gate
 * instances and once-only sets.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// What happens where the ragdoll of a hanging creature meets something else: whether it bumps
    /// into characters and into other ragdolls, how calmly it comes to rest, and whether hits and
    /// fires that touch it reach the creature itself.
    /// </summary>
    internal static class DollBump
    {
        /// <summary>
        /// These stay null until Bind runs; the properties below then read as true, so code that
        /// runs before binding sees every switch on.
        /// </summary>
        internal static ConfigEntry<bool> BumpCharacters;
        internal static ConfigEntry<bool> BumpEachOther;
        internal static ConfigEntry<bool> LieStill;
        internal static ConfigEntry<bool> HitsLand;

        /// <summary>
        /// A null entry counts as on, matching the default of true given in Bind.
        /// </summary>
        internal static bool Characters { get { return BumpCharacters == null || BumpCharacters.Value; } }
        internal static bool EachOther { get { return BumpEachOther == null || BumpEachOther.Value; } }
        internal static bool Calm { get { return LieStill == null || LieStill.Value; } }
        internal static bool Hits { get { return HitsLand == null || HitsLand.Value; } }

        internal const string KeyCharacters = "Ragdolls bump into characters";
        internal const string KeyEachOther = "Ragdolls bump into each other";
        internal const string KeyLieStill = "Ragdolls lie still";
        internal const string KeyHits = "Hits land on hanging ragdolls";

        /// <summary>
        /// These texts become the config descriptions in Bind; the numbers they quote are
        /// KickMargin, CalmContact and CalmIterations below.
        /// </summary>
        internal const string TextCharacters = "With Ragdoll when hanging on: a creature hanging as a ragdoll is solid to players, ridden mounts and other creatures. Walk or ride into it and you push its body and limbs aside (it swings away on its rope) and it pushes you back a little, as a light body in your way would: you don't walk through it, and it is never flung away (a part someone bumps into never moves more than 1.5 m/s faster than they do). The creature's own body, hidden where it hangs, no longer stops anyone, so what you bump into is what you see. Only on your game (each player's game makes its own ragdoll), for ragdolls made after a change. Off: as in PackBeasts 1.6.5: the game keeps ragdolls on a layer that players and creatures pass through, so you walk through a hanging ragdoll while it drifts slowly aside, and mounts and other creatures bump into its hidden body instead.";
        internal const string TextEachOther = "With Ragdoll when hanging on: hanging ragdolls are solid to each other, so two creatures hanging side by side, or one swinging into another, knock against each other and swing apart instead of passing through one another. They also bump into the ragdolls of creatures that just died. The parts of one ragdoll still pass through each other, as before. Only on your game, for ragdolls made after a change. Off: as in PackBeasts 1.6.5: ragdolls pass through each other.";
        internal const string TextLieStill = "With Ragdoll when hanging on: a hanging ragdoll that lies on the ground or leans against a wall comes to rest instead of shaking. Its joints are no longer snapped back into place when they bend too far (that snapping jolted the game's own ragdolls, worst at their forearms), it feels the ground and walls a little sooner (3 cm instead of 1), its joints and contacts are worked out more carefully (20 steps instead of 16), parts that lie on the ground are slowed as if by friction, and once two or more of its parts lie on the ground it falls asleep a little sooner. A ragdoll hanging free swings as before. Only on your game, for ragdolls made after a change. Off: as in PackBeasts 1.6.5.";

        internal const string TextHits = "With Ragdoll when hanging on: a hit on a creature hanging as a ragdoll lands on the creature itself. A sword, an axe, a club, an arrow, a bolt, a spell, a fire or a stake wall that touches its ragdoll hurts it as if its body were there, under the game's usual rules (only what may hurt it does; tamed creatures as the game allows). Each player's game makes its own ragdoll, and a hit counts where the one who hits sees it. A hit where its hidden body hangs still counts too, as before, and one swing never hurts it twice; a fire burns it once a tick, however many of its parts it touches. Off: as in PackBeasts 1.6.5: weapons, arrows and spells pass through the ragdoll, and only hits where the creature's hidden body is (upright at the rope's end) count.";

        /// <summary>
        /// The four key constants as one array, in the order they are bound.
        /// </summary>
        internal static readonly string[] Keys = new string[] { "Ragdolls bump into characters", "Ragdolls bump into each other", "Ragdolls lie still", "Hits land on hanging ragdolls" };

        /// <summary>
        /// KickMargin is the speed a bumped part may gain above its pusher's speed. KickFloor is
        /// the lowest bound SpeedBound returns, so a part bumped from rest by a slow pusher can
        /// still reach 2.
        /// </summary>
        internal const float KickMargin = 1.5f;
        internal const float KickFloor = 2f;
        internal const float MostSpeed = 50f;
        /// <summary>
        /// The Calm values are floors or caps applied by ContactOffset, Solver and Depenetration.
        /// The Rest values feed Resting, RestDamping and RestSleepThreshold, and MostEase caps
        /// LimitEase.
        /// </summary>
        internal const float CalmContact = 0.03f;
        internal const int CalmIterations = 20;
        internal const int CalmVelocityIterations = 8;
        internal const float CalmDepenetration = 1f;
        internal const float RestLinear = 1f;
        internal const float RestAngular = 4f;
        internal const float RestFor = 0.1f;
        internal const float RestSleep = 0.04f;
        internal const int RestSleepParts = 2;
        internal const float MostEase = 5f;

        internal static void Bind(ConfigFile cfg)
        {
            // All four entries go into section "7 - Leash" with a default of true. Only the hits
            // switch carries IsAdminOnly, which needs a ConfigDescription rather than a plain
            // description string.
            BumpCharacters = cfg.Bind("7 - Leash", KeyCharacters, true, TextCharacters);
            BumpEachOther = cfg.Bind("7 - Leash", KeyEachOther, true, TextEachOther);
            LieStill = cfg.Bind("7 - Leash", KeyLieStill, true, TextLieStill);
            HitsLand = cfg.Bind("7 - Leash", KeyHits, true, new ConfigDescription(TextHits, null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>Whether a text can serve as a config key: not empty, no outer blanks and none of
        /// the characters the config file gives a meaning of its own.</summary>
        internal static bool KeyOk(string key)
        {
            // Comparing with the trimmed text rejects outer whitespace, so " Ragdolls" fails, and
            // so does an empty string.
            if (string.IsNullOrEmpty(key) || key.Trim() != key) return false;
            // Any one of these characters anywhere in the key rejects it.
            foreach (char c in key)
                if (c == '=' || c == '\n' || c == '\t' || c == '\\' || c == '"' || c == '\'' || c == '[' || c == ']') return false;
            return true;
        }

        // ======================================================================================
        // Which other layers a ragdoll's parts take in beyond what the game's collision matrix
        // already lets them touch.
        // ======================================================================================

        /// <summary>The include mask: for each character layer whose matrix pair with the ragdoll's
        /// own layer says 'ignore', the bit; and for the own layer itself when it says 'ignore',
        /// that bit too.</summary>
        internal static int IncludeMask(int dollLayer, int[] characterLayers, bool characters, bool eachOther,
            Func<int, int, bool> touches)
        {
            // An out-of-range layer or a missing matrix lookup gives 0, which adds no layers.
            if (dollLayer < 0 || dollLayer > 31 || touches == null) return 0;
            int mask = 0;
            if (characters && characterLayers != null)
                foreach (int layer in characterLayers)
                    if (layer >= 0 && layer <= 31 && !touches(dollLayer, layer)) mask |= 1 << layer;
            // The ragdoll's own layer bit lets parts of different ragdolls meet while the matrix
            // keeps that layer apart from itself.
            if (eachOther && !touches(dollLayer, dollLayer)) mask |= 1 << dollLayer;
            return mask;
        }

        /// <summary>
        /// A pair collides if the matrix lets it, or if either side's include mask holds the
        /// other's layer, so the result does not depend on argument order. For example, a = 9 with
        /// includeA = 1 &lt;&lt; 10 and b = 10 gives true even when the matrix ignores 9/10.
        /// </summary>
        internal static bool Touch(int a, int includeA, int b, int includeB, Func<int, int, bool> touches)
        {
            if (a < 0 || b < 0 || a > 31 || b > 31) return false;
            return (touches != null && touches(a, b))
                || (includeA & (1 << b)) != 0 || (includeB & (1 << a)) != 0;
        }

        // ======================================================================================
        // How fast a bumped part may go, and how a ragdoll is calmed where it rests.
        // ======================================================================================

        internal static float SpeedBound(float before, float pusher, float gravityStep)
        {
            // Non-finite inputs count as 0, so the bound stays finite.
            if (float.IsNaN(before) || float.IsInfinity(before)) before = 0f;
            if (float.IsNaN(pusher) || float.IsInfinity(pusher)) pusher = 0f;
            if (float.IsNaN(gravityStep) || float.IsInfinity(gravityStep)) gravityStep = 0f;
            // The bound is the largest of three values: the current speed plus one non-negative
            // gravity step, the pusher's speed plus KickMargin, and KickFloor. For example, before
            // 0.2, gravity 0.2 and pusher 3 give max(0.4, 4.5, 2) = 4.5.
            return Mathf.Max(Mathf.Max(Mathf.Abs(before) + Mathf.Max(0f, gravityStep), Mathf.Abs(pusher) + KickMargin), KickFloor);
        }

        /// <summary>
        /// Returns the velocity a part keeps after a bump; cut reports whether it differs from
        /// after.
        /// </summary>
        internal static Vector3 KeepKick(Vector3 before, Vector3 after, float pusher, float gravityStep, out bool cut)
        {
            cut = false;
            bool beforeFinite = Finite(before);
            // A non-finite result falls back to the previous velocity, or to zero if that is
            // non-finite too.
            if (!Finite(after))
            {
                cut = true;
                return beforeFinite ? before : Vector3.zero;
            }
            float bound = SpeedBound(beforeFinite ? before.magnitude : 0f, pusher, gravityStep);
            float speed = after.magnitude;
            if (speed <= bound) return after;
            cut = true;
            // Scaling keeps the direction and shortens the vector to the bound; a speed of 9
            // against a bound of 4.5 is halved.
            return after * (bound / speed);
        }

        internal static float ContactOffset(float now)
        {
            // Raises the offset to at least 0.03 and keeps a larger one; NaN gives 0.03.
            return float.IsNaN(now) ? CalmContact : Mathf.Max(now, CalmContact);
        }

        internal static void Solver(int position, int velocity, out int p, out int v)
        {
            // Raises the counts to at least 20 and 8, within 1..255. So 6 and 1 become 20 and 8,
            // and 300 becomes 255.
            p = Mathf.Clamp(Mathf.Max(position, CalmIterations), 1, 255);
            v = Mathf.Clamp(Mathf.Max(velocity, CalmVelocityIterations), 1, 255);
        }

        internal static float Depenetration(float now)
        {
            // Caps at 1; a zero, negative, NaN or infinite value also gives 1.
            if (!(now > 0f) || float.IsInfinity(now)) return CalmDepenetration;
            return Mathf.Min(now, CalmDepenetration);
        }

        internal static float LimitEase(float range)
        {
            // A quarter of the range, at most 5; a non-positive or NaN range gives 0. For example,
            // 8 gives 2 and 40 gives 5.
            if (!(range > 0f) || float.IsNaN(range)) return 0f;
            return Mathf.Min(MostEase, range * 0.25f);
        }

        internal static bool Resting(float now, float lastGround)
        {
            // True when ground was touched within the last 0.1 s: now 10.05 with lastGround 10.0
            // rests. A lastGround later than now counts as not resting.
            return now - lastGround <= RestFor && now >= lastGround;
        }

        internal static void RestDamping(bool resting, float linear0, float angular0, out float linear, out float angular)
        {
            // Resting only raises damping to the floors, never lowers it; otherwise the values
            // pass through unchanged.
            linear = resting ? Mathf.Max(linear0, RestLinear) : linear0;
            angular = resting ? Mathf.Max(angular0, RestAngular) : angular0;
        }

        internal static float RestSleepThreshold(int restingParts, float sleep0)
        {
            // Fewer than two resting parts keeps the game's threshold; two or more raise it to at
            // least 0.04.
            if (restingParts < RestSleepParts) return sleep0;
            return Mathf.Max(sleep0, RestSleep);
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        // ======================================================================================
        // The game's layers, looked up once.
        // ======================================================================================

        private static bool s_layers;
        /// <summary>
        /// -1 means unknown; NameToLayer returns -1 for a name the project lacks, and later checks
        /// treat that as no layer.
        /// </summary>
        private static int s_character = -1, s_characterNet = -1, s_characterNoEnv = -1, s_hitbox = -1;

        private static void Layers()
        {
            if (!s_layers)
            {
                // The flag is set first, so the lookups run once per session even if a name is
                // missing.
                s_layers = true; s_character = LayerMask.NameToLayer("character"); s_characterNet = LayerMask.NameToLayer("character_net");
                s_characterNoEnv = LayerMask.NameToLayer("character_noenv"); s_hitbox = LayerMask.NameToLayer("hitbox");
            }
        }

        internal static int[] CharacterLayers()
        {
            Layers();
            // A new array on each call; entries may be -1.
            return new int[] { s_character, s_characterNet, s_characterNoEnv };
        }

        internal static bool IsCharacterLayer(int layer)
        {
            Layers();
            // The layer >= 0 guard keeps -1 from matching a layer that could not be found.
            return layer >= 0 && (layer == s_character || layer == s_characterNet || layer == s_characterNoEnv);
        }

        internal static int HitboxLayer { get { Layers(); return s_hitbox; } }

        internal static bool MatrixTouches(int a, int b)
        {
            // Out-of-range layers count as not touching; otherwise this is the inverse of the
            // physics ignore flag.
            return a >= 0 && b >= 0 && a < 32 && b < 32 && !Physics.GetIgnoreLayerCollision(a, b);
        }

        internal static string LayerName(int layer)
        {
            string name = layer >= 0 && layer < 32 ? LayerMask.LayerToName(layer) : null;
            // Gives the name and number, or "unnamed" for an out-of-range or nameless layer, such
            // as "unnamed (40)".
            return (string.IsNullOrEmpty(name) ? "unnamed" : name) + " (" + layer + ")";
        }

        // ======================================================================================
        // Telling the log, once per pair, whether hanging ragdolls touch a layer.
        // ======================================================================================

        private static readonly HashSet<string> s_pairsSaid = new HashSet<string>();
        /// <summary>
        /// Set by SayHitboxLayer so its summary is logged once per session.
        /// </summary>
        private static bool s_hitboxSaid;

        internal static void SayPair(int dollLayer, int other, int include, string because)
        {
            try
            {
                // At most 32 pairs are logged in all; exceptions are swallowed so logging cannot
                // interrupt the caller.
                if (dollLayer < 0 || other < 0 || s_pairsSaid.Count >= 32) return;
                bool included = (include & (1 << other)) != 0;
                // Min/max makes (9,10) and (10,9) the same key. The included part lets the line
                // repeat if a switch change alters the mask.
                string key = Math.Min(dollLayer, other) + "|" + Math.Max(dollLayer, other) + "|" + included;
                if (!s_pairsSaid.Add(key)) return;
                bool touches = MatrixTouches(dollLayer, other);
                string with = other == dollLayer ? "and other ragdolls on the same layer" : "and layer " + LayerName(other);
                // Three outcomes: the matrix allows the pair, the include mask adds it (naming the
                // switch), or they pass through (naming the switch as off when there is one).
                PackBeastsPlugin.Log.LogInfo("Leash: hanging ragdolls (layer " + LayerName(dollLayer) + ") " + with + ": the game's collision matrix " +
                    (touches ? "lets them touch."
                        : included ? "keeps them apart; the ragdoll's parts take that layer in (" + because + " on), so they touch."
                        : "keeps them apart, so they pass through each other" + (because != null ? " (" + because + " off)" : "") + "."));
            }
            catch { }
        }

        internal static void SayLayers(int dollLayer, int include)
        {
            Layers();
            // Each character layer and the own layer are reported with the switch that governs
            // them; terrain and piece are reported with no switch.
            SayPair(dollLayer, s_character, include, KeyCharacters);
            SayPair(dollLayer, s_characterNet, include, KeyCharacters);
            SayPair(dollLayer, s_characterNoEnv, include, KeyCharacters);
            SayPair(dollLayer, dollLayer, include, KeyEachOther);
            SayPair(dollLayer, LayerMask.NameToLayer("terrain"), include, null);
            SayPair(dollLayer, LayerMask.NameToLayer("piece"), include, null);
        }

        internal static void SayHitboxLayer(int hitbox, int copies)
        {
            // The flag is set before the try, so even a failing attempt is not repeated.
            if (s_hitboxSaid || hitbox < 0) return;
            s_hitboxSaid = true;
            try
            {
                List<string> touched = new List<string>();
                // Only named layers are listed, among those the hitbox layer's matrix row allows.
                for (int layer = 0; layer < 32; layer++)
                    if (MatrixTouches(hitbox, layer) && !string.IsNullOrEmpty(LayerMask.LayerToName(layer))) touched.Add(LayerName(layer));
                PackBeastsPlugin.Log.LogInfo("Leash: hanging ragdolls' hit copies (" + copies + " on the first one, layer " + LayerName(hitbox) +
                    "): the game's collision matrix lets that layer touch " + (touched.Count > 0 ? string.Join(", ", touched.ToArray()) : "nothing") +
                    "; the copies exclude every layer (excludeLayers), so they never bump into anything, and only hits find them.");
            }
            catch { }
        }

        // ======================================================================================
        // Which hanging ragdoll a collider belongs to, and which Character.
        // ======================================================================================

        private static readonly Dictionary<Collider, HangDoll> s_dolls = new Dictionary<Collider, HangDoll>();
        /// <summary>
        /// Caches the collider's Character; a null result is stored, but the null check above makes
        /// it be searched again next time.
        /// </summary>
        private static readonly Dictionary<Collider, Character> s_characters = new Dictionary<Collider, Character>();

        internal static void Register(HangDoll doll, IEnumerable<Collider> colliders)
        {
            if (doll == null || colliders == null) return;
            // A later registration of the same collider replaces the earlier doll.
            foreach (Collider c in colliders)
                if (c != null) s_dolls[c] = doll;
        }

        internal static void Unregister(IEnumerable<Collider> colliders)
        {
            if (colliders == null) return;
            foreach (Collider c in colliders)
                if (c != null) s_dolls.Remove(c);
            // Also sweeps entries whose collider or doll has been destroyed; Unity's == null
            // reports destroyed objects.
            if (s_dolls.Count > 0)
            {
                List<Collider> gone = new List<Collider>();
                foreach (KeyValuePair<Collider, HangDoll> entry in s_dolls)
                    if (entry.Key == null || entry.Value == null) gone.Add(entry.Key);
                foreach (Collider c in gone) s_dolls.Remove(c);
            }
        }

        internal static HangDoll DollOf(Collider c)
        {
            HangDoll doll;
            // Returns null for an unregistered collider or a destroyed doll.
            if (c != null && s_dolls.Count > 0 && s_dolls.TryGetValue(c, out doll) && doll != null) return doll;
            return null;
        }

        /// <summary>The Character a collider belongs to, by its rigidbody's object or else by its
        /// parents; remembered per collider.</summary>
        internal static Character CharacterOf(Collider c)
        {
            if (c == null) return null;
            Character known;
            if (s_characters.TryGetValue(c, out known) && known != null) return known;
            if (s_characters.Count > 256) s_characters.Clear(); // nulled entries after the Character is gone
            // The rigidbody's own object is tried first, then the collider's parents.
            Rigidbody body = c.attachedRigidbody;
            Character found = body != null ? body.GetComponent<Character>() : null;
            if (found == null) found = c.GetComponentInParent<Character>();
            s_characters[c] = found;
            return found;
        }

        internal static string Who(Character ch)
        {
            if (ch == null) return "something";
            // Returns the prefab name, with " (you)" added for the local player.
            string name = Utils.GetPrefabName(ch.gameObject);
            return ch == Player.m_localPlayer ? name + " (you)" : name;
        }

        /// <summary>
        /// Adds to go a collider of the same kind and dimensions. A mesh copy is made convex.
        /// Returns null for other collider types or a mesh collider without a mesh.
        /// </summary>
        internal static Collider CopyShape(Collider c, GameObject go)
        {
            CapsuleCollider capsule = c as CapsuleCollider;
            if (capsule != null) { CapsuleCollider m = go.AddComponent<CapsuleCollider>(); m.center = capsule.center; m.radius = capsule.radius; m.height = capsule.height; m.direction = capsule.direction; return m; }
            SphereCollider sphere = c as SphereCollider;
            if (sphere != null) { SphereCollider m = go.AddComponent<SphereCollider>(); m.center = sphere.center; m.radius = sphere.radius; return m; }
            BoxCollider box = c as BoxCollider;
            if (box != null) { BoxCollider m = go.AddComponent<BoxCollider>(); m.center = box.center; m.size = box.size; return m; }
            MeshCollider mesh = c as MeshCollider;
            if (mesh != null && mesh.sharedMesh != null)
            {
                MeshCollider m = go.AddComponent<MeshCollider>();
                m.convex = true;
                m.sharedMesh = mesh.sharedMesh;
                return m;
            }
            return null;
        }

        // ======================================================================================
        // Hits that land on a hanging ragdoll go to its creature.
        // ======================================================================================

        internal static readonly Gate TouchLog = new Gate(10f, 40);
        internal static readonly Gate KeptLog = new Gate(10f, 30);
        internal static readonly Gate DollLog = new Gate(20f, 20);
        internal static readonly Gate HitLog = new Gate(30f, 30);
        internal static readonly Gate RestLog = new Gate(60f, 16);
        internal static readonly Gate CalmLog = new Gate(1000000000f, 24);
        /// <summary>
        /// Limits the warnings to three.
        /// </summary>
        private static int s_hitFails;

        /// <summary>
        /// After the game picks what a projectile hit, a registered ragdoll collider whose doll
        /// takes hits is swapped for the creature's GameObject, so the damage lands on the
        /// creature. This does nothing when no dolls exist or the hits switch is off.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "FindHitObject")]
        private static void HitFound(Collider collider, ref GameObject __result)
        {
            if (s_dolls.Count == 0 || collider == null || !Hits) return;
            try
            {
                HangDoll doll = DollOf(collider);
                if (doll == null || !doll.TakesHits) return;
                GameObject body = doll.Creature;
                if (body == null) return;
                __result = body;
                // Logging is keyed by creature kind, so each kind is reported at most every 30 s.
                if (HitLog.Open(doll.Kind, Time.time))
                {
                    Rigidbody owner = collider.attachedRigidbody;
                    PackBeastsPlugin.Log.LogInfo("Leash: a hit on the hanging " + doll.Kind + "'s ragdoll (its " +
                        (owner != null ? owner.name : collider.name) + ", layer " + LayerName(collider.gameObject.layer) +
                        ") goes to the " + doll.Kind + " itself, as a hit on its body.");
                }
            }
            catch (Exception e)
            {
                if (s_hitFails++ < 3) PackBeastsPlugin.Log.LogWarning("Leash: passing a hit on a ragdoll to its creature failed: " + e.Message);
            }
        }

        // ======================================================================================
        // A fire burns a hanging creature once a tick, however many of its parts it touches.
        // ======================================================================================

        private static readonly OncePer s_burn = new OncePer();
        internal static readonly Gate FireLog = new Gate(60f, 12);
        private static string s_burnKind;
        private static int s_burnFails;

        internal static bool FireHitGoes(OncePer once, int id, bool hanging)
        {
            // Non-hanging targets always take the hit; a hanging one takes only its first hit per
            // round. Three parts with the same id give true, false, false, and Skipped ends at 2.
            return !hanging || once == null || once.First(id);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fire), "Dot")]
        private static void BurnStarts()
        {
            // Starts a fresh round at each Dot, so a creature burned in this tick can burn again
            // next tick.
            s_burn.Begin();
            s_burnKind = null;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fire), "DoDamage")]
        private static bool BurnOnce(IDestructible toHit, Collider collider)
        {
            // Returning false skips the game's DoDamage for this target; targets that are not
            // Characters always go through.
            if (s_dolls.Count == 0) return true;
            try
            {
                Character hurt = toHit as Character;
                if (hurt == null) return true;
                // A target counts as hanging if this collider is a registered ragdoll part or its
                // leash link has a doll, which covers hits on the hidden body too.
                bool hanging = DollOf(collider) != null || HangsAsRagdoll(hurt);
                if (FireHitGoes(s_burn, hurt.GetInstanceID(), hanging)) return true;
                // Remembers the first skipped creature's kind for the summary in BurnEnds.
                if (s_burnKind == null) s_burnKind = Utils.GetPrefabName(hurt.gameObject);
                return false;
            }
            catch (Exception e)
            {
                if (s_burnFails++ < 3) PackBeastsPlugin.Log.LogWarning("Leash: burning a hanging creature once a tick failed: " + e.Message);
                // On an error the hit is let through, so the fire still works.
                return true;
            }
        }

        /// <summary>
        /// As a finalizer this runs even if Dot throws, so the round is always reset. The log
        /// counts Skipped + 1 places: the first hit plus those left out.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Fire), "Dot")]
        private static void BurnEnds()
        {
            if (s_burn.Skipped > 0 && s_burnKind != null && FireLog.Open(s_burnKind, Time.time))
                PackBeastsPlugin.Log.LogInfo("Leash: a fire touched the hanging " + s_burnKind + " in " + (s_burn.Skipped + 1) +
                    " places at once (its ragdoll's parts and where its hidden body hangs); it burns it once a tick, as one body (" +
                    s_burn.Skipped + " more hits left out).");
            s_burn.Begin();
            s_burnKind = null;
        }

        internal static bool HangsAsRagdoll(Character ch)
        {
            LeashLink link;
            // Hangs as a ragdoll when the leash tag for this Character has a doll.
            return ch != null && Leashes.Tags.Count > 0 && Leashes.Tags.TryGetValue(ch, out link)
                && link != null && link.Doll != null;
        }

        /// <summary>Lets a message through for a key at most once per interval, and at most so
        /// many times in all.</summary>
        internal sealed class Gate
        {
            private readonly float m_every;
            private readonly int m_most;
            internal int Said;
            private readonly Dictionary<string, float> m_last = new Dictionary<string, float>();

            internal Gate(float every, int most)
            {
                m_every = every;
                m_most = most;
            }

            internal bool Open(string key, float now)
            {
                // Once the total is reached, or the key is null, every call returns false.
                if (Said >= m_most || key == null) return false;
                float last;
                // With an interval of 10, a key opened at 5 is refused at 12 and let through at
                // 15.5. A time earlier than the last one (clock reset) is let through.
                if (m_last.TryGetValue(key, out last) && now - last < m_every && now >= last) return false;
                // Forgetting every key bounds the map size but leaves Said untouched, so the total
                // cap still holds.
                if (m_last.Count > 256) m_last.Clear();
                m_last[key] = now;
                Said++;
                return true;
            }
        }

        /// <summary>
        /// Tracks which ids were seen since the last Begin. Skipped counts repeats, and LastSkipped
        /// holds the most recent repeated id.
        /// </summary>
        internal sealed class OncePer
        {
            private readonly HashSet<int> m_seen = new HashSet<int>();
            internal int Skipped;
            internal int LastSkipped;
            internal void Begin()
            {
                m_seen.Clear();
                Skipped = 0;
                LastSkipped = 0;
            }
            internal bool First(int id)
            {
                if (m_seen.Add(id)) return true;
                Skipped++;
                LastSkipped = id;
                return false;
            }
        }
    }
}
