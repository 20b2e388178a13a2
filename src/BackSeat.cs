using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace PackBeasts
{
    internal static class BackSeat
    {
        internal static ConfigEntry<bool> Steady;

        internal const float NeckAlong = 0.5f;              // where on its neck a dragon's back seat goes
        internal const float BakeWide = 0.2f;              // how far sideways from the point you count
        internal const float BakeMost = 3f;                 // none higher than that above the point
        internal const float BakeShare = 0.8f;              // 80% of the way up the sorted heights
        internal const float BakeAboveGuess = 0.5f;        // and at most this much above the old guess of it

        private static int s_onLines;
        internal const int OnMost = 40;             // one line each time you get on, most 40 in all
        internal const float WatchMinute = 60f;  // measure the seat for this long before naming what it did
        internal const int WatchMost = 60;        // most measurements a session
        private static int s_watchSaid;               // the measurements named so far
        /// <summary>
        /// Compared by reference only, to tell when the rider moves to another handle.
        /// </summary>
        private static object s_watchOn;                    // the handle the last frame was read on
        private static float s_watchFrom;                   // when the measurement that began there began
        private static float s_watchDist;                   // how far you moved during it
        private static UnityEngine.Vector3 s_watchLast;               // and the last place you were in it
        private static readonly HashSet<string> s_told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Over the measured minute: how far the spot, the seat and the camera moved, and how far the seat
        // and the camera ended from what they follow at their worst.
        private static readonly HeadSeat.Range s_spot = new HeadSeat.Range();
        private static readonly HeadSeat.Range s_seat = new HeadSeat.Range();
        private static int s_cams;
        private static float s_gapMax;
        private static float s_camGapMax;
        private static readonly HeadSeat.Range s_cam = new HeadSeat.Range();

        internal static void Bind(ConfigFile cfg)
        {
            Steady = cfg.Bind("5 - Riding handle", "Steady seat on the back",
                true, "On a creature's back or shoulders with a riding handle, you move with its back exactly, every frame, so you never sink into it or float off it as it bobs with wing beats or steps, and the camera takes the bobbing out instead (see Steady camera on a head, which counts for back seats too). A back seat that would be on a creature's neck (the dragon's) goes on its back behind where the neck starts, between the wings, as high as the top of its back there (measured from its body when you get on, if the game lets it be read). Seat height still moves you up or down on top of that, live. Head seats (a troll's) go by Steady seat. The log names the bone your seat is on each time you get on, and once a minute while you ride says how much the spot under you, your seat and the camera bobbed (Seat watch lines). Changes when you next get on. Off: on a back or shoulders your seat follows the bone under it, smoothed side to side, as in PackBeasts 1.7.4.");
            // Clears the notes already logged and rebuilds every handle, so the new setting and
            // its notes take effect on the next ride.
            Steady.SettingChanged += delegate { s_told.Clear(); RidingHandle.RebuildAll(); };
        }
        internal static bool On => Steady != null && Steady.Value;
        /// <summary>
        /// Only 's' and 'u' spots copy the creature's motion; 'h', a head seat, is not one of them.
        /// </summary>
        internal static bool Kind(char kind) => kind == 's' || kind == 'u';       // a spot that copies the creature's motion

        // Where your seat is: the spot, plus the offset turned by the creature's facing.
        internal static Vector3 OnSpot(Vector3 spot, Quaternion facing, Vector3 off) => spot + facing * off;

        internal static bool IsNeck(string name)
        {
            return name != null && name.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The names run from the seat's bone up towards the root. When the first two are neck bones, the
        // last of the neck bones in that run is the neck's root; true when there is a bone above it.
        internal static bool PastNeckRoot(IList<string> names, out int root)
        {
            root = -1;
            // Requires two neck bones in a row, so a single bone with "neck" in its name doesn't
            // count as a neck.
            if (names == null || names.Count < 2 || !IsNeck(names[0]) || !IsNeck(names[1])) return false;
            int i = 1;                                  // the last of the neck's own bones
            while (i + 1 < names.Count && IsNeck(names[i + 1])) i++;
            root = i;
            return i + 1 < names.Count;
        }

        // The same spot, moved onto the back bone behind the neck: where the neck leaves the back, as high
        // as the top of the back there. Null where the bones say there is no neck there.
        internal static HandleSpots.Spot BehindNeck(Transform root, HandleSpots.Spot spot, out string note)
        {
            note = null;
            if (!On || spot == null || spot.Kind != 's' || spot.SeatBone == null || root == null) return null;
            var names = new List<string>();
            var bones = new List<Transform>();
            // Walks from the seat bone up to the root but not past it, so the names run seat bone
            // first. The root itself is never added.
            for (Transform t = spot.SeatBone; t != null && t != root; t = t.parent) { names.Add(t.name); bones.Add(t); }
            if (!PastNeckRoot(names, out int nn)) return null;
            // PastNeckRoot guarantees a bone after the neck root, so nn + 1 is always a valid
            // index here.
            Transform neck = bones[nn], after = bones[nn + 1];
            Vector3 at0 = root.InverseTransformPoint(after.position), n0 = root.InverseTransformPoint(neck.position);
            Vector3 at = Vector3.Lerp(at0, n0, NeckAlong);          // a NeckAlong of the way along the neck
            // If the neck root and the bone after it sit on the same point, there is no direction
            // to take, so up stands in to avoid normalizing a zero vector.
            Vector3 along = (n0 - at0).sqrMagnitude > 1e-6f ? (n0 - at0).normalized : Vector3.up;
            // Removes the part of world up that lies along the neck, so the height is measured
            // square to it. With a level neck along +z, up stays (0,1,0).
            Vector3 up = Vector3.up - along * Vector3.Dot(Vector3.up, along);     // its height: up, square to the neck
            // When the neck runs nearly straight up, world up has little left once the part along
            // the neck is removed, so back is used instead to give a usable height direction.
            if (up.magnitude < 0.3f) up = Vector3.back - along * Vector3.Dot(Vector3.back, along);
            up = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
            float top = Thickness(root, at, up, out string howTop);               // the top of the back above that
            var point = at + up * top;
            var moved = new HandleSpots.Spot { Kind = spot.Kind, Pose = spot.Pose,
                HalfWidth = spot.HalfWidth, GripHeight = spot.GripHeight,
                Measured = spot.Measured, FromBones = spot.FromBones, Metric = spot.Metric, Report = spot.Report,
                SeatBone = after, GripBone = after, SeatRoot = point };
            // The seat is stored in the back bone's own coordinates, so it rides along with that
            // bone as it moves rather than staying fixed to the root.
            moved.SeatLocal = after.InverseTransformPoint(root.TransformPoint(point));
            // The grip sits a quarter metre ahead of the seat along the root's z axis.
            moved.GripLocal = after.InverseTransformPoint(root.TransformPoint(point + new Vector3(0, 0, 0.25f)));
            // Holds the root's facing relative to the back bone, so the grip turns with the
            // creature and not with the bone's own tilt.
            moved.GripRot = Quaternion.Inverse(after.rotation) * root.rotation;
            // The neck again, in the back bone's own coordinates.
            moved.NeckBase = after.InverseTransformPoint(root.TransformPoint(at));
            moved.NeckUp = after.InverseTransformDirection(root.TransformDirection(up));
            moved.NeckOut = top;
            moved.NeckHow = howTop;
            note = string.Format(CultureInfo.InvariantCulture,
                "moved from {0} (on its neck) onto {1}, where the neck starts: half way from {1} to {2}, {3:0.00} m out to the top of its back ({4})",
                spot.SeatBone.name, after.name, neck.name, top, howTop);
            return moved;
        }

        // How far up a creature's back is past the point: the highest point of its skin right above it where
        // that can be read and is under BakeMost, else half its body capsule's radius where it has one, else
        // a guess.
        private static float Thickness(Transform root, Vector3 point, Vector3 up, out string how)
        {
            // Any failure while reading the skin falls back to the capsule or the guess, so
            // getting on never fails over this.
            try
            {
                var skin = HandleSpots.SkinPoints(root);
                float top = float.NaN;
                foreach (var p in skin)
                {
                    var d = p - point;
                    float along = Vector3.Dot(d, up);
                    // Only skin above the point counts, so points on the belly side never set the
                    // top.
                    if (along <= 0f) continue;                  // under the point
                    if ((d - up * along).sqrMagnitude > BakeWide * BakeWide) continue;    // too far to the side
                    if (float.IsNaN(top) || along > top) top = along;
                }
                // A top at or above BakeMost falls through to the capsule or the guess, the same
                // as when nothing was found.
                if (!float.IsNaN(top) && top < BakeMost) { how = "its skin"; return top; }
            }
            catch (Exception e) { PackBeastsPlugin.Log.LogDebug("Seat: reading the body's shape failed: " + e.Message); }
            var body = root.GetComponent<CapsuleCollider>();
            // Half the capsule radius, held between 0.15 and 1 m. A radius of 0.8 gives 0.4; a
            // radius of 4 gives 1. With no capsule the height is 0.3 m.
            float guess = body != null ? Mathf.Clamp(body.radius * 0.5f, 0.15f, 1f) : 0.3f;
            how = body != null ? "half its body capsule's radius, as its skin can't be read" : "a guess, as its skin can't be read";
            return guess;
        }

        // How far the skin is above the point, along up: of the points within BakeWide of that line and
        // above it by at most BakeMost, the height BakeShare of the way up their sorted heights. NaN where
        // none count.
        internal static float TopAlong(IList<Vector3> points, Vector3 point, Vector3 up, out int n)
        {
            n = 0;
            // A zero up has no direction to measure along, so nothing counts and the result is
            // NaN.
            if (points == null || up.sqrMagnitude < 1e-8f) return float.NaN;
            up = up.normalized;
            var heights = new List<float>();
            foreach (var p in points)
            {
                var d = p - point;
                float along = Vector3.Dot(d, up);
                if (along <= 0f || along > BakeMost) continue;                         // under the point, or too high
                if ((d - up * along).sqrMagnitude > BakeWide * BakeWide) continue;     // too far to the side
                heights.Add(along);
            }
            n = heights.Count;
            if (n == 0) return float.NaN;
            heights.Sort();
            // Picks the value BakeShare of the way up the sorted heights, not the highest, so a
            // few stray high vertices don't set the top. With 11 heights it takes index floor(0.8
            // * 10) = 8, the ninth lowest; with 1 height it takes index 0.
            return heights[(int)Math.Floor(BakeShare * (n - 1))];
        }

        // The height, held to at most BakeAboveGuess over the guess; capped says whether it was.
        internal static float Capped(float top, float guess, out bool capped)
        {
            // A NaN top is never capped and passes through as NaN. With a guess of 0.4, a top of
            // 1.2 comes back as 0.9.
            capped = !float.IsNaN(top) && top > guess + BakeAboveGuess;
            return capped ? guess + BakeAboveGuess : top;
        }

        // Every skinned vertex of the visible creature, posed, in world space. Meshes under a transform
        // named "anwo_" are not the creature's body: not counted.
        internal static List<Vector3> Baked(Transform root, out string why)
        {
            var pts = new List<Vector3>();
            why = "";
            Mesh mesh = null;
            int tried = 0, empty = 0;
            try
            {
                // One mesh is reused for every renderer and destroyed in finally, so a failure
                // part way through doesn't leave it behind.
                mesh = new Mesh();
                foreach (var sk in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (sk == null || !sk.enabled || sk.sharedMesh == null) continue;
                    bool notBody = false;                                // anwo_: not the creature
                    for (Transform t = sk.transform; t != null && t != root; t = t.parent)
                        if (t.name.StartsWith("anwo_", StringComparison.Ordinal)) { notBody = true; break; }
                    if (notBody) continue;
                    tried++;
                    try
                    {
                        // The bake uses the renderer's scale, so its vertices are placed with
                        // position and rotation only; a scale of one keeps that scale from being
                        // applied twice.
                        sk.BakeMesh(mesh, true);                        // posed, in this one's own coordinates
                        var vs = mesh.vertices;
                        if (vs == null || vs.Length == 0) { empty++; continue; }
                        var m = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                        foreach (var v in vs) pts.Add(m.MultiplyPoint3x4(v));
                    }
                    catch (Exception e) { empty++; why = e.GetType().Name + ": " + e.Message; }
                }
            }
            catch (Exception e) { why = e.GetType().Name + ": " + e.Message; }
            finally { if (mesh != null) UnityEngine.Object.Destroy(mesh); }
            // An exception message is kept over the count summary. Why is only filled in when no
            // points came back.
            if (pts.Count == 0 && why.Length == 0)
                why = tried == 0 ? "no skinned mesh" : empty + " of " + tried + " mesh(es) baked empty";
            return pts;
        }

        // One line each time you get on, so the seat's height can be set: which bone your seat is on, how
        // far above its feet that ended up, and how it moves with the creature. Most OnMost in all.
        internal static void TellOn(string prefab, HandleSpot want, HandleSpots.Spot spot, float seatUp,
            string moved, bool steady, string height)
        {
            // The count goes up before logging, so at most OnMost lines are ever written this
            // session, even if a later step throws.
            if (spot == null || s_onLines >= OnMost) return;
            s_onLines++;
            float camTake = HeadSeat.SteadyCamera != null ? HeadSeat.SteadyCamera.Value : 0f;
            float dialled = RidingHandles.SeatUp != null ? RidingHandles.SeatUp.Value : 0f;
            string how = spot.Kind == 'h'
                ? "a head seat (Steady seat " + (HeadSeat.Steady != null && HeadSeat.Steady.Value ? "on" : "off") + ")"
                : steady
                    ? string.Format(CultureInfo.InvariantCulture,
                        "Steady seat on the back on: you move with the spot on its bone exactly, every frame; the camera {0}; Seat height {1:0.00} m is added on top, live",
                        !HeadCamera.Ready ? "follows you exactly (it couldn't be steadied: see the start of the log)"
                            : camTake > 0f ? "follows a steadied copy of your seat (Steady camera on a head " + camTake.ToString("0.0#", CultureInfo.InvariantCulture) + " s)"
                            : "follows you exactly (Steady camera on a head 0)",
                        dialled)
                    : "Steady seat on the back off: it follows the bone, smoothed side to side, as in 1.7.4";
            if (!string.IsNullOrEmpty(height)) moved = string.IsNullOrEmpty(moved) ? height : moved + "; " + height;
            FileLog.Info(PackBeastsPlugin.Log, string.Format(CultureInfo.InvariantCulture,
                "Seat: you got on the {0} ({1}): your seat is on its {2} bone, {3:0.00} m above its feet{4}; {5}.",
                prefab, HeadSeat.SpotWord(want), spot.SeatBone != null ? spot.SeatBone.name : "?",
                seatUp, string.IsNullOrEmpty(moved) ? "" : " (" + moved + ")", how));
        }

        internal static void TellMoved(string prefab, string note)
        {
            // Logs once per prefab, ignoring case, and for at most 64 prefabs. The set is cleared
            // when Steady changes, so the note comes again.
            if (string.IsNullOrEmpty(note) || s_told.Count >= 64 || !s_told.Add(prefab)) return;
            PackBeastsPlugin.Log.LogInfo("Seat: on the " + prefab + " a back seat stays behind where the neck starts (Steady seat on the back): " + note + ".");
        }

        // Once a minute while you ride one: how far the spot under you, your seat and the camera bobbed,
        // over that minute.
        internal static void Watch(object h, Transform root, string prefab, HandleSpots.Spot spot,
            Vector3 bone, Vector3 seat, bool camOn, Vector3 cam)
        {
            if (root == null || spot == null || s_watchSaid >= WatchMost) return;
            float now = Time.time;
            // A new handle starts a new measurement. That first frame is not measured because
            // there is no earlier position to step from.
            if (!ReferenceEquals(h, s_watchOn)) { s_watchOn = h; Restart(root, now); return; }
            float step = Vector3.Distance(root.position, s_watchLast);
            s_watchLast = root.position;
            // A step over 5 m in one frame is taken as a teleport, not riding, so it would spoil
            // both the speed and the spans; the minute starts over.
            if (step > 5f) { Restart(root, now); return; }  // a jump in place: start over
            s_watchDist += step;
            s_spot.Add(bone); s_seat.Add(seat);
            s_gapMax = Mathf.Max(s_gapMax, (seat - bone).magnitude);
            if (camOn) { s_cam.Add(cam); s_cams++; s_camGapMax = Mathf.Max(s_camGapMax, (cam - seat).magnitude); }
            float span = now - s_watchFrom;
            // Keeps gathering until WatchMinute has passed since Restart; only then is a line
            // written.
            if (span < WatchMinute) return;
            s_watchSaid++;
            // Spans are reported in cm. The camera span is only used when s_cams > 0, because
            // otherwise its Min and Max are still at their reset values.
            var spr = s_spot.Span * 100f; var ssp = s_seat.Span * 100f; var csp = s_cam.Span * 100f;
            PackBeastsPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Seat watch: riding the {0} on its {1} (your seat is on its {2} bone, Steady seat on the back on), the last {3:0} s at {4:0.0} m/s: the spot under you bobbed {5:0} cm up and down, {6:0} cm side to side and {7:0} cm forward and back; your seat moved {8:0}, {9:0} and {10:0} cm and was at most {11:0} cm from the spot; the camera {12}{13}.",
                prefab, HeadSeat.SpotWord(RidingHandles.SpotFor(prefab)), spot.SeatBone != null ? spot.SeatBone.name : "?",
                span, s_watchDist / Mathf.Max(0.01f, span),
                spr.y, spr.x, spr.z, ssp.y, ssp.x, ssp.z, s_gapMax * 100f,
                s_cams > 0
                    ? string.Format(CultureInfo.InvariantCulture, "(a steadied copy of your seat) moved {0:0}, {1:0} and {2:0} cm and was at most {3:0} cm from your seat{4}",
                        csp.y, csp.x, csp.z, s_camGapMax * 100f, HeadCamera.FirstPersonNote())
                    : "followed you exactly (Steady camera on a head 0, or it couldn't be steadied)",
                s_watchSaid >= WatchMost ? " (No more of these this session.)" : ""));
            // After each line, the next minute starts fresh from this frame.
            Restart(root, now);
        }

        private static void Restart(Transform root, float now)
        {
            s_watchFrom = now; s_watchDist = 0f; s_watchLast = root.position;
            // Min starts at the largest float and Max at the smallest, so the first Add sets both.
            s_spot.Min = s_seat.Min = s_cam.Min = Vector3.one * float.MaxValue;
            s_spot.Max = s_seat.Max = s_cam.Max = Vector3.one * float.MinValue;
            s_cams = 0; s_gapMax = s_camGapMax = 0f; HeadCamera.ResetCounts();
        }
    }
}
