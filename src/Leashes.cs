/*
 * Adds a craftable leash item and the local player's handling of it: putting it on a creature,
 * leading it, tying it to a piece, a Tie-up ring or a peg, and taking it off. Each creature's
 * leash state lives on its ZDO under the hashed keys below. A LeashLink component, attached when a
 * creature wakes, reads that state with Refresh and changes it with Send, which reaches the
 * creature's owner through the registered RPC. Tick runs every frame for the local player and
 * routes the Leash key to the hovered creature, to Drags, or to tying at the aimed point. Harmony
 * patches freeze hanging AI, pause taming, drain stamina while dragging wild ones, block riding
 * tied ones, add hover hints, carry led creatures through portals and drop the leash on death;
 * AddItem and the patches read the config entries, so Bind has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
    /// <summary>
    /// The leash, made at a workbench: use it from the hotbar while looking at a creature, even a wild one (Leash wild creatures), to
    /// lead it on a rope (it walks at your side, up to Lead length from your hand). While you lead it, look at a post, a fence or any
    /// building piece close by and press the Leash key to tie it there; on a tied creature, pressing it leads it again.
    /// A wild one on a leash stays calm (Wild ones stay calm). It comes along through portals, and follows you if you lose it.
    /// </summary>
    internal static class Leashes
    {
        /// <summary>
        /// The prefab name of the item cloned in AddItem. Section is the config section shared with
        /// the drag settings, and Rpc is the name registered on every leashable creature's ZNetView
        /// in Attach.
        /// </summary>
        internal const string ItemPrefab = "sylero_Leash";
        internal const string Section = "7 - Leash";
        internal const string Rpc = "sylero_pb_leash";

        // The leash state, kept on the creature's ZDO.
        internal static readonly int KeyMode = StringExtensionMethods.GetStableHashCode("sylero_pb_leash"); // 0 none, 1 led, 2 tied
        /// <summary>
        /// Of these keys, only KeyMode is written here, by DropLeash and OnDeath. Setting it to
        /// ModeNone is how those two take a leash off, and the other keys keep whatever they held.
        /// </summary>
        internal static readonly int KeyHolder = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_holder");
        internal static readonly int KeyHolderName = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_holdername");
        internal static readonly int KeyAt = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_at");
        internal static readonly int KeyPeg = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_peg");
        internal static readonly int KeyPostUser = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_postuser");
        internal static readonly int KeyPostId = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_postid");
        internal static readonly int KeyRope = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_rope");
        internal static readonly int KeyRingUid = StringExtensionMethods.GetStableHashCode("sylero_pb_leash_ringuid");
        /// <summary>
        /// These are the values of LeashLink.Mode, which is compared only after Refresh has re-read
        /// it from the ZDO.
        /// </summary>
        internal const int ModeNone = 0;
        internal const int ModeLead = 1;
        internal const int ModeTied = 2;
        /// <summary>
        /// These are the action codes given as the first argument of LeashLink.Send. ActLead
        /// carries the player's ID and name, ActTie carries the point, the peg flag, the post's
        /// ZDOID and a rope ID, and ActUntie carries none of these.
        /// </summary>
        internal const int ActLead = 1;
        internal const int ActTie = 2;
        internal const int ActUntie = 3;

        /// <summary>
        /// Set once in Bind. Several checks below treat a null entry as its default, so a patch
        /// that fires before Bind still behaves.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<float> LeadLength;
        internal static ConfigEntry<float> TieLength;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<bool> ShowRope;
        internal static ConfigEntry<bool> LeashWild;
        internal static ConfigEntry<bool> WildCalm;
        internal static ConfigEntry<bool> WildPull;
        internal static ConfigEntry<float> WildPullStamina;
        internal static ConfigEntry<bool> NoTamingOnLeash;
        internal static ConfigEntry<bool> EveryDoll;
        internal static ConfigEntry<bool> GearDangles;
        internal static ConfigEntry<bool> RopeAllWays;
        internal static ConfigEntry<float> RopeThickness;
        internal static ConfigEntry<bool> NeverStretch;
        internal static ConfigEntry<bool> HangStill;
        internal static ConfigEntry<bool> HangDolls;
        internal static ConfigEntry<bool> HangTag;
        internal static ConfigEntry<bool> LeadOnGround;

        // Creatures that are hanging (feet off the ground with the rope), so they don't walk, run or attack until they're back down.
        internal static readonly HashSet<BaseAI> Hanging = new HashSet<BaseAI>();
        // Wild leashed creatures pull against us: the one we're dragging around, for the stamina drain.
        private static readonly List<LeashLink> s_pulling = new List<LeashLink>();
        // When the local player's stamina ran out while dragging one, for the breaking loose after a second at it.
        private static float s_emptySince = -1f;
        /// <summary>
        /// TagOnRope returns at once while this is empty, so creatures that aren't hanging pay only
        /// a count check.
        /// </summary>
        internal static readonly Dictionary<Character, LeashLink> Tags = new Dictionary<Character, LeashLink>(); // a creature's name tag and health bar rides the ragdoll when it hangs as one
        /// <summary>
        /// Set only when AddItem succeeds. While it is null, GiveBack, DropLeash and OnDeath spawn
        /// no item.
        /// </summary>
        internal static GameObject Item;
        /// <summary>
        /// The shared display name that IsLeashItem compares against. While it is null, no
        /// inventory item counts as a leash.
        /// </summary>
        internal static string ItemName;
        /// <summary>
        /// The Time.time of the next pass in Tick that claims the creatures the local player leads.
        /// </summary>
        private static float s_nextClaim;
        /// <summary>
        /// The farthest a tie point may be from the player's feet: 5 m for a post or peg, and 8 m
        /// (RingReach) for a Tie-up ring or one of its ropes.
        /// </summary>
        private const float TieReach = 5f;
        private const float RingReach = 8f;
        /// <summary>
        /// The Time.time at which Dragging next rebuilds s_pulling. s_brokeAt holds the time of the
        /// last break-free, so two creatures never break loose less than 2 s apart.
        /// </summary>
        private static float s_nextPullLook;
        private static float s_brokeAt;
        /// <summary>
        /// Stays true while Teleporting is keeping led creatures beside the player in one teleport.
        /// Once it is set, creatures that started within 20 m are moved along too.
        /// </summary>
        private static bool s_holding;

        /// <summary>
        /// Binds every leash entry. The admin-only ones carry ConfigurationManagerAttributes with
        /// IsAdminOnly, so Jotunn treats them as server-controlled settings.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Leashes", true, new ConfigDescription(
                "Adds the Leash, made at a workbench, for any creature, tamed or wild (not bosses). Put it on your hotbar and use it while looking at a creature (or press the Leash key on " +
                "it while you carry one) to lead it: it walks at your side on a rope, up to Lead length from your hand. A wild one stays calm while it's on a leash: it doesn't attack anyone or run " +
                "away, unless something hits it. It comes along through portals, and if you get more than 40 m ahead of it on foot it's brought to you. While you lead it, look at a post, a fence " +
                "or any building piece close by and press the Leash key to tie it there, or at the ground to tie it to a peg: it then roams within Tie length of that spot (or build a Tie-up ring " +
                "with the hammer and set its own rope length). The rope holds it within its length in every direction, from its neck to your hand, the post or the peg: tie it high up and it hangs from " +
                "its rope, and a flying one can't fly off. The rope never pulls a creature through a wall, a fence or the ground; when something holds it back, it's put at the nearest free spot " +
                "within the rope's reach (see Rope never stretches). The Leash key on a tied creature takes it on the lead again; on one you're leading, it takes the leash off and gives it back to you. " +
                "A tied creature can't be ridden and won't follow anyone until you untie it. If you die, log out, or get very far away without a portal (sailing off, say) while leading, it's tied to a " +
                "peg where it stands. When a creature on a leash dies, the leash drops where it fell. Turned off, no new leashes can be made; leashes already on creatures keep working.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // ParseRecipe reads this string when AddItem builds the item. Pairs it can't parse are
            // dropped, and LeatherScraps:4 is used when none is left.
            Recipe = cfg.Bind(Section, "Leash recipe", "LeatherScraps:4",
                new ConfigDescription("Cost of one Leash, made at a workbench, as Item:Amount pairs separated by commas (item names are prefab names, like LeatherScraps, DeerHide, LinenThread).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // AcceptableValueRange keeps the lead between 1.5 and 15 m. Tie length below allows
            // 1.5 to 30 m.
            LeadLength = cfg.Bind(Section, "Lead length", 3f, new ConfigDescription(
                "How far (m) a creature you lead can be from you before the rope pulls it along. It also tries to keep up by itself (most creatures follow you; simpler animals are pulled by the rope). Measured from its neck to your hand, up and down too, so you can lift a small one off the ground. More than 40 m behind you on foot, it's brought to you; through a portal it comes along with you.",
                new AcceptableValueRange<float>(1.5f, 15f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TieLength = cfg.Bind(Section, "Tie length", 5f, new ConfigDescription(
                "How far (m) a tied creature can roam from its post or peg, measured from its neck to where the rope is tied, up and down too: tied to a beam higher up than this, it hangs from the rope. It wanders within that reach and the rope holds it at the edge. If it ends up much further away (pushed or thrown), it's put back where it last stood inside the circle. A Tie-up ring has its own length (E on it); this is the length of a new ring until someone sets it.",
                new AcceptableValueRange<float>(1.5f, 30f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // A KeyboardShortcut, so modifier keys can be part of it. Riding.Pressed tests it in
            // Tick.
            Key = cfg.Bind(Section, "Leash key", new KeyboardShortcut(KeyCode.T),
                "While leading: look at a post, fence or building piece (or the ground) and press this to tie the creatures you lead there. On a tied creature: lead it again. On a creature you lead: take the leash off. On any creature without a leash (tamed or wild): put one on (if you carry a Leash). On a thing (an item, a cart, a log, a boat, a building piece) while you carry a Leash: drag it (see Drag things); on it again, or at anything else, let go. Works while you walk.");
            // This and Rope thickness carry no admin flag, because they change only what this
            // client draws.
            ShowRope = cfg.Bind(Section, "Show the rope", true, "Draws the rope from a leashed creature's neck to your hand, its post or its peg (and the peg itself). Off: leashes work the same, nothing is drawn. Only on your game.");
            LeashWild = cfg.Bind(Section, "Leash wild creatures", true,
                new ConfigDescription("A leash can go on wild (untamed) creatures too, not only tamed ones (never on bosses). Off: only tamed creatures can be leashed; wild ones already on a leash keep it until you take it off.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WildCalm = cfg.Bind(Section, "Wild ones stay calm", true,
                new ConfigDescription("A wild creature on a leash doesn't attack anyone or run away, unless something hits it (then it fights back), and it doesn't vanish at daybreak or when the event it came with ends. Off: a leashed wild creature behaves as wild as ever, held only by the rope.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WildPull = cfg.Bind(Section, "Wild ones pull", true,
                new ConfigDescription("A wild creature you lead doesn't follow you: it hangs back and you drag it, and while the rope is tight it costs you stamina (Wild pull stamina). When you run out of stamina it breaks free and the leash drops where it stands. Off: it follows you like a tame one.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // A value of 0 makes Dragging return before draining any stamina, so a wild creature
            // then never breaks loose.
            WildPullStamina = cfg.Bind(Section, "Wild pull stamina", 5f,
                new ConfigDescription("With Wild ones pull: stamina per second that dragging a wild creature on a tight rope costs you (a player has about 100 when fed; your stamina doesn't refill meanwhile). 0 = it costs nothing and never breaks free.", new AcceptableValueRange<float>(0f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            NoTamingOnLeash = cfg.Bind(Section, "No taming on a leash", true,
                new ConfigDescription("A wild creature doesn't tame while it's on a leash (led or tied): take the leash off, in a pen say, and tame it the usual way. Off: it tames on the leash, calm and held, which makes taming easy.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RopeAllWays = cfg.Bind(Section, "Rope holds up and down", true, new ConfigDescription(
                "The rope is measured from the creature's neck to your hand, the post or the peg in every direction, and holds it at its end at once: tie one to a beam higher up than the rope is long and it hangs from it, and a tied flying creature can't fly off. Off: as in PackBeasts 1.3.6 and before: the rope is measured across the ground only (a flying one can fly as high as it likes above its circle) and pulls a creature back at walking pace.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RopeThickness = cfg.Bind(Section, "Rope thickness", 0.06f, new ConfigDescription(
                "How thick the leash rope (and ropes between Tie-up rings) is drawn, in metres. Only on your game.",
                new AcceptableValueRange<float>(0.01f, 0.2f)));
            NeverStretch = cfg.Bind(Section, "Rope never stretches", true, new ConfigDescription(
                "With Rope holds up and down on: when something holds a creature past its rope's length (it's stuck behind a tree, a rock, a fence or a wall, or keeps being pushed back out), it's put at once at the nearest free spot the rope reaches in a straight line, within its length, so the rope is never longer than it's set to. With no free spot there, it's put next to the one leading it (or back where it last stood, when tied). Off: as in PackBeasts 1.3.8: a stuck creature stays where it is and the rope stretches until it gets free.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HangStill = cfg.Bind(Section, "Hanging creatures hang still", true, new ConfigDescription(
                "A creature hanging from its rope (feet off the ground at the rope's end, the rope tied above it) doesn't walk, run or attack until it's back on its feet; it goes limp and hangs below its neck along the rope, swinging with it. Flying creatures aren't held. Off: it keeps walking in the air, as in PackBeasts 1.4.2.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HangDolls = cfg.Bind(Section, "Ragdoll when hanging", true, "With Hanging creatures hang still: a creature hanging from its rope dangles as a ragdoll (the one the game makes when it dies), held by its neck: its legs and tail hang loose and its body swings. Only how it looks; the creature itself is unchanged. Creatures without a ragdoll get one built from their skeleton (see Ragdoll for every creature); more than " + 10 + " hanging at once near you hang limp instead. Off: they hang limp, tilted below the neck.");
            EveryDoll = cfg.Bind(Section, "Ragdoll for every creature", true, "With Ragdoll when hanging on: creatures whose death leaves no ragdoll of their own (skeletons, ghosts, wraiths, blobs, surtlings, leeches, ticks, seekers, hens...) get one built from their own skeleton, so they dangle loose too: hips, back and head, upper and lower legs and arms, and tails swing on their own joints. Only how it looks, only on your game. Off: those creatures hang limp, tilted below the neck, as in PackBeasts 1.4.10.");
            // HangDoll keeps its own static flags. They are copied from the config here and again
            // on every SettingChanged, so HangDoll never reads the config itself.
            HangDoll.BuildWhenMissing = EveryDoll.Value;
            EveryDoll.SettingChanged += (s, e) => { HangDoll.BuildWhenMissing = EveryDoll.Value; };
            // GearHangs is mirrored the same way as BuildWhenMissing above.
            GearDangles = cfg.Bind(Section, "Held gear hangs down", true, "With Ragdoll when hanging on: what a hanging creature holds in its hands (a sword, a shield, a bow, a torch) hangs down from its hand and swings, instead of staying held out as it was. Only how it looks, only on your game; for ragdolls made after a change. Off: as in PackBeasts 1.4.16.");
            HangDoll.GearHangs = GearDangles.Value;
            GearDangles.SettingChanged += (s, e) => { HangDoll.GearHangs = GearDangles.Value; };
            HangTag = cfg.Bind(Section, "Steady name tag when hanging", true, "The name and health bar over a hanging creature stay steady over it (over the ragdoll's head when it hangs as one) instead of twitching as its body is held on the rope. Off: as over any other creature.");
            LeadOnGround = cfg.Bind(Section, "Led creatures stay on the ground", true, new ConfigDescription(
                "While you lead a creature, the rope pulls it along the ground and never lifts it towards your hand when your hand is higher than its neck (climbing, jumping, or standing on it), and only tied creatures can hang. Off: as in PackBeasts 1.4.4: the rope pulls in every direction while leading too, so a creature can be lifted off its feet and hang from your hand.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Drags binds its entries into this same section, while TieRings binds its own.
            Drags.Bind(cfg, Section);
            TieRings.Bind(cfg);
        }

        // The Leash item, made at a workbench; the Leashes toggle turns its recipe on or off.
        internal static void AddItem()
        {
            // Any failure is logged and leaves Item and ItemName null. Leash-item checks then
            // match nothing, and no leash can be made or spawned.
            try
            {
                ItemConfig config = new ItemConfig();
                // Enabled is read once, when the item is built. With it off the recipe is
                // disabled, but the item and its patches still exist, so leashes already on
                // creatures keep working.
                config.Enabled = Enabled.Value;
                config.Name = "Leash";
                // The key's text is baked into the description now; a later rebind of the key
                // doesn't change it here.
                config.Description = "A rope with a leather collar. Use it from your hotbar while looking at a creature, tamed or wild, to lead it. Press "
                    + TameControls.KeyText(Key.Value) + " while looking at a post or the ground to tie it up there; " + TameControls.KeyText(Key.Value)
                    + " on it again leads it, or takes the leash off. " + TameControls.KeyText(Key.Value) + " on an item, a cart, a log, a boat or a building piece drags it behind you.";
                config.CraftingStation = CraftingStations.Workbench;
                config.MinStationLevel = 1;
                // Falls back to 4 LeatherScraps when the config string yields no valid pair.
                config.Requirements = ParseRecipe(Recipe.Value, "LeatherScraps", 4);
                config.Weight = 0.5f;
                config.StackSize = 10;
                Sprite sprite = LoadIcon();
                if (sprite != null) config.Icons = new[] { sprite };

                // The item is cloned from SaddleLox. Without that prefab, Jotunn leaves ItemPrefab
                // or ItemDrop null, and the method stops before anything is registered.
                CustomItem custom = new CustomItem(ItemPrefab, "SaddleLox", config);
                if (custom.ItemPrefab == null || custom.ItemDrop == null)
                {
                    PackBeastsPlugin.Log.LogError("Could not make the Leash item (no SaddleLox to copy).");
                    return;
                }
                ItemManager.Instance.AddItem(custom);
                Item = custom.ItemPrefab;
                // IsLeashItem matches by this shared name, so every copy of the item in any
                // inventory counts.
                ItemName = custom.ItemDrop.m_itemData.m_shared.m_name;
                // These are set on the shared data after registration as well as through the
                // config. The leash can then pass through portals and stacks to 10.
                custom.ItemDrop.m_itemData.m_shared.m_teleportable = true;
                custom.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10;
                // Replaces the saddle's look on the ground with the coil built below.
                LookOnTheGround(custom.ItemPrefab);
                FileLog.Info(PackBeastsPlugin.Log, "Leash item added (" + Recipe.Value + ").");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogError("Adding the Leash item failed: " + e);
            }
        }

        internal static bool IsLeashItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && ItemName != null && item.m_shared.m_name == ItemName;
        }

        // The leash on the ground: a coil of rope with a brass ring, built like the bag, in place of the copied saddle's look. The
        // copied colliders are removed and a box collider it rests on is added.
        private static void LookOnTheGround(GameObject prefab)
        {
            try
            {
                // Uses the "attach" child when the prefab has one, else the prefab's root. The
                // first mesh's material becomes the base for the new materials, and every mesh
                // renderer under it is hidden rather than removed.
                Transform root = prefab.transform.Find("attach") ?? prefab.transform;
                Material copy = null;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                    {
                        if (copy == null) copy = r.sharedMaterial;
                        r.enabled = false;
                    }
                }
                // All copied colliders go, so the box added below is the only thing the item rests
                // on.
                foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                Materials m = Materials.For(copy);
                BagShape rope = new BagShape(), collar = new BagShape();
                // Three stacked loops of 12 segments make the coil. Each wrap is 0.006 m narrower
                // and 0.022 m higher: wrap 0 has r 0.13 and y 0.02, and wrap 2 has r 0.118 and y
                // 0.064. Each segment spans 30°, from k/12 to (k+1)/12 of a turn.
                for (int wrap = 0; wrap < 3; wrap++)
                {
                    for (int k = 0; k < 12; k++)
                    {
                        float a = k / 12f * Mathf.PI * 2f, b = (k + 1) / 12f * Mathf.PI * 2f;
                        float r = 0.13f - wrap * 0.006f, y = 0.02f + wrap * 0.022f;
                        Vector3 p = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                        Vector3 q = new Vector3(Mathf.Cos(b) * r, y, Mathf.Sin(b) * r);
                        BagDesign.Segment(rope, p, q, 0.026f, 0.022f, Vector3.up);
                    }
                }
                // A loose end runs from the outer loop towards the brass ring, which is a small
                // box near (0.26, 0.02, 0.06).
                BagDesign.Segment(rope, new Vector3(0.13f, 0.03f, 0f), new Vector3(0.24f, 0.02f, 0.05f), 0.024f, 0.02f, Vector3.up);
                BagMesh.Box(collar, new Vector3(0.05f, 0.012f, 0.05f), 0.01f, new Vector3(0.26f, 0.02f, 0.06f), Vector3.right, Vector3.up, Vector3.forward, 3);

                GameObject look = new GameObject("sylero_leash_look");
                look.transform.SetParent(root, false);
                Add(look, "rope", rope, m.Leather);
                Add(look, "ring", collar, m.Brass);
                // Every new part takes the prefab's layer, so it renders and collides like the
                // rest of the item.
                foreach (Transform tr in look.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = prefab.layer;
                GameObject colliderObject = new GameObject("sylero_collider") { layer = prefab.layer };
                colliderObject.transform.SetParent(root, false);
                BoxCollider box = colliderObject.AddComponent<BoxCollider>();
                // The box is 0.32 × 0.08 × 0.3 m, centred 0.04 m up so that its bottom sits at y
                // 0. The coil then rests on the ground rather than sinking into it.
                box.size = new Vector3(0.32f, 0.08f, 0.3f);
                box.center = new Vector3(0.03f, 0.04f, 0f);
            }
            catch (Exception e)
            {
                // Only debug-logged. The item stays usable with whatever look it had when the
                // failure happened.
                PackBeastsPlugin.Log.LogDebug("Leash ground look failed: " + e.Message);
            }
        }

        /// <summary>
        /// Adds a child named after the part, with a mesh built from the shape, named
        /// sylero_leash_&lt;name&gt;, and the given material.
        /// </summary>
        private static void Add(GameObject parent, string name, BagShape shape, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = BagMesh.ToMesh(shape, "sylero_leash_" + name);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // "Item:Amount,Item:Amount" from the config, e.g. "LeatherScraps:4,DeerHide:2".
        internal static RequirementConfig[] ParseRecipe(string recipe, string fallbackItem, int fallbackAmount)
        {
            // Splits on commas, then on colons. A part must have exactly one colon, a non-empty
            // name and a positive whole amount. For example, "LeatherScraps:4, DeerHide:x, :3"
            // keeps only LeatherScraps 4. Duplicate names stay as separate entries, and a null
            // string counts as empty.
            List<RequirementConfig> list = new List<RequirementConfig>();
            foreach (string part in (recipe ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int amount) && amount > 0 && kv[0].Trim().Length > 0)
                    list.Add(new RequirementConfig { Item = kv[0].Trim(), Amount = amount, Recover = true });
            }
            // Nothing valid, such as an empty string, means the fallback item and amount are used.
            if (list.Count == 0)
                list.Add(new RequirementConfig { Item = fallbackItem, Amount = fallbackAmount, Recover = true });
            return list.ToArray();
        }

        /// <summary>
        /// Reads the embedded PNG. Returns null when the resource isn't there or loading throws,
        /// and AddItem then keeps the copied icon.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PackBeasts.leash.png"))
                {
                    if (stream == null) return null;
                    byte[] bytes = new byte[stream.Length];
                    int pos = 0;
                    // Stream.Read may return fewer bytes than asked for, so it loops until the
                    // buffer is full or the stream ends.
                    while (pos < bytes.Length)
                    {
                        int read = stream.Read(bytes, pos, bytes.Length - pos);
                        if (read <= 0) break;
                        pos += read;
                    }
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage resizes the 2×2 placeholder to the PNG's own size, so the sprite
                    // below covers the whole image with its pivot in the centre.
                    ImageConversion.LoadImage(tex, bytes);
                    tex.name = "sylero_leash_icon";
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogWarning("Could not load the Leash icon: " + e.Message);
                return null;
            }
        }

        // ---------------------------------------------------------------------------
        // Using the leash (every frame, on the local player): claim the creatures you lead, tie them to the thing you
        // aim at, or put it on the creature you're looking at, with your Leash.
        // ---------------------------------------------------------------------------
        internal static void Tick()
        {
            // Watch and the drag update run before the local-player check, so they run even with
            // no player. A drag failure is caught here and doesn't stop the leash handling.
            LeashLink.Watch();
            try { Drags.Tick(); } catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Dragging failed: " + e.Message); }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            long me = player.GetPlayerID();

            // Claim the ones you lead, once a second.
            if (Time.time >= s_nextClaim)
            {
                // The claim pass runs once a second. It calls Claim on each active link the local
                // player leads, by matching Holder against the player's ID.
                s_nextClaim = Time.time + 1f;
                foreach (LeashLink link in LeashLink.All)
                    if (link != null && link.isActiveAndEnabled && link.Mode == ModeLead && link.Holder == me)
                        link.Claim(player);
            }

            // Nothing below runs unless the Leash key was pressed this frame.
            if (Key == null || !Riding.Pressed(Key.Value)) return;
            // The key is ignored while dead, while typing in any text field, console, menu or map,
            // and while the inventory is open.
            if (player.IsDead() || Typing() || InventoryGui.IsVisible()) return;

            Character creature = player.GetHoverCreature();
            LeashLink hovered = creature != null ? creature.GetComponent<LeashLink>() : null;
            // A creature is handled if a leash may go on it, or if it already wears one. A wild
            // creature leashed before Leash wild creatures was turned off can still be untied or
            // unleashed.
            if (hovered != null && (Leashable(creature) || OnLeash(hovered)))
            {
                // Re-reads the ZDO so the choice below uses the current mode, not a stale one.
                hovered.Refresh();
                if (hovered.Mode == ModeLead && hovered.Holder == me)
                {
                    // Your own led creature: untie it and hand the leash back to your inventory,
                    // or drop it in front of you when the inventory is full.
                    hovered.Send(ActUntie, 0, "", Vector3.zero, false, ZDOID.None, 0);
                    GiveBack(player);
                    player.Message(MessageHud.MessageType.Center, "Leash taken off " + NameOf(creature));
                }
                else if (hovered.Mode == ModeTied)
                {
                    // A tied creature is led by whoever presses the key, even if someone else tied
                    // it.
                    hovered.Send(ActLead, player.GetPlayerID(), player.GetPlayerName(), Vector3.zero, false, ZDOID.None, 0);
                    player.Message(MessageHud.MessageType.Center, "Untied: you're leading " + NameOf(creature));
                }
                else if (hovered.Mode == ModeLead)
                {
                    // Led by someone else: only a message, and the leash stays with them.
                    player.Message(MessageHud.MessageType.Center,
                        (string.IsNullOrEmpty(hovered.HolderName) ? "Someone" : hovered.HolderName) + " is leading it");
                }
                else
                {
                    // No leash yet: the first Leash in the inventory is used, and PutOn removes
                    // one from the stack.
                    ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(IsLeashItem);
                    if (item != null) PutOn(creature, player, item);
                    else player.Message(MessageHud.MessageType.Center, "Make a Leash at a workbench to lead it");
                }
                return;
            }

            // Not on a creature: the key may drag a thing, or tie up the creatures you lead.
            List<LeashLink> leading = LeashLink.All.Where(l => l != null && l.isActiveAndEnabled && l.Mode == ModeLead && l.Holder == me).ToList();
            // Drags gets the key first and is told whether anything is being led. If it takes the
            // key, nothing is tied.
            if (Drags.OnKey(player, leading.Count > 0)) return;
            if (leading.Count == 0) return;
            // Nothing within reach under the crosshair means nothing is tied and a hint is shown.
            if (!AimPoint(player, out Vector3 point, out ZDOID post, out TieRing ring, out int ropeId, out bool hanging))
            {
                player.Message(MessageHud.MessageType.Center, "Look at a post or the ground close by to tie it up");
                return;
            }
            // A post or ring ZDO means tied to it. Without one, the creature is tied to a peg at
            // the hit point.
            bool onPost = post != ZDOID.None;
            foreach (LeashLink link in leading)
                link.Send(ActTie, 0, "", point, !onPost, post, ropeId);
            // For example, leading three on open ground shows "3 animals are tied to a peg", and
            // leading one named creature to a ring shows its name and the ring's rope length.
            string who = leading.Count == 1 ? NameOf(leading[0].Character) + " is" : leading.Count + " animals are";
            player.Message(MessageHud.MessageType.Center, who + (ropeId > 0
                ? (hanging ? " tied to the end of the rope" : " tied to the rope")
                : ring != null ? " tied to the ring (rope " + TieRings.Format(ring.Length) + ")" : onPost ? " tied up here" : " tied to a peg"));
        }

        /// <summary>
        /// Uses the same test as Tick: any active link in Lead mode whose Holder is the local
        /// player's ID.
        /// </summary>
        internal static bool LeadingAny()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            long me = local.GetPlayerID();
            foreach (LeashLink link in LeashLink.All)
                if (link != null && link.isActiveAndEnabled && link.Mode == ModeLead && link.Holder == me) return true;
            return false;
        }

        // Where you look, for tying: a Tie-up ring or one of its ropes, a building piece (its ZDO is the post), or the ground
        // (a peg). False when nothing is hit or it's too far away.
        private static bool AimPoint(Player p, out Vector3 point, out ZDOID post, out TieRing ring, out int ropeId, out bool hanging)
        {
            // Every out value is reset first, so any early false return leaves them at their empty
            // defaults.
            point = Vector3.zero; post = ZDOID.None; ring = null; ropeId = 0; hanging = false;
            if (GameCamera.instance == null) return false;
            Transform t = GameCamera.instance.transform;
            // Only world geometry, building pieces, terrain and vehicles are hit. Creatures and
            // items aren't in the mask, and triggers are ignored.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            // The ray runs from the camera, 8 m past the eye. For example, a camera 4 m behind the
            // eye gives a 12 m ray, so the third-person view reaches as far as first person.
            float dist = Vector3.Distance(t.position, p.GetEyePoint()) + 8f;
            if (!Physics.Raycast(t.position, t.forward, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
                return false;

            // A ring's rope: tied where you aim at it, or at the ring's rope point when it hangs; not while a thing rides it.
            RopePart nearest = (ring = hit.collider.GetComponentInParent<TieRing>()) == null ? hit.collider.GetComponentInParent<RopePart>() : null;
            if (nearest != null && nearest.View != null && nearest.View.Entry.Thing != 0L) return false; // a thing rides that rope now
            if (nearest != null && nearest.View != null && nearest.View.From != null && nearest.View.From.Id != ZDOID.None)
            {
                // A ring's rope counts only within RingReach (8 m) of the player's feet. The post
                // is then the ring's ZDO and the rope's ID goes along.
                if (Vector3.Distance(hit.point, p.transform.position) > RingReach) return false;
                ring = nearest.View.From;
                ropeId = nearest.View.Entry.Id;
                hanging = nearest.View.Entry.Hanging;
                // A hanging rope ties at the ring's rope point, and a slack rope ties where it was
                // hit.
                point = hanging ? ring.RopePoint : hit.point;
                post = ring.Id;
                return true;
            }
            // A ring hit may be up to 8 m away and anything else 5 m. On a miss the ring is
            // cleared, so the caller never sees a stale one.
            if (Vector3.Distance(hit.point, p.transform.position) > (ring != null ? RingReach : TieReach)) { ring = null; return false; }
            point = hit.point;
            // A ring with a valid ZDO ties at its rope point. A ring without one falls through and
            // counts as a plain hit.
            if (ring != null && ring.Id != ZDOID.None) { point = ring.RopePoint; post = ring.Id; return true; }
            ring = null;
            // A building piece with a valid ZNetView becomes the post through its ZDO. Anything
            // else, ground or rock, leaves post as None and means a peg.
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            ZNetView nview = piece != null ? piece.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsValid()) post = nview.GetZDO().m_uid;
            return true;
        }

        // Spots within the rope's reach from the anchor: at full, three-quarter, half and quarter length, turned around the
        // anchor, nearest to the neck first.
        internal static List<Vector3> RopeSpots(Vector3 anchor, Vector3 dir, float length, Vector3 neck, List<Vector3> spots = null)
        {
            // The caller's list is cleared and reused when given, so a caller calling every frame
            // doesn't allocate a new one.
            if (spots == null) spots = new List<Vector3>();
            spots.Clear();
            // The reach is kept 5 cm short of the rope and is at least 0.1 m. For a 3 m rope it is
            // 2.95, giving spots at 2.95, 2.2125, 1.475 and 0.7375 times |dir| from the anchor.
            float reach = Mathf.Max(0.1f, length - 0.05f);
            float[] lengths = { 1f, 0.75f, 0.5f, 0.25f };
            // Ten turns around the vertical axis, alternating sides and working out to straight
            // behind at 180°.
            float[] angles = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f };
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            // A rope that points almost straight up or down has no usable ground direction. It
            // gets only the unturned direction, which is 4 spots, one per length.
            bool hasFlat = flat.sqrMagnitude > 0.01f;
            if (hasFlat) flat /= flat.magnitude;
            // With a ground direction there are 40 spots, 10 turns × 4 lengths. A rope steeper
            // than 0.2 in dir.y gets another 40 along the ground, making 80.
            foreach (float k in lengths)
                foreach (float angle in hasFlat ? angles : new[] { 0f })
                {
                    Vector3 d = Turn(dir, angle);
                    spots.Add(anchor + d * (reach * k));
                    // A steep rope also gets the same spots turned across the ground.
                    if (hasFlat && Mathf.Abs(dir.y) > 0.2f) spots.Add(anchor + Turn(flat, angle) * (reach * k));
                }
            // Sorted by squared distance to the neck, so callers trying them in order take the
            // free spot nearest where the creature already is.
            spots.Sort((a, b) =>
            {
                Vector3 du = a - neck, dv = b - neck;
                float da = du.sqrMagnitude, db = dv.sqrMagnitude;
                return da.CompareTo(db);
            });
            return spots;
        }

        /// <summary>
        /// Turns v around the vertical axis and keeps its height. For example, (1, 0, 0) turned 90°
        /// gives (0, 0, 1).
        /// </summary>
        internal static Vector3 Turn(Vector3 v, float degrees)
        {
            // An exact zero is returned untouched, so the first spot of each length is the rope's
            // own direction.
            if (degrees == 0f) return v;
            float a = degrees * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector3(v.x * c - v.z * s, v.y, v.x * s + v.z * c);
        }

        // Put the leash on the creature you're looking at (from your hotbar), using it.
        internal static bool PutOn(Character c, Humanoid user, ItemDrop.ItemData item)
        {
            // The user may be a non-player Humanoid. It is refused or skipped quietly, with no
            // message, and still reports the use as handled.
            Player p = user as Player;
            LeashLink link = c != null ? c.GetComponent<LeashLink>() : null;
            string refuse = null;
            // A creature without a LeashLink, or one that can't be leashed, is refused. The
            // message says "only tamed" just when a non-boss wild creature is blocked by Leash
            // wild creatures being off.
            if (link == null || !Leashable(c))
                refuse = link != null && !c.IsTamed() && LeashWild != null && !LeashWild.Value && !c.IsBoss() ? "Only tamed creatures can be leashed here" : "A leash doesn't fit this creature";
            else
            {
                // Refreshed, so a leash that another player put on a moment ago is seen before
                // this one is used up.
                link.Refresh();
                if (link.Mode == ModeLead) refuse = (string.IsNullOrEmpty(link.HolderName) ? "Someone" : link.HolderName) + " is leading it already";
                else if (link.Mode == ModeTied) refuse = "It's on a leash already: press " + TameControls.KeyText(Key.Value) + " on it to lead it";
            }
            if (refuse != null)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center, refuse);
                return true; // using a leash never saddles the creature
            }
            if (p == null) return true;
            // The lead request goes to the creature's owner, and one Leash is taken from the stack
            // at once.
            link.Send(ActLead, p.GetPlayerID(), p.GetPlayerName(), Vector3.zero, false, ZDOID.None, 0);
            user.GetInventory().RemoveOneItem(item);
            p.Message(MessageHud.MessageType.Center, "Leading " + NameOf(c) + ". Look at a post or the ground and press " + TameControls.KeyText(Key.Value) + " to tie it up");
            return true;
        }

        /// <summary>
        /// Returns one Leash. When the inventory is full, the item is spawned 1 m in front of the
        /// player and 1 m up.
        /// </summary>
        private static void GiveBack(Player p)
        {
            if (Item == null) return;
            if (p.GetInventory().AddItem(Item, 1)) return;
            UnityEngine.Object.Instantiate(Item, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Falls back to "it" for a null creature or an empty hover name, so messages always read
        /// as sentences.
        /// </summary>
        internal static string NameOf(Character c)
        {
            if (c == null) return "it";
            string hover = c.GetHoverName();
            return !string.IsNullOrEmpty(hover) ? hover : "it";
        }

        /// <summary>
        /// Lets other classes ask whether a text field has the keyboard.
        /// </summary>
        internal static bool TypingNow()
        {
            return Typing();
        }

        /// <summary>
        /// Any exception from the UI checks counts as not typing, so the key still works.
        /// </summary>
        private static bool Typing()
        {
            try
            {
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput()) return true;
                Chat chat = Chat.instance;
                return chat != null && chat.HasFocus();
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------------------
        // Every creature gets a LeashLink (without one the mod doesn't exist on that creature, so older clients are unaffected).
        // ---------------------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static void TameableAwake(Tameable __instance)
        {
            // Attach returns at once for a creature that already has a LeashLink, so this and the
            // Character hook can both run on the same creature.
            Attach(__instance.gameObject);
        }

        // Wild creatures, too when Leash wild creatures is on: anything with AI that isn't a boss, a player or a minor image.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void CharacterAwake(Character __instance)
        {
            // Players never get a LeashLink; Attach checks this again.
            if (__instance is Player) return;
            Attach(__instance.gameObject);
        }

        /// <summary>
        /// Adds the LeashLink and registers its RPC. Skips players, bosses, anything without BaseAI
        /// and anything whose ZNetView has no ZDO, so only networked creatures with AI are ever
        /// leashed.
        /// </summary>
        private static void Attach(GameObject go)
        {
            try
            {
                if (go == null || go.GetComponent<LeashLink>() != null) return;
                Character c = go.GetComponent<Character>();
                if (c == null || c is Player || c.IsBoss() || go.GetComponent<BaseAI>() == null) return;
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null) return;
                // The component is added before the handler is registered, so the handler captures
                // this creature's own link.
                LeashLink link = go.AddComponent<LeashLink>();
                // Leash actions from other machines land here.
                nview.Register<ZPackage>(Rpc, (sender, pkg) => link.Receive(pkg));
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Setting up a leash on " + go.name + " failed: " + e.Message);
            }
        }

        // ---------------------------------------------------------------------------

        internal static bool Leashable(Character c)
        {
            // Needs a LeashLink, a living non-boss non-player, and either taming or Leash wild
            // creatures on. A null config entry counts as on.
            return c != null && !c.IsPlayer() && !c.IsBoss() && !c.IsDead() && c.GetComponent<LeashLink>() != null
                && (c.IsTamed() || LeashWild == null || LeashWild.Value);
        }

        // Its leash is there (even on a wild one when you turn the wild ones off), whoever put it there.
        private static bool OnLeash(LeashLink link)
        {
            // Refreshes first, so a leash put on by another machine counts.
            link.Refresh();
            return link.Mode != ModeNone;
        }

        // A creature hanging on its rope gets its name tag over its ragdoll once it hangs as one, steady, instead of swaying
        // with the body the rope heaves at.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetTopPoint")]
        private static void TagOnRope(Character __instance, ref Vector3 __result)
        {
            // Returns early when nothing hangs; a creature missing from Tags keeps the game's own
            // top point.
            if (Tags.Count == 0) return;
            if (!Tags.TryGetValue(__instance, out LeashLink link) || link == null) return; // never touch a creature that isn't on a leash
            if (HangTag != null && !HangTag.Value) return;
            // If TagPoint throws, the game's result is kept.
            try { __result = link.TagPoint(); } catch { }
        }

        // A hanging creature (feet off the ground with the rope) doesn't walk, run or attack until it's back down: its AI
        // update is skipped and it stops moving.
        internal static bool IsHanging(BaseAI ai)
        {
            // The set must hold this AI, and Hanging creatures hang still must be on, with a null
            // entry counting as on.
            return ai != null && Hanging.Count > 0 && Hanging.Contains(ai) && (HangStill == null || HangStill.Value);
        }

        /// <summary>
        /// Priority.First runs this before other prefixes on UpdateAI. Returning false skips the
        /// game's AI update for a hanging monster.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static bool MonsterHangs(MonsterAI __instance, ref bool __result)
        {
            return HangOn(__instance, ref __result);
        }

        /// <summary>
        /// The same hold for animals, whose AI runs through AnimalAI.UpdateAI.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static bool AnimalHangs(AnimalAI __instance, ref bool __result)
        {
            return HangOn(__instance, ref __result);
        }

        /// <summary>
        /// A creature that isn't hanging runs its AI normally. A hanging one is stopped, and
        /// UpdateAI is made to return true without running.
        /// </summary>
        private static bool HangOn(BaseAI ai, ref bool result)
        {
            if (!IsHanging(ai)) return true;
            try { ai.StopMoving(); } catch { }
            result = true;
            return false;
        }

        // A wild creature doesn't come along: you drag it, and that costs you stamina while the rope is tight.
        internal static bool Pulls(Character c)
        {
            // Tamed creatures never pull. A wild one pulls only while Wild ones pull is on.
            return c != null && !c.IsTamed() && WildPull != null && WildPull.Value;
        }

        // No taming while a creature is on a leash (led or tied): take the leash off and it tames the usual way.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
        private static bool NoTamingWhileLeashed(Tameable __instance)
        {
            // Returning false skips the game's taming step for this frame, so taming progress
            // stops while the leash is on.
            return !TamingPaused(__instance);
        }

        /// <summary>
        /// Reads the mode fresh from the ZDO. Any exception counts as no leash, so taming carries
        /// on rather than sticking.
        /// </summary>
        internal static bool TamingPaused(Tameable tame)
        {
            try
            {
                if (NoTamingOnLeash == null || !NoTamingOnLeash.Value || tame == null) return false;
                LeashLink link = tame.GetComponent<LeashLink>();
                if (link == null) return false;
                link.Refresh();
                return link.Mode != ModeNone;
            }
            catch { return false; }
        }

        // While the local player walks behind one you're dragging on a tight rope, stamina drains; run out and it breaks loose.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static void Dragging(Player __instance)
        {
            // Runs on every physics step, and only for the living local player with Wild ones pull
            // on and a cost above zero.
            try
            {
                if (__instance != Player.m_localPlayer || WildPull == null || !WildPull.Value || __instance.IsDead()) return;
                float burn = WildPullStamina != null ? WildPullStamina.Value : 0f;
                if (burn <= 0f) return;
                // The wild ones you lead are looked up twice a second.
                if (Time.time >= s_nextPullLook)
                {
                    // The list of wild creatures the player leads is rebuilt every 0.5 s. Dead
                    // ones and tamed ones are left out.
                    s_nextPullLook = Time.time + 0.5f;
                    s_pulling.Clear();
                    long me = __instance.GetPlayerID();
                    foreach (LeashLink link in LeashLink.All)
                        if (link != null && link.isActiveAndEnabled && link.Mode == ModeLead && link.Holder == me && Pulls(link.Character) && !link.Character.IsDead())
                            s_pulling.Add(link);
                }
                // Stamina drains only while the first tight rope in the list is found. Any slack
                // or empty case resets the countdown.
                if (s_pulling.Count == 0) { s_emptySince = -1f; return; }
                LeashLink tight = null;
                foreach (LeashLink link in s_pulling)
                    if (link != null && link.Character != null && link.Tight(__instance)) { tight = link; break; }
                if (tight == null) { s_emptySince = -1f; return; }
                // The cost is per second, scaled by the physics step. At 5 per second and a 0.02 s
                // step, that is 0.1 per call, so 100 stamina lasts 20 s of tight rope with nothing
                // else changing it.
                __instance.UseStamina(burn * Time.fixedDeltaTime);
                if (__instance.GetStamina() > 0.5f) { s_emptySince = -1f; return; }
                if (s_emptySince < 0f) { s_emptySince = Time.time; return; } // at zero, a second to pull the rope in first
                // A break needs stamina at 0.5 or below for a full second, and at least 2 s since
                // the last break. Only the tight creature found this step breaks loose.
                if (Time.time - s_emptySince < 1f || Time.time - s_brokeAt < 2f) return;
                s_brokeAt = Time.time;
                s_emptySince = -1f;
                Character c = tight.Character;
                // The leash drops by the creature and its mode is cleared. It is removed from the
                // list now, so the next step doesn't drain for it before the 0.5 s rebuild.
                DropLeash(tight); // loose, where it stands, ready to be put on again
                s_pulling.Remove(tight);
                __instance.Message(MessageHud.MessageType.Center, NameOf(c) + " broke free");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Dragging a wild creature failed: " + e.Message);
            }
        }

        // Take the leash off a creature and drop it where it stands: on its own ZDO when this machine owns it, else through
        // its owner. Does nothing when nothing leashes it.
        internal static void DropLeash(LeashLink link)
        {
            // A creature already free makes this return without dropping a second leash.
            if (link == null || link.Character == null) return;
            link.Refresh();
            if (link.Mode == ModeNone) return;
            // The leash item is spawned 0.5 m above the creature on this machine, whether or not
            // it owns the creature.
            if (Item != null)
                UnityEngine.Object.Instantiate(Item, link.Character.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            ZNetView nview = link.Character.GetComponent<ZNetView>();
            // The owner clears KeyMode on the ZDO directly, then refreshes its own copy. Any other
            // machine asks the owner through ActUntie.
            if (nview != null && nview.IsValid() && nview.IsOwner())
            {
                nview.GetZDO().Set(KeyMode, ModeNone);
                link.Refresh();
                return;
            }
            link.Send(ActUntie, 0, "", Vector3.zero, false, ZDOID.None, 0); // the creature's owner does the taking off
        }

        // A caught creature loses its leash, dropped where it stands.
        internal static void Caught(Character c)
        {
            // The lookup and drop are wrapped, so a failure here only logs and doesn't break the
            // catching code that calls it.
            try
            {
                LeashLink link = c != null ? c.GetComponent<LeashLink>() : null;
                if (link == null) return;
                DropLeash(link);
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Dropping the leash of a caught creature failed: " + e.Message);
            }
        }

        // Whether a wild creature is on a leash and stays calm (Wild ones stay calm).
        internal static bool WildOnLeash(Character c)
        {
            // Tamed creatures, and any creature when Wild ones stay calm is off, are never held
            // calm. Otherwise the Mode already loaded on its link decides, with no Refresh here.
            if (c == null || c.IsTamed() || (WildCalm != null && !WildCalm.Value)) return false;
            LeashLink link = c.GetComponent<LeashLink>();
            return link != null && link.Mode != ModeNone;
        }

        // ---------------------------------------------------------------------------
        // Putting it on: using the Leash from the hotbar on a creature, tamed or wild.
        // ---------------------------------------------------------------------------

        // Using a Leash on a creature puts it on, ahead of the other uses of an item on it.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Tameable), "UseItem")]
        private static bool TameableUseItem(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Other items go on to the game's UseItem. A leash is handled here in full, and an
            // exception still reports the use as handled, so the game's own item use is skipped.
            if (!IsLeashItem(item)) return true;
            try { __result = PutOn(__instance.GetComponent<Character>(), user, item); }
            catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Putting on a leash failed: " + e.Message); __result = true; }
            return false;
        }

        /// <summary>
        /// The same as TameableUseItem, for uses that reach the saddle instead. The creature comes
        /// from the saddle's GetCharacter.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Sadle), "UseItem")]
        private static bool SaddleUseItem(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsLeashItem(item)) return true;
            try { __result = PutOn(__instance.GetCharacter(), user, item); }
            catch (Exception e) { PackBeastsPlugin.Log.LogWarning("Putting on a leash failed: " + e.Message); __result = true; }
            return false;
        }

        /// <summary>
        /// Blocks riding only for a tied creature, and only on a plain interact, not the alt one.
        /// Led or free creatures, and any exception, fall through to the game.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sadle), "Interact")]
        private static bool SaddleInteract(Sadle __instance, Humanoid character, bool alt, ref bool __result)
        {
            try
            {
                if (alt) return true;
                LeashLink link = __instance.GetCharacter()?.GetComponent<LeashLink>();
                if (link == null) return true;
                link.Refresh();
                if (link.Mode != ModeTied) return true; // only a tied creature can't be ridden
                // Only the local player gets the message. Every interactor is refused, with the
                // interact reported false.
                if (character is Player p && p == Player.m_localPlayer)
                    p.Message(MessageHud.MessageType.Center, "It's tied up: press " + TameControls.KeyText(Key.Value) + " on it to untie it first");
                __result = false;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Adds the leash hint under a tamed creature's hover text.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void Hover(Tameable __instance, ref string __result)
        {
            AddHint(__instance.GetComponent<Character>(), ref __result);
        }

        /// <summary>
        /// Adds the same hint when the hover text comes from the saddle.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sadle), "GetHoverText")]
        private static void SaddleHover(Sadle __instance, ref string __result)
        {
            AddHint(__instance.GetCharacter(), ref __result);
        }

        // A wild creature on a leash has no tameable or saddle, but you still need to take the leash off and untie one: its name
        // gets the same hints a tamed one's does, and one without any (a wild creature without a leash) is left alone.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void CreatureHover(Character __instance, ref string __result)
        {
            // Players, creatures with a Tameable (already covered by the Tameable hook) and
            // creatures without a LeashLink are left alone. An empty hint leaves the text
            // unchanged.
            try
            {
                if (__instance is Player || __instance.GetComponent<Tameable>() != null || __instance.GetComponent<LeashLink>() == null) return;
                string add = "";
                AddHint(__instance, ref add);
                if (add.Length == 0) return;
                // When the game gives no text for a wild creature, its hover name is used, so the
                // hint has a line to follow.
                __result = (string.IsNullOrEmpty(__result) ? __instance.GetHoverName() : __result) + add;
            }
            catch { }
        }

        /// <summary>
        /// Appends at most one line. If you lead it, the line is the key and "Take the leash off";
        /// if someone else leads it, "Led by" them in grey; if it is tied, "Untie and lead".
        /// Otherwise "Put a leash on" appears, but only when you carry a Leash.
        /// </summary>
        private static void AddHint(Character c, ref string __result)
        {
            try
            {
                if (c == null || __result == null) return;
                LeashLink link = c.GetComponent<LeashLink>();
                Player p = Player.m_localPlayer;
                if (link == null || c == null || c.IsDead() || p == null) return;
                // A creature that can't be leashed and wears no leash, such as a boss or a wild
                // one with wild leashing off, gets no hint.
                if (!Leashable(c) && !OnLeash(link)) return; // the creature is banned from leashes entirely
                link.Refresh();
                string key = "[<color=yellow><b>" + TameControls.KeyText(Key.Value) + "</b></color>]";
                if (link.Mode == ModeLead && link.Holder == p.GetPlayerID())
                    __result += "\n" + key + " Take the leash off";
                else if (link.Mode == ModeLead)
                    __result += "\n<color=#c0c0c0>Led by " + (string.IsNullOrEmpty(link.HolderName) ? "someone" : link.HolderName) + "</color>";
                else if (link.Mode == ModeTied)
                    __result += "\n" + key + " Untie and lead";
                else if (p.GetInventory().GetAllItems().Any(IsLeashItem))
                    __result += "\n" + key + " Put a leash on";
            }
            catch { }
        }

        // ---------------------------------------------------------------------------
        // Through a portal: the creatures you lead come along next to you.
        // ---------------------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static void Teleporting(Player __instance)
        {
            // Runs on every teleport update, but only for the local player. It does nothing when
            // there is neither a teleport nor a hold in progress.
            try
            {
                if (__instance != Player.m_localPlayer) return;
                bool teleporting = __instance.IsTeleporting();
                if (!teleporting && !s_holding) return;
                long me = __instance.GetPlayerID();
                Vector3 playerPos = __instance.transform.position;
                // Every animal you lead stays near you on your way through the portal, in its own place in a small trail.
                int n = 0;
                bool handled = false;
                foreach (LeashLink link in LeashLink.All)
                {
                    if (link == null || !link.isActiveAndEnabled || link.Mode != ModeLead || link.Holder != me) continue;
                    // At the start of the teleport, the ones already close by are left out.
                    if (teleporting && !s_holding && (link.transform.position - playerPos).magnitude < 20f) continue;
                    if (link.HoldNear(__instance, n++)) handled = true;
                }
                // Holding starts once any creature was handled during a teleport, lasts while the
                // teleport goes on, and ends with it. For example, two led creatures at 5 m and 30
                // m: the 30 m one goes first as index 0, then both from the next frame.
                s_holding = teleporting && (handled || s_holding);
            }
            catch (Exception e)
            {
                // A failure resets the hold, so the next teleport starts from a clean state.
                s_holding = false;
                PackBeastsPlugin.Log.LogDebug("Bringing leashed creatures along failed: " + e.Message);
            }
        }

        // ---------------------------------------------------------------------------
        // Death: the leash drops by the creature.
        // ---------------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void OnDeath(Character __instance)
        {
            // Only the creature's owner drops the leash, so one death gives a single item. Without
            // a leash or a registered item, nothing happens.
            try
            {
                LeashLink link = __instance.GetComponent<LeashLink>();
                if (link == null || Item == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                link.Refresh();
                if (link.Mode == ModeNone) return;
                UnityEngine.Object.Instantiate(Item, __instance.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                // The mode is cleared on the ZDO, so the corpse is no longer led or tied.
                nview.GetZDO().Set(KeyMode, ModeNone);
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log.LogDebug("Dropping a leash failed: " + e.Message);
            }
        }
    }
}
