/*
 * Lets the local player aim at a hanging creature's ragdoll and get that creature, by adjusting
 * the game's own hover result after Player.FindHoverObject runs. Look casts a camera ray against
 * every tagged creature's ragdoll and keeps the nearest hit. GameFirst repeats the game's raycast
 * on its interact layers, and the ragdoll replaces that result only when it is strictly nearer.
 * Log lines pass two throttles: Due allows about one per second across all messages, and each
 * DollBump.Gate is keyed by creature kind. The hit buffer, cached mask, log timer and failure
 * count are static state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PackBeasts
{
  internal static class DollHover
  {
    internal const string Key = "Interact with hanging ragdolls";
    internal const string Text =
      "With Ragdoll when hanging on: looking at a creature hanging as a "
      + "ragdoll counts as looking at the creature itself, wherever its "
      + "ragdoll has swung to or come to rest. Its name and health bar show, "
      + "its hover text shows (taming, and other mods' lines, such as "
      + "LetMeTameYou's taming stick), and Use and the leash key work on it "
      + "(untie it, pet it...), within the usual reach. The game finds a "
      + "creature only by its own body, and a hanging creature's body is "
      + "hidden where it hangs, upright at the rope's end; the ragdoll you "
      + "see hangs by its neck, swings away when pushed and comes to rest on "
      + "the ground or against a wall, often a metre or more from that "
      + "hidden body. So the game looked straight through the ragdoll, and "
      + "only aiming at the empty spot where the hidden body hangs found "
      + "the creature. Something in front of the ragdoll still comes first, "
      + "and the hidden body's spot still works too. Only on your game; "
      + "nothing is sent to other players. Off: as in PackBeasts 1.6.8: "
      + "looking at the ragdoll finds what is behind it.";
    /// <summary>
    /// Null until Bind runs; On treats null as enabled, so ragdolls count as the creature even
    /// before the config is bound.
    /// </summary>
    internal static ConfigEntry<bool> Setting;
    internal static readonly DollBump.Gate LookLog = new DollBump.Gate(30f, 24);
    internal static readonly DollBump.Gate NearLog = new DollBump.Gate(30f, 12);
    internal static readonly DollBump.Gate BodyLog = new DollBump.Gate(30f, 12);
    internal static readonly DollBump.Gate GapLog = new DollBump.Gate(20f, 24);
    internal static readonly DollBump.Gate GoneLog = new DollBump.Gate(120f, 12);

    /// <summary>
    /// Limits both the ragdoll search and GameFirst's raycast, and is the distance named when What
    /// finds nothing.
    /// </summary>
    internal const float RayLength = 50f;
    /// <summary>
    /// SayApart uses these two values: a gap below Apart is never reported, and a gap already
    /// reported has to grow by GapEvery before it is reported again.
    /// </summary>
    internal const float Apart = 0.3f;
    internal const float GapEvery = 1f;

    internal static bool On
    {
      get { return Setting == null || Setting.Value; }
    }

    internal static void Bind(ConfigFile cfg)
    {
      Setting = cfg.Bind("7 - Leash", Key, true, Text);
    }

    /// <summary>
    /// A NaN or negative ragdoll distance never wins, and a tie goes to the game. For example,
    /// ragdoll 2.0 against game infinity (nothing hit) returns true.
    /// </summary>
    internal static bool DollFirst(float doll, float game)
    {
      return !float.IsNaN(doll) && doll >= 0f && doll < game;
    }

    /// <summary>
    /// Strict comparison: with reach 3 and offset 0.5, 3.4 is in reach and 3.5 is not.
    /// </summary>
    internal static bool InReach(float fromEye, float reach, float offset)
    {
      return fromEye < reach + offset;
    }

    /// <summary>
    /// Each axis contributes only its separation, clamped at zero, so overlapping or touching boxes
    /// give 0. Boxes apart by 3 on x and 4 on y, and overlapping on z, give 5.
    /// </summary>
    internal static float BoxGap(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax)
    {
      float x = Mathf.Max(0f, Mathf.Max(aMin.x - bMax.x, bMin.x - aMax.x));
      float y = Mathf.Max(0f, Mathf.Max(aMin.y - bMax.y, bMin.y - aMax.y));
      float z = Mathf.Max(0f, Mathf.Max(aMin.z - bMax.z, bMin.z - aMax.z));
      return Mathf.Sqrt(x * x + y * y + z * z);
    }

    /// <summary>
    /// A negative said means nothing has been reported yet. For example, with said 0.5 a gap needs
    /// at least 1.5; with said -1 a gap of 0.3 already passes.
    /// </summary>
    internal static bool SayApart(float gap, float said)
    {
      return !float.IsNaN(gap) && gap >= Apart
        && (said < 0f || gap >= said + GapEvery);
    }

    /// <summary>
    /// Shared by every GameFirst call; RaycastNonAlloc keeps at most 64 hits and drops the rest.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[64];
    private static readonly FieldInfo InteractMaskField =
      AccessTools.Field(typeof(Player), "m_interactMask");
    private static Player s_maskOf;
    private static int s_mask;
    private static float s_nextSay;
    private static int s_fails;

    /// <summary>
    /// The mask is cached per player and reread when the player changes. A zero cached mask is
    /// never reused, and a missing or zero private field falls back to the listed layers.
    /// </summary>
    private static int InteractMask(Player p)
    {
      if (p == s_maskOf && s_mask != 0) return s_mask;
      s_maskOf = p;
      object value = InteractMaskField != null ? InteractMaskField.GetValue(p) : null;
      int mask = value is int v ? v : 0;
      if (mask == 0)
        mask = LayerMask.GetMask(
          "item", "piece", "piece_nonsolid", "Default", "static_solid",
          "Default_small", "character", "character_net", "terrain",
          "vehicle", "character_ghost");
      s_mask = mask;
      return s_mask;
    }

    /// <summary>
    /// Returns true at most once per second. If Time.time falls more than a second below the
    /// pending time, the check passes again at once. Example: after a true at 10, 10.5 is refused
    /// and 11 passes. Callers test Due before a Gate, so a call can use up the second even when the
    /// gate then refuses.
    /// </summary>
    private static bool Due()
    {
      float now = Time.time;
      if (now < s_nextSay && now >= s_nextSay - 1f)
        return false;
      s_nextSay = now + 1f;
      return true;
    }

    /// <summary>
    /// Runs at high priority, and only for the local player while some creature is tagged.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindHoverObject"), HarmonyPostfix,
     HarmonyPriority(Priority.High)]
    private static void Look(Player __instance, ref GameObject hover,
      ref Character hoverCreature)
    {
      if (Leashes.Tags.Count == 0 || __instance == null
        || __instance != Player.m_localPlayer) return;
      try
      {
        GameCamera cam = GameCamera.instance;
        if (cam == null) return;
        Ray ray = new Ray(cam.transform.position, cam.transform.forward);

        HangDoll nearest = null;
        RaycastHit dollHit = default(RaycastHit);
        // Each accepted hit shrinks dollDist, so later ragdolls must meet the ray nearer still;
        // dead creatures and links without a ragdoll are skipped.
        float dollDist = RayLength;
        foreach (KeyValuePair<Character, LeashLink> tag in Leashes.Tags)
        {
          HangDoll doll = tag.Value != null ? tag.Value.Doll : null;
          if (doll == null || tag.Key == null || tag.Key.IsDead()) continue;
          RaycastHit h;
          if (!doll.Meets(ray, dollDist, out h)) continue;
          dollDist = h.distance;
          nearest = doll;
          dollHit = h;
        }

        // With no ragdoll on the ray the game's result is kept, and a found creature may get a
        // SayBody line.
        if (nearest == null)
        {
          if (hoverCreature != null) SayBody(hoverCreature);
          return;
        }

        Character beast = nearest.Beast;
        if (beast == null) return;

        RaycastHit first;
        float gameDist = GameFirst(__instance, ray, out first);
        // Anything the game hits at or before the ragdoll keeps the game's result. The line is
        // logged only when that hit is not this creature's own hidden body.
        if (!DollFirst(dollDist, gameDist))
        {
          Character theirs = first.collider != null
            ? DollBump.CharacterOf(first.collider) : null;
          if (theirs != beast && Due()
            && NearLog.Open(nearest.Kind, Time.time))
            PackBeastsPlugin.Log.LogInfo(
              "Leash: you look at the hanging " + nearest.Kind + "'s ragdoll ("
              + "its " + PartName(dollHit) + ", " + dollDist.ToString("0.0")
              + " m from the camera), but " + What(first, beast)
              + " is nearer, so that is what you look at.");
          return;
        }

        // Reach is measured from the player's eye to the ragdoll point, although the ray starts at
        // the camera.
        float fromEye = Vector3.Distance(
          __instance.m_eye.position, dollHit.point);
        float reach = __instance.m_maxInteractDistance;
        float offset = beast.GetHoverOffset();

        // When off, the hover values are left as the game set them, and only a log line explains
        // what happened.
        if (!On)
        {
          if (Due() && LookLog.Open(nearest.Kind + "|off", Time.time))
            PackBeastsPlugin.Log.LogInfo(
              "Leash: you look at the hanging " + nearest.Kind
              + "'s ragdoll (its " + PartName(dollHit) + ", " + fromEye.ToString("0.0")
              + " m from your eyes), but Interact with hanging ragdolls is off: "
              + "the game looks through it and finds " + What(first, beast)
              + "; " + nearest.GapText() + ".");
          return;
        }

        // Out of reach, hover becomes null, so Use finds nothing, even what the game found behind.
        // hoverCreature still names the creature unless it is asleep or mist blocks it.
        bool near = InReach(fromEye, reach, offset);
        Character counted = beast;
        BaseAI ai = beast.GetBaseAI();
        if ((ai != null && ai.IsSleeping())
          || ParticleMist.IsMistBlocked(__instance.GetCenterPoint(), dollHit.point))
          counted = null;
        hover = near ? beast.gameObject : null;
        hoverCreature = counted;
        if (Due() && LookLog.Open(nearest.Kind, Time.time))
          PackBeastsPlugin.Log.LogInfo(
            "Leash: you look at the hanging " + nearest.Kind + "'s ragdoll ("
            + "its " + PartName(dollHit) + ", " + fromEye.ToString("0.0")
            + " m from your eyes; reach " + (reach + offset).ToString("0.0")
            + " m): it counts as the " + nearest.Kind
            + (near ? ": its hover text shows and Use works on it"
              : ", out of reach: its name shows, not its hover text")
            + (counted == null ? " (the game has it asleep or behind mist, so not its name)" : "")
            + ". The game's own look went through the ragdoll and found "
            + What(first, beast) + "; " + nearest.GapText() + ".");
      }
      catch (Exception ex)
      {
        // Exceptions are swallowed so hovering keeps working; only the first three are logged.
        if (s_fails++ < 3)
          PackBeastsPlugin.Log.LogWarning(
            "Leash: looking at a hanging ragdoll failed: " + ex.Message);
      }
    }

    /// <summary>
    /// RaycastNonAlloc returns hits unordered, so the loop keeps the minimum and skips colliders on
    /// the player's own rigidbody. If nothing is hit, it returns infinity with a default hit, and
    /// DollFirst then picks the ragdoll.
    /// </summary>
    private static float GameFirst(Player p, Ray ray, out RaycastHit first)
    {
      first = default(RaycastHit);
      float gameDist = float.PositiveInfinity;
      int count = Physics.RaycastNonAlloc(
        ray.origin, ray.direction, s_hits, RayLength, InteractMask(p));
      for (int i = 0; i < count; i++)
      {
        Collider c = s_hits[i].collider;
        if (c == null) continue;
        Rigidbody rb = c.attachedRigidbody;
        if (rb != null && rb.gameObject == p.gameObject) continue;
        if (s_hits[i].distance >= gameDist) continue;
        gameDist = s_hits[i].distance;
        first = s_hits[i];
      }
      return gameDist;
    }

    private static void SayBody(Character ch)
    {
      LeashLink b;
      // Logs only for a tagged creature whose link has a ragdoll, and only when both throttles
      // allow it.
      if (!Leashes.Tags.TryGetValue(ch, out b) || b == null
        || b.Doll == null || !Due()) return;
      HangDoll doll = b.Doll;
      if (!BodyLog.Open(doll.Kind, Time.time)) return;
      PackBeastsPlugin.Log.LogInfo(
        "Leash: you look at the hanging " + doll.Kind
        + " where its hidden body hangs, with nothing of its ragdoll"
        + " in your line of sight: the game finds the " + doll.Kind
        + " there, as before; " + doll.GapText() + ".");
    }

    /// <summary>
    /// Prefers the attached rigidbody's name, which names the ragdoll body part rather than the
    /// collider.
    /// </summary>
    private static string PartName(RaycastHit h)
    {
      Collider c = h.collider;
      if (c == null) return "?";
      Rigidbody rb = c.attachedRigidbody;
      return rb != null ? rb.name : c.name;
    }

    /// <summary>
    /// Returns "its own hidden body" when the hit belongs to mine; otherwise it names another
    /// character, or the networked prefab, or the bare collider.
    /// </summary>
    private static string What(RaycastHit h, Character mine)
    {
      Collider c = h.collider;
      if (c == null) return "nothing within " + RayLength.ToString("0") + " m";
      string where = " (layer " + DollBump.LayerName(c.gameObject.layer)
        + ", " + h.distance.ToString("0.0") + " m from the camera)";
      Character found = DollBump.CharacterOf(c);
      if (found != null)
        return (found == mine ? "its own hidden body" : DollBump.Who(found)) + where;
      ZNetView nv = c.GetComponentInParent<ZNetView>();
      return (nv != null ? Utils.GetPrefabName(nv.gameObject) : c.name) + where;
    }
  }
}
