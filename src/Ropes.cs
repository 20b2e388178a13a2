using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace PackBeasts
{
  /// <summary>Ropes between Tie-up rings. Shift+E on a ring takes a rope from it. Shift+E on another ring ties
  /// the rope there. Shift+E while looking at nothing lets it hang from its ring. Shift+E on the first ring, or
  /// holding E while looking at nothing, puts it back. The ropes are kept in the ring's data. This class also
  /// holds the rope settings, the ground and obstacle checks ropes use, and the tips shown while carrying a
  /// rope.</summary>
  internal static class Ropes
  {
    internal struct Entry
    {
      /// <summary>uid of the ring at the other end, 0 = hanging from this ring (not strung)</summary>
      internal long Other;
      /// <summary>true: a rope between rings</summary>
      internal bool Strung;
      internal bool Loose;
      /// <summary>where the other end is</summary>
      internal Vector3 Point;
      /// <summary>how long the rope is, in metres</summary>
      internal float Length;
      /// <summary>number of this rope within its ring; ropes from old versions are numbered in order</summary>
      internal int Id;
      /// <summary>uid of a tied thing, 0 = none</summary>
      internal long Thing;
      /// <summary>where the thing is held</summary>
      internal Vector3 Attach;
      internal int Kind;
      internal bool Hanging => Strung == false;
    }

    internal const string Section = "9 - Tie-up rings and ropes";
    internal const int MaxPerRing = 4;
    internal static ConfigEntry<bool> On;
    internal static ConfigEntry<bool> Solid;
    internal static ConfigEntry<float> Longest;
    internal static ConfigEntry<bool> Physics;
    internal static ConfigEntry<bool> Bump;
    internal static ConfigEntry<bool> Things;
    internal static ConfigEntry<bool> Tips;
    internal static ConfigEntry<bool> LeashKeyTies;
    internal static ConfigEntry<bool> Steady;
    internal static int BuildVersion;
    internal static bool TipsReady;
    internal const float SameSpot = 0.25f;

    internal static void Bind(ConfigFile cfg)
    {
      On = cfg.Bind(Section, "Ropes between rings", true,
          new ConfigDescription(
              "Shift+E on a Tie-up ring takes a rope from it; Shift+E on another ring ties it there; "
                  + "Shift+E while looking at nothing lets it hang from the first ring; "
                  + "Shift+E on the first ring, or holding E a moment while looking at nothing, puts it back. "
              + "A rope is as long as the first ring's rope length (E on it) when someone set it, so it sags "
              + "as much as you like; never set, it's strung tight (or hangs as far as you pulled it out). Up "
              + "to 4 ropes start from each ring. Shift+E on a rope takes it down. Ropes sag, sway in the wind "
              + "and swing when someone walks into them. Off: no new ropes can be put up; ropes already up "
              + "stay.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
      Solid = cfg.Bind(Section, "Ropes are solid", true,
          new ConfigDescription(
              "A rope strung between two rings stops creatures and players, like a fence (you can jump over a "
              + "low one). A rope hanging from one ring never blocks anyone. Off: everyone passes through "
              + "ropes, which swing aside.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
      Longest = cfg.Bind(Section, "Longest rope", 30f,
          new ConfigDescription(
              "How long a rope between rings (or hanging from one) can be, in metres.",
              new AcceptableValueRange<float>(2f, 30f),
              new ConfigurationManagerAttributes { IsAdminOnly = true }));
      Physics = cfg.Bind(Section, "Rope physics", true,
          "Ropes sway in the wind, lie on the ground where they reach it and swing when someone walks into "
              + "them (ropes within 60 m of you). Off: they hang still in their resting curve, which costs "
              + "less.");
      Bump = cfg.Bind(Section, "Ropes bump into things", true,
          "Ropes between rings (and ropes hanging from one) rest on and drape over what's in their way: "
              + "beams, walls, fences, rocks, trees, instead of passing through them (with Rope physics on, "
              + "within 60 m of you; further away they keep the shape they settled in). Only on your game. "
              + "Off: as in PackBeasts 1.4.4: they pass through things and only lie on the ground.");
      Things = cfg.Bind(Section, "Ropes hold things", true,
          new ConfigDescription(
              "With a rope taken from a ring, Shift+E on an item, a cart, a log or a building piece (a lantern, "
              + "a brazier, a sign, a chest...) ties it to the rope's end. Loose things hang and swing on the "
              + "rope, or lie where it is slack; pieces hang still straight below the ring at the rope's "
              + "length, or stand on the ground under it when the rope reaches that far. E on the ring or on "
              + "the rope changes the length. Shift+E on the rope takes it down: a loose thing falls, a piece "
              + "is put down on what's under it. Off: nothing new can be tied to a rope; what is tied already "
              + "stays.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
      Tips = cfg.Bind(Section, "Rope tips", true,
          "While you carry a rope taken from a Tie-up ring, short tips next to the crosshair (under the game's "
              + "own hover text) say what your keys do with it on what you look at: Shift+E on an item, a cart, "
              + "a log or a building piece ties it to the rope's end (the tip names it and the rope's length), "
              + "Shift+E while looking at nothing (the sky, or nothing close by) lets the rope hang from its ring, "
              + "and holding E while looking at nothing lets go of it (it goes back to its ring). On something "
              + "a rope can't go on, the tip says why. Rings and ropes show their own lines as before. Taking a "
              + "rope says so in a short line at the top left. Off: a long message in the middle of the screen "
              + "explains it all when you take a rope, as in PackBeasts 1.6.7.");
      LeashKeyTies = cfg.Bind(Section, "Leash key ties a carried rope", true,
          "While you carry a rope taken from a Tie-up ring, the Leash key on an item, a cart, a log or a "
              + "building piece ties that rope to it, just like Shift+E, instead of putting a Leash on it to "
              + "drag it. On a creature, on a thing you drag already, while you lead creatures, or on "
              + "something no rope can hang on (a ship, a lift, a piece too big), the Leash key does what it "
              + "always does (it drags what can be dragged). When it's the rope that can't (the thing is too "
              + "far from its ring, the ring has 4 ropes already, a ward, or the thing is on a rope already), "
              + "it says why and drags nothing. Off: the Leash key starts dragging the thing with a Leash and "
              + "you keep carrying the ring's rope, as in PackBeasts 1.6.7.");
      Steady = cfg.Bind(Section, "Steady ropes on the ground", true,
          "Ropes lie still where they touch the ground or a floor. A rope hanging from a ring starts on "
              + "whatever is under the ring, not straight down through the ground or a floor (from there it "
              + "jumped up out of the ground point by point, or got caught under a wooden floor and stretched "
              + "up through it to what's tied to it). And a rope's points (leash ropes too) no longer take "
              + "the ring itself for ground, so next to a ring they don't hop on and off it. Off: as in "
              + "PackBeasts 1.6.7.");
      Solid.SettingChanged += (s, e) => BuildVersion++;
      Bump.SettingChanged += (s, e) => BuildVersion++;
      Steady.SettingChanged += (s, e) => BuildVersion++;
    }

    internal static bool TipsOn { get { return (Tips == null || Tips.Value) && TipsReady; } }

    internal static bool SteadyOn => Steady == null || Steady.Value;

    private const string AltUseKey = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";

    internal static readonly int KeyRopes = StringExtensionMethods.GetStableHashCode("sylero_pb_ropes");

    // version 3: per rope the other ring's uid, bits (1 = strung, 2 = loose), the point, the length and the
    // rope's number; version 4 (written when a thing is tied to any rope) adds the thing's uid, where it's
    // held and its kind
    internal static byte[] Write(System.Collections.Generic.List<Entry> list)
    {
      // The version is chosen before any rope is written: a version 3 blob has no thing fields, so
      // Read must know from the header alone whether each rope carries them.
      var pkg = new ZPackage();
      bool any = false;
      foreach (var x in list) if (x.Thing != 0) any = true;
      // Writes 4 only when at least one rope holds a thing, so rings without tied things stay
      // readable as version 3.
      pkg.Write(any ? 4 : 3);
      pkg.Write(list.Count);
      foreach (var r in list)
      {
        pkg.Write(r.Other);
        // Bit 1 is strung, bit 2 is loose; Read decodes the same bits for version 3 and up.
        pkg.Write((r.Strung ? 1 : 0) | (r.Loose ? 2 : 0));
        pkg.Write(r.Point);
        pkg.Write(r.Length);
        pkg.Write(r.Id);
        // Either every rope in the list carries the three thing fields or none does; a rope
        // without a thing writes 0, the zero vector and kind 0 here.
        if (any) { pkg.Write(r.Thing); pkg.Write(r.Attach); pkg.Write(r.Kind); }
      }
      return pkg.GetArray();
    }

    internal static System.Collections.Generic.List<Entry> Read(byte[] data)
    {
      var list = new System.Collections.Generic.List<Entry>();
      // Fewer than 8 bytes cannot hold the version and the count, two ints, so such data gives an
      // empty list.
      if (data == null || data.Length < 8) return list;
      try
      {
        ZPackage pkg = new ZPackage(data);
        int version = pkg.ReadInt();
        // Unknown versions give an empty list rather than misreading the fields.
        if (version < 1 || version > 4) return list;
        int count = pkg.ReadInt();
        // At most 32 ropes are read whatever the count says, so a damaged count cannot make the
        // loop run long.
        for (int i = 0; i < count && i < 32; i++)
        {
          var r = new Entry();
          if (version >= 3) { r.Other = pkg.ReadLong(); int bits = pkg.ReadInt(); r.Strung = (bits & 1) != 0; r.Loose = (bits & 2) != 0; }
          else { r.Strung = pkg.ReadZDOID() != ZDOID.None; r.Loose = !r.Strung; }
          r.Point = pkg.ReadVector3();
          r.Length = pkg.ReadSingle();
          r.Id = version >= 2 ? pkg.ReadInt() : i + 1;   // old ropes are numbered by position, in order
          if (version >= 4) { r.Thing = pkg.ReadLong(); r.Attach = pkg.ReadVector3(); r.Kind = pkg.ReadInt(); }
          // Ropes with a zero, negative or NaN length are dropped, so every listed rope has a
          // positive length.
          if (r.Length > 0f && !float.IsNaN(r.Length)) list.Add(r);
        }
      }
      catch { }
      return list;
    }

    /// <summary>How long a new rope is: with a length set on the ring, that length (for a strung rope never
    /// shorter than the span); without one, the span (a strung rope gets 0.5 % + 2 cm extra). Clamped between
    /// 0.5 m and <paramref name="longest"/>.</summary>
    internal static float NewLength(float setLength, float span, bool hanging, float longest)
    {
      float rope;
      // A strung rope is never shorter than the span between its rings; a hanging rope keeps the
      // set length even when the hand is further out.
      if (setLength > 0f) rope = hanging ? setLength : Mathf.Max(setLength, span);
      else rope = hanging ? span : span * 1.005f + 0.02f;
      // The upper bound is held at 0.5 m or more so Clamp never gets a maximum below its minimum.
      return Mathf.Clamp(rope, 0.5f, Mathf.Max(0.5f, longest));
    }

    /// <summary>
    /// Two metres more than the longest rope, so a rope saved at full length still finds its far
    /// ring after small drift.
    /// </summary>
    internal static float Reach => (Longest != null ? Longest.Value : 30f) + 2f;

    /// <summary>The ring at the other end of a rope, or null when it's hanging. Found by its uid, else by the
    /// saved point (within a quarter metre); a ring further than a rope reaches from <paramref name="from"/>
    /// doesn't count.</summary>
    internal static TieRing RingOf(Entry e, TieRing from)
    {
      if (!e.Strung) return null;
      float reach = Reach;
      var byUid = TieRings.ByUid(e.Other);
      // The ring found by uid is dropped when it is the ring itself or lies beyond Reach; then the
      // saved point is tried instead.
      if (byUid != null && byUid != from
          && (from == null || (byUid.RopePoint - from.RopePoint).sqrMagnitude <= reach * reach)) return byUid;
      // Looks within a quarter metre of the saved point, not counting the ring itself, for a ring
      // whose uid changed.
      var near = TieRings.Near(e.Point, 0.25f, from);
      if (near != null && from != null && (near.RopePoint - from.RopePoint).sqrMagnitude > reach * reach) near = null;
      return near;
    }

    /// <summary>The far end of a strung rope: the ring it's tied to, else the saved point when that's within
    /// reach of <paramref name="from"/>; then <paramref name="missing"/> says whether the zone of that point is
    /// loaded here. False for a hanging rope or a point out of reach.</summary>
    internal static bool EndOf(Entry e, TieRing from, out Vector3 end, out bool missing)
    {
      end = e.Point;
      missing = false;
      if (!e.Strung) return false;
      var other = RingOf(e, from);
      if (other != null) { end = other.RopePoint; return true; }
      // A saved point beyond Reach gives false, so the rope is not drawn toward a stale point.
      if (from != null && (e.Point - from.RopePoint).sqrMagnitude > Reach * Reach) return false;
      // missing is true only when the zone holding the point is loaded, that is, the ring should
      // be there but was not found.
      missing = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(e.Point);
      return true;
    }

    /// <summary>The layers a rope doesn't pass through: Default, static_solid, Default_small, piece, vehicle
    /// and terrain.</summary>
    internal static int SolidMask => s_solidMask != 0
        ? s_solidMask
        : (s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain"));
    static int s_solidMask;
    static int s_groundMask;
    static int s_passLogs;

    /// <summary>Whether a rope looks past this collider: ropes, Tie-up rings, creatures and players, and
    /// hangers' dolls. Cached by the collider's instance ID.</summary>
    internal static bool Ignorable(Collider c)
    {
      if (c == null) return true;
      int id = c.GetInstanceID();
      if (s_ignorable.TryGetValue(id, out var v)) return v;
      // The cache is emptied wholesale past 4096 entries so it can't grow without limit as
      // colliders come and go.
      if (s_ignorable.Count > 4096) s_ignorable.Clear();
      // Ropes, rings, characters and dolls are looked past, so a rope never stops on its own ring,
      // on itself or on a passer-by.
      v = c.GetComponentInParent<RopePart>() != null || c.GetComponentInParent<TieRing>() != null
          || c.GetComponentInParent<Character>() != null || c.GetComponentInParent<HangDoll>() != null;
      s_ignorable[id] = v;
      return v;
    }

    static readonly System.Collections.Generic.Dictionary<int, bool> s_ignorable =
      new System.Collections.Generic.Dictionary<int, bool>();

    static readonly RaycastHit[] s_hits = new RaycastHit[8];

    /// <summary>What a rope would hit going from <paramref name="from"/> along <paramref name="dir"/> for
    /// <paramref name="distance"/>: the nearest hit on the solid layers that isn't ignorable.</summary>
    internal static bool HitSolid(Vector3 from, Vector3 dir, float distance, out RaycastHit best)
    {
      best = default;
      // At most 8 hits are taken into the shared buffer, and RaycastNonAlloc returns them in no
      // set order, so the nearest is picked by hand below.
      int hits = UnityEngine.Physics.RaycastNonAlloc(from, dir, s_hits, distance, SolidMask,
          QueryTriggerInteraction.Ignore);
      float nearest = float.MaxValue;
      bool any = false;
      for (int i = 0; i < hits; i++)
      {
        var hit = s_hits[i];
        // A hit no nearer than the best so far is skipped, so the nearest solid, non-ignorable hit
        // is the one kept.
        if (hit.collider == null || Ignorable(hit.collider) || hit.distance >= nearest) continue;
        nearest = hit.distance; best = hit; any = true;
      }
      return any;
    }

    internal struct Pusher
    {
      internal Vector3 Bottom;
      internal Vector3 Top;
      internal float Radius;
    }

    // the living characters within 70 m of the camera, gathered once a frame
    internal static readonly System.Collections.Generic.List<Pusher> Pushers = new List<Pusher>();
    static int s_pushersFrame = -1;

    internal static List<Pusher> PushersNow()
    {
      // Built once a frame however many ropes ask; each later call that frame gets the same list.
      if (s_pushersFrame == Time.frameCount) return Pushers;
      s_pushersFrame = Time.frameCount;
      Pushers.Clear();
      Vector3 cam = CameraAt();
      foreach (var c in Character.GetAllCharacters())
      {
        if (c == null || c.IsDead()) continue;
        Vector3 at = c.transform.position;
        if ((at - cam).sqrMagnitude > 70f * 70f) continue;
        // Each character becomes a capsule with a radius of at least 0.2 m and a height of at
        // least twice that, so the two centres never cross; a 0.5 m radius on 1.8 m height gives
        // centres 0.5 m and 1.3 m above its feet.
        float r = Mathf.Max(0.2f, c.GetRadius()), h = Mathf.Max(r * 2f, c.GetHeight());
        // Bottom and Top are the capsule's sphere centres, one radius in from each end.
        Pushers.Add(new Pusher { Bottom = at + Vector3.up * r, Top = at + Vector3.up * (h - r), Radius = r });
      }
      return Pushers;
    }

    /// <summary>Where the camera is (the local player without one, else the origin)</summary>
    internal static Vector3 CameraAt()
    {
      if (GameCamera.instance != null) return GameCamera.instance.transform.position;
      return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    /// <summary>The wind now</summary>
    internal static Vector3 Wind()
    {
      // Any exception from the game's wind gives no wind rather than breaking the rope update.
      try { return EnvMan.instance != null ? EnvMan.instance.GetWindForce() : Vector3.zero; }
      catch { return Vector3.zero; }
    }

    /// <summary>How far above a rope's point something has to be before the point may count as being right
    /// under it.</summary>
    internal const float Beneath = 0.10f;

    static int s_overLogs;
    static int s_startLogs;

    /// <summary>How high the ground is under a rope's point: the first thing within 6 m below (looked for from
    /// 0.4 m above it). With Steady ropes on the ground on, ignorable things are looked past and a thing the
    /// point is right under is looked under; off, only ropes are looked past. -Infinity when nothing is
    /// found.</summary>
    internal static float GroundUnder(Vector3 at)
    {
      if (s_groundMask == 0)
        s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
      // The ray starts 0.4 m above the point, so ground slightly above it is still found.
      Vector3 from = at + Vector3.up * 0.4f;
      float left = 6f;
      bool steady = SteadyOn;
      // At most 4 casts: each one looks past one thing or steps under one overhead thing.
      for (int i = 0; i < 4 && left > 0f; i++)
      {
        if (!UnityEngine.Physics.Raycast(from, Vector3.down, out RaycastHit hit, left, s_groundMask,
            QueryTriggerInteraction.Ignore))
          break;
        bool stands = steady ? !Ignorable(hit.collider) : hit.collider.GetComponentInParent<RopePart>() == null;
        if (stands)
        {
          // With Steady on, a solid thing more than 10 cm above the point that the point is right
          // under is cast past from the point itself, with 5.6 m left (6 m less the 0.4 m start),
          // so the ground under it counts; the fourth cast is always taken as the ground.
          if (steady && hit.point.y > at.y + Beneath && i < 3 && Overhead(at, from, hit)) { from = at; left = 5.6f; }
          else return hit.point.y;
        }
        else
        {
          if (steady && s_passLogs < 3 && hit.collider.GetComponentInParent<RopePart>() == null)
          {
            s_passLogs++;
            PackBeastsPlugin.Log.LogInfo(
                "Ropes: the ground under a rope's point is looked for past " + hit.collider.name + " ("
                + LayerMask.LayerToName(hit.collider.gameObject.layer)
                + (hit.collider.GetComponentInParent<TieRing>() != null ? ", a Tie-up ring" : "")
                + "), which ropes go through; before 1.6.8 the point stood on it (Steady ropes on the ground).");
          }
          // The next cast starts 2 cm below the hit so it doesn't hit the same surface again; the
          // 2 cm also comes off what's left.
          left -= hit.distance + 0.02f;
          from = hit.point + Vector3.down * 0.02f;
        }
      }
      return float.NegativeInfinity;
    }

    /// <summary>Whether the point <paramref name="at"/> is right under <paramref name="top"/>: straight up from
    /// it the first thing is that same collider, and nothing else solid is between the ray's start and the
    /// point.</summary>
    static bool Overhead(Vector3 at, Vector3 from, RaycastHit top)
    {
      float depth = top.point.y - at.y;
      // The cast up from the point must first meet the same collider; if anything else is nearer,
      // the point is not under it.
      if (!UnityEngine.Physics.Raycast(at, Vector3.up, out RaycastHit under, depth, s_groundMask,
              QueryTriggerInteraction.Ignore)
          || under.collider != top.collider) return false;
      // Every solid, non-ignorable collider between the cast's start and the point other than the
      // top one means the point is not right under it.
      int n = UnityEngine.Physics.RaycastNonAlloc(from, Vector3.down, s_underHits, from.y - at.y, s_groundMask,
          QueryTriggerInteraction.Ignore);
      for (int i = 0; i < n; i++)
      {
        var c = s_underHits[i].collider;
        if (c != null && c != top.collider && !Ignorable(c)) return false;
      }
      if (s_overLogs++ < 3)
        PackBeastsPlugin.Log.LogInfo(
            "Ropes: a rope's point " + depth.ToString("0.00") + " m under the top of " + top.collider.name
            + " (" + LayerMask.LayerToName(top.collider.gameObject.layer) + ") is right under it (its underside "
            + under.distance.ToString("0.00") + " m over the point): the ground is looked for under the point "
            + "(Steady ropes on the ground); before 1.6.8 the point was put on top.");
      return true;
    }

    /// <summary>Starts a hanging rope's points on what's under its ring rather than below it, unless what's
    /// tied to its <paramref name="end"/> is lower than that.</summary>
    internal static void StartOnGround(RopeSim sim, string what, Vector3? end)
    {
      if (sim == null || !sim.Free) return;
      // A rope that reaches no further than its length plus 0.5 m below its ring meets nothing,
      // and its points are left as they are.
      if (!HitSolid(sim.A, Vector3.down, sim.Length() + 0.5f, out RaycastHit hit)) return;
      // When what's tied to the end is more than 5 cm below the surface under the ring, the rope
      // starts straight down so it can reach it.
      if (end.HasValue && end.Value.y < hit.point.y - 0.05f)
      {
        if (s_startLogs++ < 10)
          PackBeastsPlugin.Log.LogInfo(
              "Ropes: " + what + " starts straight down as before: what's tied to it is "
              + (hit.point.y - end.Value.y).ToString("0.00") + " m below "
              + (hit.collider != null ? hit.collider.name : "what's under the ring") + " (Steady ropes on the ground).");
        return;
      }
      int moved = sim.StartAbove(hit.point.y);
      if (moved > 0 && s_startLogs++ < 10)
        PackBeastsPlugin.Log.LogInfo(
            "Ropes: " + what + " (" + TieRings.Format(sim.Length()) + ") starts on "
            + (hit.collider != null
               ? hit.collider.name + " (" + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")"
               : "what's under it")
            + " " + (sim.A.y - hit.point.y).ToString("0.00") + " m under its ring: " + moved + " of its "
            + sim.N + " points would have started under it before 1.6.8 (Steady ropes on the ground).");
    }

    internal const float TwitchMost = 0.12f;
    static int s_twitchLogs;
    static int s_twitchSince;
    static float s_nextTwitchLog;

    /// <summary>Logs a rope point that jumped against its neighbours in one frame (at most every 3 s, 15 lines
    /// in all; the count covers the jumps since the last line).</summary>
    internal static void Watch(RopeSim sim)
    {
      if (sim == null) return;
      int i = sim.Jumped(Time.frameCount, TwitchMost, out float hop, out float floor);
      if (i < 0) return;
      s_twitchSince++;
      // The jump is counted before the limits, so the next line reports every jump since the last
      // line, logged or not.
      if (s_twitchLogs >= 15 || Time.time < s_nextTwitchLog) return;
      s_nextTwitchLog = Time.time + 3f;
      s_twitchLogs++;
      try
      {
        Vector3 p = sim.P[i];
        float near = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
          if (c != null && !c.IsDead()) near = Mathf.Min(near, Vector3.Distance(
              c.transform.position, p));
        PackBeastsPlugin.Log.LogInfo(
            "Ropes: " + sim.What + " twitched where it touches the ground: its point "
            + i + " of " + sim.N + " jumped " + hop.ToString("0.00")
            + " m against its neighbours in one frame, at " + p.ToString("0.0") + ", "
            + Height(p.y - sim.Floor[i]) + " over its floor (the floor there was "
            + Height(floor - p.y, true) + ", now " + Height(sim.Floor[i] - p.y, true)
            + "); under it: " + Under(p)
            + "; rope " + TieRings.Format(sim.Length()) + ", stretched "
            + sim.Stretch().ToString("0.00") + "x, its end "
            + (!sim.Free ? "tied to a ring" : sim.EndPin.HasValue
               ? "held by what's tied to it" : "free")
            + "; nearest creature or player " + (near < 1000 ? near.ToString("0.0") + " m away" : "none")
            + "; " + s_twitchSince + " such jump" + (s_twitchSince == 1 ? "" : "s")
            + " since the last line; Steady ropes on the ground " + (SteadyOn ? "on" : "off")
            + ", Ropes bump into things " + (Bump == null || Bump.Value ? "on" : "off")
            + ", " + (1f / Mathf.Max(0.0001f, Time.deltaTime)).ToString("0") + " frames/s.");
      }
      catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Ropes: logging a twitch failed: " + e.Message); }
      // Reset only once a line is written or failed, so jumps skipped by the 3 s limit carry over.
      s_twitchSince = 0;
    }

    static string Height(float h, bool relative = false)
        => float.IsInfinity(h) || float.IsNaN(h) ? "none found"
           : !relative ? h.ToString("0.00") + " m" : (h >= 0f ? "+" : "") + h.ToString("0.00") + " m from the point";

    /// <summary>What's under a point, for the log: the first four colliders within 6 m below it, top to
    /// bottom, by name and layer and how far from the point</summary>
    static string Under(Vector3 p)
    {
      if (s_groundMask == 0)
        s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
      int n = UnityEngine.Physics.RaycastNonAlloc(p + Vector3.up * 0.4f, Vector3.down, s_underHits, 6f,
          s_groundMask, QueryTriggerInteraction.Ignore);
      if (n <= 0) return "nothing within 6 m";
      // RaycastNonAlloc's hits come in no set order, so they are sorted top to bottom before the
      // first four are taken.
      Array.Sort(s_underHits, 0, n, Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance)));
      var parts = new System.Collections.Generic.List<string>();
      for (int i = 0; i < n && i < 4; i++)
      {
        var c = s_underHits[i].collider;
        if (c == null) continue;
        parts.Add(c.name + " (" + LayerMask.LayerToName(c.gameObject.layer)
            + (c.GetComponentInParent<TieRing>() != null ? ", a Tie-up ring"
               : c.GetComponentInParent<RopePart>() != null ? ", a rope" : "")
            + ") at " + (s_underHits[i].point.y - p.y).ToString("+0.00;-0.00") + " m");
      }
      return string.Join(", ", parts.ToArray());
    }

    static readonly RaycastHit[] s_underHits = new RaycastHit[8];

    /// <summary>Where a player holds a carried rope: their right hand, or their center without one</summary>
    internal static Vector3 HandOf(Player p)
    {
      var v = p.GetComponent<VisEquipment>();
      return (v != null && v.m_rightHand != null) ? v.m_rightHand.position : p.GetCenterPoint();
    }

    /// <summary>The ring whose rope the local player carries, null when none</summary>
    internal static TieRing CarryFrom;

    const float LetGoHold = 0.7f;
    static LineRenderer s_carryLine;
    static int s_carryLogs;
    static readonly Vector3[] s_carryPoints = new Vector3[14];

    /// <summary>Each frame while a rope is carried: drops it when the player dies or teleports, the ring is
    /// gone or the player is too far; holding Use while looking at nothing lets go of it, Shift+E while
    /// looking at nothing lets it hang from its ring; else draws the rope from the ring to the hand.</summary>
    internal static void Tick()
    {
      Player p = Player.m_localPlayer;
      if (CarryFrom == null)
      {
        if (s_carryLine != null) s_carryLine.enabled = false;
        return;
      }
      // CarryFrom is read again here so a ring destroyed since the last frame gives the slipped
      // message.
      if (p == null || p.IsDead() || p.IsTeleporting() || CarryFrom == null || !CarryFrom.IsValidRing)
      {
        Drop(p, CarryFrom == null || !CarryFrom.IsValidRing ? "The rope slipped: its ring is gone" : null);
        return;
      }
      Vector3 ring = CarryFrom.RopePoint;
      Vector3 hand = HandOf(p);
      float span = Vector3.Distance(ring, hand);
      float longest = Longest != null ? Longest.Value : 30f;
      // The rope slips at 3 m past the longest rope, so a short step past the limit doesn't drop
      // it.
      if (span > longest + 3f)
      {
        Drop(p, "The rope slipped back: it's only " + TieRings.Format(longest) + " long");
        return;
      }
      bool use = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
      bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
      // Holding Use for 0.7 s without AltPlace lets go; with AltPlace held the same press is
      // Shift+E instead.
      if (!alt && (ZInput.GetButton("Use") && ZInput.GetButtonPressedTimer("Use") > LetGoHold
                   || ZInput.GetButton("JoyUse") && ZInput.GetButtonPressedTimer("JoyUse") > LetGoHold)
          && p.GetHoverObject() == null && !Leashes.TypingNow())
      {
        CarryLog("you held the use key looking at nothing: let go, the rope is back on its ring");
        Drop(p, "You let go of the rope: it's back on its ring");
        return;
      }
      if (use && alt && p.GetHoverObject() == null && !Leashes.TypingNow())
      {
        // Inside a ward without access the rope is kept in hand and nothing is shown here.
        if (!PrivateArea.CheckAccess(ring, 0f, true, false)) return;
        float length = NewLength(CarryFrom.SetLength, span, true, longest);
        if (CarryFrom.AddRope(new Entry { Strung = false, Point = hand, Length = length }))
        {
          p.Message(MessageHud.MessageType.Center, "The rope hangs from the ring (" + TieRings.Format(length) + ")");
          CarryLog("Shift+E looking at nothing: the rope hangs from its ring (" + TieRings.Format(length) + ")");
        }
        // The rope is dropped whether or not AddRope took it.
        Drop(p, null);
        return;
      }
      if (s_carryLine == null)
      {
        var go = new GameObject("sylero_rope_carry");
        // The line outlives scene loads and is made once, then shown and hidden.
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_carryLine = RopeLook.MakeLine(go.transform);
      }
      // The sag is 8 % of the span, held between 0.15 and 1.5 m; a 10 m span sags 0.8 m at its
      // middle.
      float sag = Mathf.Clamp(span * 0.08f, 0.15f, 1.5f);
      for (int i = 0; i < s_carryPoints.Length; i++)
      {
        float t = (float)i / (s_carryPoints.Length - 1);
        // 4·t·(1−t) is 0 at both ends and 1 at the middle, so the curve leaves both ring and hand
        // and sags the most midway.
        s_carryPoints[i] = Vector3.Lerp(ring, hand, t) + Vector3.down * (4f * sag * t * (1f - t));
      }
      if (Leashes.RopeThickness != null) s_carryLine.widthMultiplier = Leashes.RopeThickness.Value;
      s_carryLine.positionCount = s_carryPoints.Length;
      s_carryLine.SetPositions(s_carryPoints);
      s_carryLine.enabled = true;
    }

    /// <summary>Stops carrying the rope and shows <paramref name="why"/> when there is one</summary>
    internal static void Drop(Player p, string why)
    {
      // Only slip messages are logged here; other reasons are logged by the callers before Drop.
      if (CarryFrom != null && !string.IsNullOrEmpty(why) && why.StartsWith("The rope slipped", StringComparison.Ordinal))
        CarryLog(why.ToLowerInvariant());
      CarryFrom = null;
      if (s_carryLine != null) s_carryLine.enabled = false;
      if (p != null && !string.IsNullOrEmpty(why)) p.Message(MessageHud.MessageType.Center, why);
    }

    internal static void CarryLog(string text)
    {
      if (s_carryLogs++ < 30) PackBeastsPlugin.Log.LogInfo("Ropes: carried rope: " + text + ".");
    }

    internal static bool AltInteract(TieRing ring, Humanoid user)
    {
      Player player = user as Player;
      // Only the local player's own presses are handled; others fall through to the game.
      if (player == null || player != Player.m_localPlayer) return false;
      if (CarryFrom == null)
      {
        // With ropes off, no new rope can be taken, but a rope already carried can still be tied
        // or put back.
        if (On != null && !On.Value) { player.Message(MessageHud.MessageType.Center, "Ropes between rings are off here"); return true; }
        if (!PrivateArea.CheckAccess(ring.transform.position, 0f, true, false)) return true;
        int n = ring.RopeCount;
        if (n >= MaxPerRing)
        {
          player.Message(MessageHud.MessageType.Center, MaxPerRing + " ropes start from this ring already");
          return true;
        }
        CarryFrom = ring;
        if (TipsOn)
        {
          player.Message(MessageHud.MessageType.TopLeft, "You carry a rope from the ring: the tips by the crosshair say what you can do with it");
          CarryLog("taken from a ring (" + ring.RopeCount + " of " + MaxPerRing + " ropes start there); tips by the crosshair on");
        }
        else
        {
          player.Message(MessageHud.MessageType.Center, "You take a rope. $KEY_AltPlace + $KEY_Use on another ring ties it; on an item or a piece, ties that to it; looking at nothing, it lets the rope hang");
          player.Message(MessageHud.MessageType.TopLeft, "Hold $KEY_Use looking at nothing to let go of the rope");
          CarryLog("taken from a ring; Rope tips off, so the message in the middle of the screen says what to do");
        }
        return true;
      }
      if (CarryFrom == ring)
      {
        CarryLog("put back on its ring");
        Drop(player, "Rope put back");
        return true;
      }
      if (!CanTie(ring, out string why, out float length))
      {
        player.Message(MessageHud.MessageType.Center, why);
        CarryLog("not tied to that ring: " + why);
        return true;
      }
      // Access is checked at the ring the rope is tied to; the ring it was taken from was checked
      // when it was taken.
      if (!PrivateArea.CheckAccess(ring.transform.position, 0f, true, false)) return true;
      if (CarryFrom.AddRope(new Entry { Other = ring.Uid, Strung = true, Point = ring.RopePoint, Length = length }))
      {
        player.Message(MessageHud.MessageType.Center, "Rope tied (" + TieRings.Format(length) + ")");
        CarryLog("tied to another ring (" + TieRings.Format(length) + ")");
      }
      Drop(player, null);
      return true;
    }

    static GameObject s_tipFor;
    static bool s_tipHadNothing;
    static float s_tipUntil;
    static string s_tip;
    static TieRing s_tipRing;
    static int s_tipFails;
    static readonly System.Collections.Generic.HashSet<string> s_tipsLogged =
      new System.Collections.Generic.HashSet<string>();

    /// <summary>The tip by the crosshair while carrying a rope, for what the player looks at (kept for a
    /// quarter second while that doesn't change)</summary>
    internal static string CarryTip(Player p)
    {
      var from = CarryFrom;
      if (p == null || from == null) return "";
      GameObject hover = p.GetHoverObject();
      // A tip for nothing is reused only while the player still looks at nothing; s_tipHadNothing
      // keeps a null hover from matching a stale tip.
      if (s_tip != null && hover == s_tipFor && (hover != null || s_tipHadNothing)
          && from == s_tipRing && Time.time < s_tipUntil) return s_tip;
      s_tipFor = hover;
      s_tipHadNothing = hover == null;
      s_tipRing = from;
      s_tipUntil = Time.time + SameSpot;
      string text = TipText(p, from, hover, out string kind);
      s_tip = string.IsNullOrEmpty(text) ? "" : Localize(text);
      // Each kind of tip is logged once, and no more than 8 kinds in all.
      if (s_tip.Length > 0 && s_tipsLogged.Count < 8 && s_tipsLogged.Add(kind))
        PackBeastsPlugin.Log.LogInfo("Ropes: rope tip by the crosshair (" + kind + "): \"" + Plain(s_tip) + "\".");
      return s_tip;
    }

    static string Plain(string s)
        => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\n", " / ");

    /// <summary>What the keys do with a carried rope on <paramref name="hover"/>; <paramref name="kind"/> names
    /// what that is, for the log</summary>
    internal static string TipText(Player p, TieRing from, GameObject hover, out string kind)
    {
      float longest = Longest != null ? Longest.Value : 30f;
      if (hover == null)
      {
        kind = "looking at nothing";
        float length = NewLength(from.SetLength, Vector3.Distance(from.RopePoint, HandOf(p)), true, longest);
        return AltUseKey + " Let the rope hang from its ring (" + TieRings.Format(length) + ")\n"
            + "[<color=yellow><b>$ui_hold $KEY_Use</b></color>] Let go of it (back to its ring)";
      }
      if (hover.GetComponentInParent<TieRing>() != null || hover.GetComponentInParent<RopePart>() != null)
      {
        kind = "a ring or a rope (its own lines)";
        return "";
      }
      if (hover.GetComponentInParent<Character>() != null)
      {
        kind = "a creature";
        return hover.GetComponentInParent<Player>() != null
            ? "<color=#c0c0c0>A rope from a ring doesn't go on players</color>"
            : "<color=#c0c0c0>A rope from a ring doesn't go on creatures (a Leash does)</color>";
      }
      string tip = RopeThings.TipFor(from, hover, out bool ok);
      if (tip == null)
      {
        kind = "something a rope can't take (the ground)";
        return "<color=#c0c0c0>Look away from things to let the rope hang or let go of it</color>";
      }
      kind = ok ? "a thing to tie" : "a thing it can't take";
      return ok ? AltUseKey + " " + tip : "<color=#c0c0c0>" + tip + "</color>";
    }

    /// <summary>The Leash key while carrying a rope from a ring: on a thing a rope can go on, ties the rope to
    /// it as Shift+E does; on anything else the key goes on to a drag. Returns whether the rope took the
    /// key.</summary>
    internal static bool LeashKeyTie(Player p, ZNetView aimed)
    {
      var from = CarryFrom;
      if (from == null || p == null || (LeashKeyTies != null && !LeashKeyTies.Value) || !RopeThings.On) return false;
      var hover = p.GetHoverObject();
      var tie = hover != null ? hover.GetComponentInParent<ZNetView>() : null;
      string what = hover == null ? null : Utils.GetPrefabName(tie != null ? tie.gameObject : hover);
      // Only a valid networked thing that isn't a ring, a rope or a character is one a rope could
      // hang on.
      bool meshes = tie != null && tie.IsValid() && hover.GetComponentInParent<TieRing>() == null
          && hover.GetComponentInParent<RopePart>() == null && hover.GetComponentInParent<Character>() == null;
      string noTie = meshes
          ? RopeThings.Kind(tie.gameObject, out _, out _) : null;
      // A thing of a kind the rope takes can still be too big; then the key drags it instead.
      if (noTie == null && meshes)
      {
        RopeThings.BoundsOf(tie.gameObject, out bool fits);
        if (!fits) noTie = "That can't be tied to a rope";
      }
      if (noTie != null)
      {
        if (s_fallbackLogs++ < 12)
          PackBeastsPlugin.Log.LogInfo("Ropes: the Leash key while you carry a rope from a ring: " + what + " can't hang on a rope (" + noTie.ToLowerInvariant() + "), so the key goes on to a drag, as in 1.6.7.");
        return false;
      }
      // TryTie sends its own message; CarryFrom going null after it means the rope was tied.
      bool tied = hover != null && RopeThings.TryTie(p, hover);
      if (s_keyLogs++ < 12)
        PackBeastsPlugin.Log.LogInfo(
            "Ropes: the Leash key while you carry a rope from a ring: "
            + (what == null ? (aimed != null ? Utils.GetPrefabName(aimed.gameObject)
                + " is further than Shift+E reaches, so it does as before (a drag)" : "you look at nothing a rope could go on, so it does as before")
               : tied ? "on " + what + " it went to your rope (as Shift+E), not to a drag: "
                 + (CarryFrom == null ? "tied" : "not tied, the message says why")
               : "on " + what + ", which isn't a thing for a rope, so it does as before") + ".");
      return tied;
    }

    static int s_keyLogs;
    static int s_fallbackLogs;

    /// <summary>Whether the carried rope can be tied to <paramref name="to"/>, and how long it would be; a
    /// reason when it can't (nothing carried, too far, already joined, or something in the way)</summary>
    internal static bool CanTie(TieRing to, out string why, out float length)
    {
      why = null; length = 0f;
      var from = CarryFrom;
      if (from == null || to == null) { why = "No rope"; return false; }
      float span = Vector3.Distance(from.RopePoint, to.RopePoint);
      float longest = Longest != null ? Longest.Value : 30f;
      // Strung ropes are held to Longest itself, without the 2 m Reach allowance.
      if (span > longest) { why = "Too far for a rope: " + TieRings.Format(span) + " (" + TieRings.Format(longest) + " at most)"; return false; }
      if (Joined(from, to)) { why = "There's a rope between these rings already"; return false; }
      // The check for things in the way runs only with Ropes bump into things on.
      if (Bump == null || Bump.Value) { if (Blocked(from.RopePoint, to.RopePoint)) { why = "Something is in the way of the rope"; return false; } }
      length = NewLength(from.SetLength, span, false, longest);
      return true;
    }

    /// <summary>A solid thing between two points (leaving 0.2 m free at each end)</summary>
    internal static bool Blocked(Vector3 a, Vector3 b)
    {
      Vector3 d = b - a;
      float len = d.magnitude;
      // Under half a metre nothing counts as in the way, so the 0.2 m left free at each end never
      // makes the cast negative.
      if (len < 0.5f) return false;
      Vector3 dir = d / len;
      return HitSolid(a + dir * 0.2f, dir, len - 0.4f, out _);
    }

    /// <summary>Whether a rope already joins these rings, either way round</summary>
    internal static bool Joined(TieRing a, TieRing b)
    {
      if (a == null || b == null) return false;
      foreach (var r in a.RopeList)
        if (r.Strung && RingOf(r, a) == b) return true;
      foreach (var r in b.RopeList)
        if (r.Strung && RingOf(r, b) == a) return true;
      return false;
    }

    /// <summary>Localize a text, or the text itself when that can't be done</summary>
    internal static string Localize(string text)
    {
      try { return Localization.instance != null ? Localization.instance.Localize(text) : text; }
      catch { return text; }
    }

    /// <summary>The rope lines of a ring's hover text: "Put the rope back" on the ring the rope was taken
    /// from, a tie hint or the reason it can't be tied on another ring while carrying, else how many ropes
    /// start from it.</summary>
    internal static string HoverLines(TieRing ring)
    {
      string key = AltUseKey;
      if (CarryFrom == ring) return "\n" + key + " Put the rope back";
      if (CarryFrom != null)
      {
        if (!CanTie(ring, out string why, out float length)) return "\n<color=#c0c0c0>" + why + "</color>";
        return "\n" + key + " Tie the rope here (" + TieRings.Format(length) + ")";
      }
      if (On != null && !On.Value) return "";
      int n = ring.RopeCount;
      return n < MaxPerRing ? "\n" + key + " Put up a rope" + (n > 0 ? " (" + n + " of 4)" : "")
                   : "\n<color=#c0c0c0>" + MaxPerRing + " ropes start from this ring</color>";
    }

    // The tips next to the crosshair while carrying: added behind the game's own hover text
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class CarryTipsPatch
    {
      [HarmonyPostfix]
      private static void AddTips(Hud __instance)
      {
        if (CarryFrom == null || !TipsOn || __instance == null || __instance.m_hoverName == null) return;
        try
        {
          string tip = CarryTip(Player.m_localPlayer);
          if (string.IsNullOrEmpty(tip)) return;
          if (ZInput.IsGamepadActive())
            tip = tip.Replace("[<color=yellow><b><sprite=", "<sprite=").Replace("\"></b></color>]", "\">");
          string text = __instance.m_hoverName.text;
          // The tip goes under the game's own hover text, or alone when that is empty.
          __instance.m_hoverName.text = string.IsNullOrEmpty(text) ? tip : text + "\n" + tip;
        }
        catch (Exception e)
        {
          if (s_tipFails++ < 3) PackBeastsPlugin.Log.LogWarning("Ropes: showing the rope tips failed: " + e.Message);
        }
      }
    }
  }
}
