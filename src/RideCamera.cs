using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PackBeasts
{
	/// <summary>
	/// How far you can zoom the camera out while you ride a creature, so you can see all of a big one.
	///
	/// The game's own camera, while you're not on a ship, is kept within 6 m (or what CameraTweaks'
	/// Max Distance sets), and 6 m on a dragon is about up to your neck. With this on, the scroll
	/// wheel zooms out to 2.5 times the creature's height while you're on one (its seat above its
	/// feet, or its body's height if that is more), never to less than the game's own most and
	/// never to more than the most for ships, if that is set higher than the on-foot one, else 30 m;
	/// on anything other than a creature the camera is as in the game. You scroll out to it yourself: getting on
	/// never moves the camera, and getting off brings it back in smoothly over about half a second,
	/// so it doesn't snap into the player.
	/// </summary>
	internal static class RideCamera
	{
		/// <summary>Off, Auto (2.5 times the creature's height, never less than the game's own most, never more than the most for ships if that is higher, else 30 m), or a number of metres.</summary>
		internal static ConfigEntry<string> Distance;

		/// <summary>Times the creature's height, on Auto: a dragon about 8 m tall, so 20 m, a lox about 6 m, 15 m.</summary>
		internal const float PerHeight = 2.5f;

		/// <summary>Auto's most when CameraTweaks' Max Distance (Boat) isn't set higher, so you can see all of a dragon and more.</summary>
		internal const float Fallback = 30f;

		/// <summary>How long it takes to come back in once you're off.</summary>
		internal const float EaseTime = 0.4f;

		internal static void Bind(ConfigFile cfg)
		{
			Distance = cfg.Bind("6 - Riding", "Camera distance while riding", "Auto",
				"How far out you can zoom the camera (with the scroll wheel) while you ride a creature, so you can see all of a big one. " +
					"Auto: about " + PerHeight.ToString("0.0", CultureInfo.InvariantCulture) + " times the creature's height (its seat above its feet, or its body's height if " +
					"that is more), never less than the game's own most (6 m, or what CameraTweaks' Max Distance sets) and never more than the most for ships " +
					"(CameraTweaks' Max Distance (Boat)) if that is set higher than the on-foot one, else " +
					Fallback.ToString("0", CultureInfo.InvariantCulture) + " m: a dragon about 8 m tall gives about 20 m, a lox about 6 m. A number: that many " +
					"metres on every creature (1 to 100). 0: the game's own, as in PackBeasts 1.7.4. You scroll out to it yourself: getting on never moves the " +
					"camera, and getting off brings it back in smoothly. The log says the distance used for each creature. Changes right away.");
			// A new setting may give a different distance for the same creature, so the logged
			// pairs, the one warning and the held creature are all cleared, and the next frame
			// works the distance out again.
			Distance.SettingChanged += (s, a) => { s_told.Clear(); s_badTold = false; s_mount = null; };
		}

		/// <summary>The distance from the config: NaN for Auto and for anything unreadable (then <paramref name="bad"/> is set), 0 for zero or less, else it clamped to [1, 100].</summary>
		internal static float Parse(string text, out bool bad)
		{
			bad = false;
			// An empty setting counts as Auto, not as unreadable, so it gives no warning.
			var t = (text ?? "").Trim();
			if (t.Length == 0 || string.Equals(t, "Auto", StringComparison.OrdinalIgnoreCase))
				return float.NaN;
			float v;
			// A comma is read as a decimal point, so "12,5" gives 12.5 whatever the system's
			// culture.
			if (float.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v))
				return v <= 0f ? 0f : Mathf.Clamp(v, 1f, 100f);
			bad = true;
			return float.NaN;
		}

		/// <summary>What a creature's camera is told: the game's own on zero, the number the player set as it is, Auto from the creature's height, never less than the game's own on foot most and never more than the most for the ships if that is set higher than the on-foot one, else 30 m. <paramref name="why"/> is said in the log.</summary>
		internal static float For(float setting, float gameMax, float boatMax, float height, out string why)
		{
			if (setting == 0f)
			{
				why = "the game's own (Camera distance while riding 0)";
				return gameMax;
			}
			if (!float.IsNaN(setting))
			{
				why = "Camera distance while riding " + setting.ToString("0.#", CultureInfo.InvariantCulture);
				return setting;
			}
			// The ships' most is the ceiling only when it is higher than the on-foot one;
			// otherwise it would hold Auto below what you can reach on foot, so 30 m is used.
			float ceiling = boatMax > gameMax ? boatMax : Fallback;
			float auto = PerHeight * Math.Max(0f, height);
			// The floor wins over the ceiling: with a game most of 40 m and the 30 m fallback, the
			// result is 40 m.
			var d = Math.Max(gameMax, Math.Min(auto, ceiling));
			why = string.Format(CultureInfo.InvariantCulture, "Auto: {0:0.0} x its height {1:0.0} m = {2:0.0} m, at least the game's {3:0.0} m, at most {4:0.0} m ({5})",
				PerHeight, height, auto, gameMax, ceiling, boatMax > gameMax ? "the most for ships, CameraTweaks' Max Distance (Boat)" : "the ships' most isn't set higher, so " + Fallback.ToString("0", CultureInfo.InvariantCulture));
			return d;
		}

		/// <summary>One frame of the camera towards its target distance: it jumps out at once (the player scrolls out to it), and eases back in over about half a second.</summary>
		internal static float Ease(float target, float distance, float dt)
		{
			// Going out is never eased: when the camera is at or inside the target, the target is
			// the limit at once and the scroll wheel moves the camera.
			if (distance <= target)
				return target;
			if (dt <= 0f)
				return distance;
			// Exponential approach: with dt 0.016 s each frame keeps about 96% of the excess, so
			// 20 m over a 6 m target is about 7 m after 0.4 s and about 1.4 m after 0.8 s.
			return target + (distance - target) * Mathf.Exp(-dt / EaseTime);
		}

		private static Character s_mount;
		/// <summary>
		/// Below zero means no distance is held for the current creature, so the next frame on one
		/// works it out again.
		/// </summary>
		private static float s_mountMax = -1f;
		private static bool s_badTold;
		private static bool s_failed;
		/// <summary>
		/// Keyed by creature and distance, so each pair is logged once and a changed distance is
		/// logged again.
		/// </summary>
		private static readonly HashSet<string> s_told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The metres from the creature's feet to its saddle (or body, if that is more, in case the seat is low on a long one): UpdateRider puts the player at the attach point's height plus its capsule, so this is where the player's camera target is.</summary>
		internal static float HeightOf(Character mount, Sadle sadle)
		{
			float saddle = 0f;
			var seat = sadle != null ? sadle.m_attachPoint : null;
			if (seat != null)
				saddle = seat.position.y - mount.transform.position.y;
			float body = 0f;
			var col = mount.GetComponent<CapsuleCollider>();
			if (col != null)
				body = (col.direction == 1 ? Math.Max(col.height, 2f * col.radius) : 2f * col.radius) * Mathf.Abs(mount.transform.lossyScale.y);
			return Math.Max(saddle, body);
		}

		// Raised while the player is on a creature (distance held at its target, the ease over), put back
		// after the game's own UpdateCamera is done, so an exception in the ease or the target can't hold
		// the camera out. The game keeps the camera within 6 m while you're not on a ship (CameraTweaks'
		// Max Distance sets how far out you can scroll), so you can't see all a big dragon from above its
		// neck: raise it, and zoom back in when you're off.
		[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
		[HarmonyPrefix]
		private static void Before(GameCamera __instance, float ___m_distance, ref float __state)
		{
			// Below zero tells the finalizer that nothing was raised, so it puts nothing back.
			__state = -1f;
			try
			{
				var player = Player.m_localPlayer;
				if (player == null || Distance == null)
					return;
				// On a ship the game already uses the ships' most, so the camera is left as it is.
				if (player.IsAttachedToShip())
					return;

				var gameMax = __instance.m_maxDistance;
				var target = gameMax;
				var sadle = player.GetDoodadController() as Sadle;
				var mount = sadle != null ? sadle.GetCharacter() : null;
				if (mount != null)
				{
					// The distance is worked out once for each creature mounted, not each frame;
					// clearing the saved creature makes it be worked out again.
					if (!ReferenceEquals(mount, s_mount) || s_mountMax < 0f)
					{
						s_mount = mount;
						bool bad;
						var setting = Parse(Distance.Value, out bad);
						if (bad && !s_badTold)
						{
							s_badTold = true;
							PackBeastsPlugin.Log.LogWarning("Camera distance while riding: \"" + Distance.Value + "\" isn't Auto, 0 or a number of metres, so Auto is used.");
						}
						var height = HeightOf(mount, sadle);
						string why;
						s_mountMax = For(setting, gameMax, __instance.m_maxDistanceBoat, height, out why);
						var prefab = Utils.GetPrefabName(mount.gameObject);
						// No more than 60 lines are logged in a session, however many creatures or
						// settings are tried.
						if (s_told.Count < 60 && s_told.Add(prefab + "/" + s_mountMax.ToString("0.0", CultureInfo.InvariantCulture)))
							FileLog.Info(PackBeastsPlugin.Log, string.Format(CultureInfo.InvariantCulture,
								"Camera while riding: on the {0} you can zoom out to {1:0.0} m ({2}); the game's own most is {3:0.0} m, the ships' {4:0.0} m.",
								prefab, s_mountMax, why, gameMax, __instance.m_maxDistanceBoat));
					}
					// The floor at zero keeps an unset value below zero from reaching the ease as
					// a negative target.
					target = Math.Max(s_mountMax, 0f);
				}
				else
				{
					// Off a creature the target is the game's own most, and the ease below brings
					// the camera back in from its ridden distance.
					s_mount = null;
					s_mountMax = -1f;
				}

				var next = Ease(target, ___m_distance, Time.deltaTime);
				// When the eased value is already the game's own there is nothing to put back, so
				// the field is left untouched and no state is handed on.
				if (Mathf.Abs(next - gameMax) < 0.001f)
					return;
				// The game's value is saved before it is changed, so the finalizer puts back the
				// value from before this frame.
				__state = gameMax;
				__instance.m_maxDistance = next;
			}
			catch (Exception e)
			{
				if (!s_failed)
				{
					s_failed = true;
					PackBeastsPlugin.Log.LogWarning("Camera distance while riding failed (reported once), so the camera is as in the game: " + e.Message);
				}
			}
		}

		[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
		[HarmonyFinalizer]
		private static void After(GameCamera __instance, float __state)
		{
			if (__state >= 0f && __instance != null)
				__instance.m_maxDistance = __state;
		}
	}
}
