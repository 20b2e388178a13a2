using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PackBeasts
{
	/// <summary>
	/// The key hints on screen while you're riding a creature: your mouse moves, jump (or fly up and
	/// down on a winged one), auto-run and wait if they're on, the saddlebags' key, getting off, and
	/// rows for your ability keys.
	///
	/// It's on under Riding ("Show key hints while riding") with Actions on, and follows the game's own
	/// "Show key hints" setting; it shows nothing on a gamepad or while the inventory, a menu, chat or
	/// the pause screen is up.
	///
	/// The prompt is built from copies of the game's combat hints' keyboard prompts. If they can't be
	/// found or anything fails, the hints are turned off for the session (reported once): the riding
	/// itself is unaffected.
	/// </summary>
	internal static class RideHints
	{
		/// <summary>How many ability keys go on one row.</summary>
		internal const int PerRow = 5;

		/// <summary>The hints' own field, on KeyHints, for whether they're on at all.</summary>
		private static readonly AccessTools.FieldRef<KeyHints, bool> HintsEnabled = AccessTools.FieldRefAccess<KeyHints, bool>("m_keyHintsEnabled");

		/// <summary>One row's height.</summary>
		private const float RowStep = 44f;

		/// <summary>
		/// One prompt object, for the KeyHints it was built under; its text is rebuilt only when
		/// the rows' key changes.
		/// </summary>
		private static GameObject s_root;
		private static KeyHints s_for;
		private static string s_shown;
		private static List<List<KeyValuePair<string, string>>> s_rows;
		private static string s_rowsKey;
		private static float s_nextLook;
		private static bool s_broken;

		/// <summary>After KeyHints' own UpdateHints each frame: decide whether to show ours, and build, show or hide it.</summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(KeyHints), "UpdateHints")]
		private static void Show(KeyHints __instance)
		{
			if (s_broken)
				return;
			try
			{
				var sadle = MountNow(__instance);
				if (sadle == null)
				{
					Hide();
					// Clearing the rows makes them be worked out again at once on the next mount.
					s_rows = null;
					return;
				}
				if (s_rows == null || Time.time >= s_nextLook)
				{
					// The rows are looked at again twice a second, not each frame, so a changed
					// setting or bag state shows within half a second.
					s_nextLook = Time.time + 0.5f;
					s_rows = Rows(sadle);
					// Each row's labels and keys are joined into one string, so a rebuild happens
					// only when something shown has changed.
					s_rowsKey = s_rows == null
						? null
						: string.Join("|", s_rows.Select(r => string.Join(";", r.Select(p => p.Key + "=" + p.Value).ToArray())).ToArray());
				}
				if (s_rows == null || s_rows.Count == 0)
				{
					Hide();
					return;
				}
				// A different KeyHints means a new HUD, and the old copies belong to the old one.
				if (s_root == null || s_for != __instance || s_rowsKey != s_shown)
					Build(__instance, s_rows, s_rowsKey);
				if (s_root != null && !s_root.activeSelf)
					s_root.SetActive(true);
			}
			catch (Exception e)
			{
				// After one failure nothing more runs for the session, so an error in the hints
				// can't repeat every frame.
				s_broken = true;
				Hide();
				PackBeastsPlugin.Log.LogWarning("Riding key hints turned off for this session: " + e.Message);
			}
		}

		/// <summary>The sadle, if these hints are wanted right now, else null.</summary>
		private static Sadle MountNow(KeyHints kh)
		{
			if (Riding.KeyHintsOn == null || !Riding.KeyHintsOn.Value)
				return null;
			if (Riding.Actions == null || !Riding.Actions.Value)
				return null;
			var player = Player.m_localPlayer;
			var sadle = player != null && !player.IsDead() ? player.GetDoodadController() as Sadle : null;
			if (sadle == null)
				return null;
			if (!HintsEnabled(kh) || ZInput.IsGamepadActive())
				return null;
			if (InventoryGui.IsVisible() || Game.IsPaused() || Menu.IsVisible())
				return null;
			if (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible())
				return null;
			return sadle;
		}

		/// <summary>The rows the hints show while you ride: the mouse moves first, then jump (or fly up and down), auto-run, wait, the saddlebags and get off, then the ability keys a few to a row.</summary>
		internal static List<List<KeyValuePair<string, string>>> Rows(Sadle sadle)
		{
			var mount = sadle.GetCharacter();
			if (mount == null)
				return null;
			var ai = mount.GetBaseAI();
			var flyUpDown = Riding.FlyUpDown != null && Riding.FlyUpDown.Value && ai != null && (mount.IsFlying() || ai.m_randomFly);
			var keys = new List<KeyValuePair<string, string>>();
			var humanoid = mount is Humanoid;
			// With mouse abilities they take the mouse buttons and the ability rows are left out
			// below; at most three mouse buttons have names here.
			var mouseCount = humanoid ? Riding.MouseAbilities(mount) : 0;
			if (mouseCount > 0)
			{
				// The creature's abilities on the mouse buttons, in order.
				var names = Abilities.Names(Abilities.For(mount).Select(a => Riding.NameOf(a.Key)).ToList(), Utils.GetPrefabName(mount.gameObject));
				var tokens = new[] { "$KEY_Attack", "$KEY_Block", "$KEY_SecondaryAttack" };
				for (var i = 0; i < mouseCount; i++)
					keys.Add(Pair(names[i], Key(tokens[i])));
			}
			else if (humanoid && Riding.ThreeButtons(mount))
			{
				// The creature's three mouse attacks.
				var names = Abilities.Names(Riding.MouseAttacks(mount).Select(Riding.NameOf).ToList(), Utils.GetPrefabName(mount.gameObject));
				keys.Add(Pair(names[0], Key("$KEY_Attack")));
				keys.Add(Pair(names[1], Key("$KEY_Block")));
				keys.Add(Pair(names[2], Key("$KEY_SecondaryAttack")));
			}
			else if (humanoid)
			{
				keys.Add(Pair("Attack", Key("$KEY_Attack")));
				keys.Add(Pair("Heavy attack", Key("$KEY_Block")));
			}
			if (flyUpDown)
			{
				// A winged one flies up on jump and down on crouch.
				keys.Add(Pair("Fly up", Key("$KEY_Jump")));
				keys.Add(Pair("Fly down", Key("$KEY_Crouch")));
			}
			else
				keys.Add(Pair("Jump", Key("$KEY_Jump")));
			if (HoldForward.On != null && HoldForward.On.Value)
			{
				var auto = AutoRunKey();
				if (auto.Length > 0)
					keys.Add(Pair("Auto-run", auto));
			}
			if (Riding.WaitKeyOption != null && Riding.WaitKeyOption.Value.MainKey != KeyCode.None)
				keys.Add(Pair("Wait", TameControls.KeyText(Riding.WaitKeyOption.Value)));
			if (PackBeastsPlugin.OpenKey != null && PackBeastsPlugin.OpenKey.Value.MainKey != KeyCode.None && PackBeastsPlugin.CanUseBags(mount, out _, out _))
				keys.Add(Pair(PackBeastsPlugin.BagName.Value, TameControls.KeyText(PackBeastsPlugin.OpenKey.Value)));
			// A winged one uses crouch to fly down, so getting off is on the use key.
			keys.Add(Pair("Get off", flyUpDown ? Key("$KEY_Use") : Key("$KEY_Crouch")));
			var abilities = new List<KeyValuePair<string, string>>();
			if (humanoid && mouseCount == 0 && Riding.AbilityKeys != null && Riding.AbilityKeys.Value)
			{
				var buttons = Abilities.For(mount);
				var names = Abilities.Names(buttons.Select(a => Riding.NameOf(a.Key)).ToList(), Utils.GetPrefabName(mount.gameObject));
				for (var i = 0; i < buttons.Count; i++)
					abilities.Add(Pair(names[i], Abilities.KeyName(i)));
			}
			return Layout(keys, abilities, PerRow);
		}

		/// <summary>The keys row, then the ability rows, a few to a row.</summary>
		internal static List<List<T>> Layout<T>(List<T> keys, List<T> abilities, int perRow)
		{
			var rows = new List<List<T>>();
			if (keys.Count > 0)
				rows.Add(new List<T>(keys));
			// With 5 to a row, 12 abilities give rows of 5, 5 and 2 above the keys row.
			for (var i = 0; i < abilities.Count; i += perRow)
				rows.Add(abilities.Skip(i).Take(perRow).ToList());
			return rows;
		}

		private static KeyValuePair<string, string> Pair(string label, string key)
		{
			return new KeyValuePair<string, string>(label, key);
		}

		/// <summary>What the game calls the auto-run key, or empty when it can't be got.</summary>
		private static string AutoRunKey()
		{
			try
			{
				var key = Localization.instance != null ? Localization.instance.GetBoundKeyString("AutoRun", true) : null;
				// A key the game can't find may come back with "MISSING" in it, so it is taken as
				// no key and the row is left out.
				return string.IsNullOrEmpty(key) || key.Contains("MISSING") ? "" : key;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>What a key is called, or its own words when that can't be got.</summary>
		private static string Key(string token)
		{
			try
			{
				var text = Localization.instance != null ? Localization.instance.Localize(token) : null;
				if (!string.IsNullOrEmpty(text) && !text.StartsWith("$", StringComparison.Ordinal) && !text.Contains("MISSING"))
					return text;
			}
			catch { }
			// When it can't be localized, "$KEY_Jump" shows as "Jump".
			return token.Replace("$KEY_", "");
		}

		/// <summary>Our prompt, built from the game's own combat prompt's pieces: copies of its keyboard row, one per row, each a row step above the last.</summary>
		private static void Build(KeyHints kh, List<List<KeyValuePair<string, string>>> rows, string key)
		{
			// Everything earlier goes first, so a rebuild never leaves two prompts on screen.
			Destroy();
			var keyboard = kh.m_combatHints != null ? kh.m_combatHints.transform.Find("Keyboard") : null;
			// "PrimaryAttack" by name, but the game's own names could move: the first row with a text and a key bar is an attack prompt either way.
			var proto = keyboard != null ? keyboard.Find("PrimaryAttack") : null;
			if (proto == null && keyboard != null)
				foreach (Transform t in keyboard)
					if (t.Find("Text") != null && FindKey(t) != null) { proto = t; break; }
			// Without a prompt to copy nothing can be built; the exception turns the hints off for
			// the session.
			if (keyboard == null || proto == null)
				throw new Exception("the game's combat hints weren't found");

			s_root = new GameObject("sylero_RideHints", typeof(RectTransform));
			var rootRect = (RectTransform)s_root.transform;
			rootRect.SetParent(kh.transform, false);
			rootRect.anchorMin = Vector2.zero;
			rootRect.anchorMax = Vector2.one;
			// The pivot is the bottom-right corner, like the game's own hints, which grow up from
			// there.
			rootRect.pivot = new Vector2(1f, 0f);
			rootRect.offsetMin = Vector2.zero;
			rootRect.offsetMax = Vector2.zero;

			for (var r = 0; r < rows.Count; r++)
			{
				var row = UnityEngine.Object.Instantiate(keyboard.gameObject, s_root.transform, false);
				row.name = "Row" + r;
				// The copy's own prompts go.
				foreach (var child in row.transform.Cast<Transform>().ToList())
				{
					var part = child;
					// Destroy takes effect only at the end of the frame, so the children are
					// hidden first and don't show for that frame.
					part.gameObject.SetActive(false);
					UnityEngine.Object.Destroy(part.gameObject);
				}
				var rowRect = (RectTransform)row.transform;
				// Each row is moved up one row step: row 2 sits 88 units above the first.
				rowRect.offsetMin = rowRect.offsetMin + new Vector2(0f, r * RowStep);
				rowRect.offsetMax = rowRect.offsetMax + new Vector2(0f, r * RowStep);
				row.SetActive(true);
				foreach (var pair in rows[r])
				{
					var item = UnityEngine.Object.Instantiate(proto.gameObject, row.transform, false);
					item.name = pair.Key;
					item.SetActive(true);
					var textT = item.transform.Find("Text");
					var keyT = FindKey(item.transform);
					var text = textT != null ? textT.GetComponent<TMP_Text>() : null;
					var keyText = keyT != null ? keyT.GetComponent<TMP_Text>() : null;
					if (text != null)
						text.text = pair.Key;
					if (keyText != null)
						keyText.text = pair.Value;
				}
			}
			s_for = kh;
			s_shown = key;
		}

		/// <summary>The key bar's text component under a prompt, in an active child.</summary>
		private static Transform FindKey(Transform t)
		{
			foreach (Transform child in t)
			{
				if (child.name == "Key" && child.GetComponent<TMP_Text>() != null && child.gameObject.activeSelf)
					return child;
				// Only active children are searched, so a hidden key bar in the prompt, such as
				// one for a gamepad, isn't filled.
				var found = child.gameObject.activeSelf ? FindKey(child) : null;
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>Ours hidden.</summary>
		private static void Hide()
		{
			if (s_root != null && s_root.activeSelf)
				s_root.SetActive(false);
		}

		/// <summary>Ours gone.</summary>
		private static void Destroy()
		{
			if (s_root != null)
				UnityEngine.Object.Destroy(s_root);
			// The fields are cleared at once, though the object goes only at the end of the frame,
			// so the next Show builds again.
			s_root = null;
			s_shown = null;
		}
	}
}
