using System;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PackBeasts
{
    /// <summary>How fast the creature you ride is going, in small text on the game's own HUD, while you ride any creature.
    ///
    /// This is not a new HUD: it is one text object in a box, parented under the game's HUD, drawn in the game's own font
    /// at the game's own colour. It has its own holder, its own text object, its own graphic components and its own
    /// anchors. It never reparents the game's objects, never copies the rect from them and never disables them.</summary>
    internal static class SpeedHud
    {
        /// <summary>Whether the speedometer is shown at all. Per player.</summary>
        internal static ConfigEntry<bool> On;
        /// <summary>km/h (what a car's speedometer shows), m/s (the game's and this mod's own unit) or both.</summary>
        internal static ConfigEntry<SpeedometerUnits> Units;
        /// <summary>Where on the screen the speedometer is. It is still moved away from the game's own bars.</summary>
        internal static ConfigEntry<SpeedometerPlace> Position;
        /// <summary>A right/left and up/down correction, in the HUD canvas' own units, on top of <see cref="Position"/>.
        /// 0 for both = exactly where <see cref="Position"/> puts it. +<see cref="OffsetRight"/> moves it right,
        /// +<see cref="OffsetUp"/> up.</summary>
        internal static ConfigEntry<float> OffsetRight, OffsetUp;
        /// <summary>How tall the speedometer's text is, in the game's screen units. Per player.</summary>
        internal static ConfigEntry<float> TextSize;
        /// <summary>A faint dark box behind the text so it reads over snow, sand or a bright sky. Off = just the text, in
        /// the game's own colour and font, with no box at all. Per player.</summary>
        internal static ConfigEntry<bool> Background;
        /// <summary>Also show your mount's stamina on the speedometer (the game already puts it in its own panel while you
        /// ride, so this is off by default).</summary>
        internal static ConfigEntry<bool> ShowStamina;

        // ---- layout -------------------------------------------------------------------------------------------------
        /// <summary>How much width the speedometer reserves around where it wants to sit, when looking for the game's HUD
        /// pieces in the way.</summary>
        private const float Reserve = 280f;
        /// <summary>Minimum gap between the speedometer and anything it is stepping past.</summary>
        private const float Gap = 10f;
        /// <summary>How close to the screen's edge it may sit.</summary>
        private const float Floor = 24f;
        /// <summary>What is still counted as sitting against an edge.</summary>
        private const float Edge = 24f;
        /// <summary>Where <see cref="SpeedometerPlace.BottomCentre"/> falls back to when the game's HUD gives nothing to
        /// place against.</summary>
        private const float BottomFallback = 175f;
        /// <summary>Where <see cref="SpeedometerPlace.TopCentre"/> falls back to when the game's HUD gives nothing to
        /// place against.</summary>
        private const float TopFallback = 120f;
        /// <summary>Where <see cref="SpeedometerPlace.BottomLeft"/> falls back to when the game's HUD gives nothing to
        /// place against.</summary>
        private const float LeftFallback = 230f;

        /// <summary>Inside the box, around the text.</summary>
        private const float PadX = 10f, PadY = 4f;

        /// <summary>How many times the making of the speedometer is logged.</summary>
        private const int MostMadeLogs = 5;
        /// <summary>Same, for where the speedometer sat (and my measure of the HUD's obstacles).</summary>
        private const int MostPlaceLogs = 10;
        /// <summary>Same, for writing a summary of each ride to the log.</summary>
        private const int MostRideLogs = 40;

        private static readonly Color BoxColour = new Color(0f, 0f, 0f, 0.38f);
        private static readonly Color TextColour = new Color(1f, 0.96f, 0.88f, 1f);

        // ---- live objects --------------------------------------------------------------------------------------------
        private static GameObject s_root;
        private static RectTransform s_holder, s_box;
        private static Image s_bg;
        private static TextMeshProUGUI s_text;
        private static Hud s_hud;                         // the HUD the root is made under (for Measure())
        private static Canvas s_canvas;

        // ---- what is currently shown (memoised, so the text layout is only redone when it changes) -------------------
        private static readonly char[] s_buf = new char[256];
        /// <summary>
        /// These are decided once per making of the root, from the font that the text actually
        /// ended up with.
        /// </summary>
        private static bool s_arrows, s_dot;              // the fonts the game gave us have arrows and a middle dot
        /// <summary>
        /// Both start dirty, so the first Make() styles and places the pieces before anything
        /// shows.
        /// </summary>
        private static bool s_placeDirty = true, s_styleDirty = true;
        private static SpeedReadout.Shown s_last;
        private static bool s_haveLast;
        private static bool s_broken;
        private static string s_placeWhy, s_placeNote = "", s_fontNote = "", s_canvasNote = "";
        /// <summary>
        /// -1 means "never placed", which is what keeps the first size change from being logged as
        /// a screen change.
        /// </summary>
        private static Vector2 s_holderSize = new Vector2(-1f, -1f);   // the holder's last-placed size (screen changes show up here)

        // ---- what is measured from the game's own HUD, for placing ---------------------------------------------------
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static readonly SpeedReadout.Box[] s_pieces = new SpeedReadout.Box[32];
        private static readonly string[] s_pieceNames = new string[32];
        private static int s_pieceCount;
        private static int s_madeLogs, s_placeLogs, s_rideLogs;

        // ---- riding (MountWatch tells us what is ridden and its speed over ground and climb; everything below is kept
        //      here: the best speed since mounting, the height in the air, how fast it climbs, and how long the ride was) -
        private static int s_groundMask;
        private static bool s_riding, s_fresh, s_flying, s_overWater, s_flew;
        private static Character s_rideMount;
        private static string s_rideName;
        private static float s_rideFrom, s_rideLast;
        private static float s_speed, s_climb, s_height, s_top, s_topRaw, s_topClimb, s_topDive, s_topHeight;

        // ---- config ---------------------------------------------------------------------------------------------------

        /// <summary>The speedometer's settings (per player). Call once from the plugin's Awake(). Position and offset
        /// changes re-place it, the text size and the background restyle it, and the units and stamina redraw the text.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("6 - Riding", "Speedometer", true,
                "Shows how fast the creature you ride is going, in small text on your screen in the game's own font, while you ride any creature " +
                "(with a saddle, a riding handle, or any other way this mod lets you ride). It shows the speed over the ground (see Speedometer units); on " +
                "a creature that is flying, also how fast it climbs or dives (an arrow up or down, in metres per second) and how high it is above the ground " +
                "or the water under it. The numbers are eased over about a third of a second, so they don't flicker. It shows only while you ride: it goes " +
                "away when you get off, when the game's HUD is hidden (Ctrl+F3, or in a cutscene), in the menu, the inventory and the game's other windows, " +
                "and while the big map is open. Where it sits: Speedometer position. Off: no speedometer, as before. Each player's own setting.");
            Units = cfg.Bind("6 - Riding", "Speedometer units", SpeedometerUnits.KmPerHour,
                "Which unit the speedometer shows the speed in: KmPerHour (kilometres per hour, as on a car's speedometer), MetresPerSecond (metres per " +
                "second, the unit the game and this mod's speed settings use, for example Least running speed), or Both (kilometres per hour first, " +
                "then metres per second). 10 metres per second is 36 kilometres per hour; a player runs about 7 metres per second, which is about 25 " +
                "kilometres per hour. How fast a flying creature climbs or dives is always shown in metres per second, and its height above the ground in " +
                "metres. Each player's own setting.");
            Position = cfg.Bind("6 - Riding", "Speedometer position", SpeedometerPlace.BottomCentre,
                "Where on the screen the speedometer is: BottomCentre (the middle of the bottom of the screen, just above whatever of the game's own HUD " +
                "is there, such as your stamina bar), TopCentre (the middle of the top of the screen, below where a boss's health bar and raid messages " +
                "show) or BottomLeft (the bottom left corner, above your health bar and food). Each time you get on a creature it looks where the game's " +
                "bars are, so it doesn't cover them; your hotbar (top left) and the map (top right) are never in the way. To move it from there, use " +
                "Speedometer offset right and Speedometer offset up. Each player's own setting.");
            OffsetRight = cfg.Bind("6 - Riding", "Speedometer offset right", 0f,
                new ConfigDescription(
                    "Moves the speedometer to the right (+) or the left (-) from where Speedometer position puts it, in the game's screen units: about " +
                    "one pixel on a 1920 by 1080 screen (the game scales its HUD with the size of your screen and its own GUI scale option, and the " +
                    "speedometer scales with it). For example 200 moves it right by a little more than a tenth of the screen's width. 0 = where " +
                    "Speedometer position puts it. Each player's own setting.",
                    new AcceptableValueRange<float>(-1500f, 1500f)));
            OffsetUp = cfg.Bind("6 - Riding", "Speedometer offset up", 0f,
                new ConfigDescription(
                    "Moves the speedometer up (+) or down (-) from where Speedometer position puts it, in the same units as Speedometer offset right (about " +
                    "one pixel on a 1920 by 1080 screen). For example -40 puts it a little lower, nearer the bottom edge of the screen when it sits at the " +
                    "bottom; at the bottom it may then cover one of the game's bars. 0 = where Speedometer position puts it. Each player's own setting.",
                    new AcceptableValueRange<float>(-1000f, 1000f)));
            TextSize = cfg.Bind("6 - Riding", "Speedometer text size", 18f,
                new ConfigDescription(
                    "How big the speedometer's text is, in the game's screen units (about pixels on a 1920 by 1080 screen, scaled like the rest of the " +
                    "game's HUD). The speed is shown at this size; its unit and the lines under it (climbing or diving, height, stamina) a little " +
                    "smaller. 18 is small; 24 is easier to read on a big screen. Each player's own setting.",
                    new AcceptableValueRange<float>(10f, 48f)));
            Background = cfg.Bind("6 - Riding", "Speedometer background", true,
                "Puts a faint dark box behind the speedometer's text, just big enough for it, so the numbers are easy to read over snow, sand and a " +
                "bright sky. You can see through the box, and it never takes your mouse clicks. Off: just the text, in the game's own font and colour, " +
                "with nothing behind it. Each player's own setting.");
            ShowStamina = cfg.Bind("6 - Riding", "Speedometer shows stamina", false,
                "Also shows the stamina of the creature you ride on the speedometer, in percent (100% is full, 0% is out of stamina). The game already shows " +
                "it in its own panel for the creature you ride, so this is off unless you want it next to the speed too. Each player's own setting.");
            // A change of units or of the stamina option only changes the words, so it is enough
            // to force the next Refresh to rebuild.
            Units.SettingChanged += (s, e) => { s_haveLast = false; };
            ShowStamina.SettingChanged += (s, e) => { s_haveLast = false; };
            TextSize.SettingChanged += (s, e) => { s_styleDirty = true; };
            Background.SettingChanged += (s, e) => { s_styleDirty = true; };
            // All three placement settings share one handler, which also gives the reason for the
            // log line.
            EventHandler moved = (s, e) => { s_placeDirty = true; s_placeWhy = "your settings changed"; };
            Position.SettingChanged += moved;
            OffsetRight.SettingChanged += moved;
            OffsetUp.SettingChanged += moved;
        }

        // ---- shown after the game has done its own work ---------------------------------------------------------------

        /// <summary>Runs after the game's own HUD update each frame. A failure turns the speedometer off for the rest of
        /// the session.</summary>
        [HarmonyPatch(typeof(Hud), "Update"), HarmonyPostfix]
        private static void AfterHud(Hud __instance)
        {
            // Once a failure has been seen, the speedometer does nothing more this session, so a
            // fault that repeats every frame is neither retried nor logged again.
            if (s_broken) return;
            try { Tick(__instance); }
            catch (Exception e)
            {
                // The flag is set before Hide() and the log call, so a second throw from either of
                // them still leaves the speedometer off.
                s_broken = true;       // off for this session; say it once, then get out of the game's way gently
                // Hide() is wrapped on its own so that a failure while hiding cannot escape into
                // the game's Hud.Update.
                try { Hide(); } catch { /* the panel must not be left showing stale text */ }
                PackBeastsPlugin.Log.LogWarning("Speedometer failed and is off for this session (reported once): " + e);
            }
        }

        private static void Tick(Hud hud)
        {
            // Before Bind() has run, On is null and the speedometer counts as on.
            bool on = On == null || On.Value;
            Character mount = on ? MountWatch.RiddenMount : null;
            float flat = 0f, up = 0f;
            // A mount whose speed cannot be read is handled like no mount at all: the ride ends
            // (and is logged only while the speedometer is on) and the panel hides.
            if (mount == null || !MountWatch.RiddenSpeed(out flat, out up))
            {
                EndRide(on);
                Hide();
                return;
            }
            // Moving straight from one mount to another closes the first ride, with its log line,
            // before the second one starts.
            if (!s_riding || mount != s_rideMount)
            {
                EndRide(true);
                StartRide(mount);
            }
            // Track() runs before the visibility checks, so a ride keeps its best values and ease
            // state while a menu or the map hides the panel.
            Track(mount, flat, up, Time.deltaTime);
            if (!Showing(hud)) { Hide(); return; }
            // When Ready() fails, nothing is shown, but the ride goes on being measured.
            if (!Ready(hud)) return;
            Vector2 size = s_holder.rect.size;
            if (size != s_holderSize)
            {
                // s_holderSize starts at -1, so the first placement gives no reason to log. A
                // reason that is already set, such as a settings change, is kept.
                if (s_holderSize.x > 0f && s_placeWhy == null) s_placeWhy = "the screen size changed";
                s_placeDirty = true;
            }
            // Style comes before Place and Refresh, because Style clears s_haveLast, which makes
            // Refresh lay out the text again at the new size.
            if (s_styleDirty) Style();
            if (s_placeDirty) Place(size);
            // The root is only switched on after it has been styled and placed, so it never shows
            // for a frame in a stale spot.
            if (!s_root.activeSelf) s_root.SetActive(true);
            Refresh();
        }

        /// <summary>True while the speedometer may be drawn: the game's HUD shows, and no menu, inventory, big map, store,
        /// text input, radial menu or pause is up. The ride itself keeps being measured while it is hidden.</summary>
        private static bool Showing(Hud hud)
        {
            if (hud == null || hud.m_rootObject == null || Hud.IsUserHidden() || !hud.IsVisible()) return false;
            if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                || TextInput.IsVisible() || Hud.InRadial()) return false;
            return !Game.IsPaused();
        }

        /// <summary>The text panel off (keeps the last text where it is).</summary>
        private static void Hide()
        {
            if (s_root != null && s_root.activeSelf) s_root.SetActive(false);
        }

        // ---- the ride (what is measured each frame while the game says you are riding) --------------------------------

        private static void StartRide(Character mount)
        {
            s_riding = true;
            s_rideMount = mount;
            s_rideName = Utils.GetPrefabName(mount.gameObject);
            s_rideFrom = s_rideLast = Time.time;
            s_fresh = true;
            s_flew = s_overWater = s_flying = false;
            s_height = s_climb = s_speed = 0f;
            s_topHeight = s_topDive = s_topClimb = s_topRaw = s_top = 0f;
            s_haveLast = false;          // redraw the text with this ride's value
            s_placeDirty = true;         // place it again for this ride
        }

        /// <summary>Eases the shown speed and climb, and tracks the ride's best speed, climb, dive and height and the
        /// time of its last frame.</summary>
        private static void Track(Character mount, float flat, float up, float dt)
        {
            s_rideLast = Time.time;
            // On the first frame of a ride, Ease is given a zero time constant so that the shown
            // values start from the measured ones. Later frames ease over 0.3 s.
            if (s_fresh) { s_speed = SpeedReadout.Ease(0f, flat, 1f, 0f); s_climb = SpeedReadout.Ease(0f, up, 1f, 0f); s_fresh = false; }
            else { s_speed = SpeedReadout.Ease(s_speed, flat, dt, SpeedReadout.SmoothSeconds); s_climb = SpeedReadout.Ease(s_climb, up, dt, SpeedReadout.SmoothSeconds); }
            // Height, climb and dive only count while the mount flies.
            bool fly = mount.IsFlying();
            if (fly)
            {
                float h = HeightOf(mount, out bool over);
                // Height is eased only while the mount was already flying. On take-off it takes
                // the measured height at once instead of climbing up from 0.
                s_height = s_flying ? SpeedReadout.Ease(s_height, h, dt, SpeedReadout.SmoothSeconds) : h;
                s_overWater = over; s_flew = true;
                if (s_climb > s_topClimb) s_topClimb = s_climb;
                // A dive is kept as a positive number: an eased climb of -4 m/s records a best
                // dive of 4.
                if (-s_climb > s_topDive) s_topDive = -s_climb;
                if (s_height > s_topHeight) s_topHeight = s_height;
            }
            s_flying = fly;
            if (s_speed > s_top) s_top = s_speed;
            // The unsmoothed best speed skips infinite samples, so one bad frame cannot become the
            // ride's top speed.
            if (flat > s_topRaw && !float.IsInfinity(flat)) s_topRaw = flat;
        }

        /// <summary>How high the creature is above the ground or the water under it: a ray straight down from just above
        /// it, against the ground layers and ignoring triggers, falling back on ZoneSystem's ground height when it hits
        /// nothing; the water level comes from ZoneSystem.</summary>
        private static float HeightOf(Character c, out bool overWater)
        {
            // 0 means the mask has not been built yet. It is built on first use and then kept.
            if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 p = c.transform.position;
            ZoneSystem z = ZoneSystem.instance;
            // The ray starts 0.2 above the creature's position so that it does not begin inside
            // the ground it stands on. It reaches down 2000.
            float ground = Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 2000f, s_groundMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y : (z != null ? z.GetGroundHeight(p) : p.y);
            // Without a ZoneSystem, water counts as negative infinity, so the ground alone
            // decides.
            float water = z != null ? z.m_waterLevel : float.NegativeInfinity;
            overWater = water > ground;
            // The height is measured from the higher of ground and water, and never goes below 0.
            // At y 50, with ground at 20 and water at 30, it is 20 and overWater is true.
            return Mathf.Max(0f, p.y - Mathf.Max(ground, water));
        }

        /// <summary>Ends this ride's measuring and, when <paramref name="log"/> is set, writes its summary (how long it was,
        /// the best speed, and for a flight the best climb, dive and height) to the log, up to <see cref="MostRideLogs"/>
        /// times.</summary>
        private static void EndRide(bool log)
        {
            // Ending a ride when none is active does nothing, so calling it every frame while on
            // foot is harmless.
            if (!s_riding) return;
            if (log && s_rideLogs < MostRideLogs)
            {
                s_rideLogs++;
                PackBeastsPlugin.Log.LogInfo(SpeedReadout.RideLine(s_rideName, s_rideLast - s_rideFrom, s_top, s_topRaw,
                    s_flew, s_topClimb, s_topDive, s_topHeight));
            }
            // The mount reference is dropped so that a creature that has since been destroyed is
            // not kept.
            s_riding = false; s_rideMount = null; s_rideName = null;
        }

        // ---- push the measured numbers into the text (only rebuilds the text and the box when a shown number changes) ---

        /// <summary>Reads the ridden saddle's stamina (only while ShowStamina is on), shapes the numbers into the shown
        /// ones, and rebuilds the text and resizes the box only when one of them changes.</summary>
        private static void Refresh()
        {
            // -1 means there is no stamina to show, either because the setting is off or because
            // no saddle was found.
            float pct = -1f;
            if (ShowStamina != null && ShowStamina.Value)
            {
                Sadle saddle = Player.m_localPlayer != null ? Player.m_localPlayer.GetDoodadController() as Sadle : null;
                float max = saddle != null ? saddle.GetMaxStamina() : 0f;
                // A max of 0 leaves pct at -1 and so avoids a division by zero. 30 of 120 stamina
                // gives 25.
                if (max > 0f) pct = 100f * saddle.GetStamina() / max;
            }
            SpeedometerUnits units = Units != null ? Units.Value : SpeedometerUnits.KmPerHour;
            SpeedReadout.Shown now = SpeedReadout.Next(s_last, s_haveLast, units, s_speed, s_flying, s_climb, s_height, s_overWater, pct);
            // Most frames end here: the same shown numbers mean no new text layout and no box
            // resize.
            if (s_haveLast && SpeedReadout.Same(now, s_last)) return;
            int n = SpeedReadout.Compose(s_buf, now, s_arrows, s_dot);
            s_text.SetText(s_buf, 0, n);
            Vector2 want = s_text.GetPreferredValues();
            // The box width is rounded on a step of 8 and its height on a step of 2, so that small
            // changes in text width do not make the box jitter.
            s_box.sizeDelta = new Vector2(SpeedReadout.Quantize(want.x + PadX * 2f, 8f), SpeedReadout.Quantize(want.y + PadY * 2f, 2f));
            s_last = now; s_haveLast = true;
        }

        /// <summary>Applies the text size and the background box's on/off (on config change and on first use). The panel's
        /// size itself is refreshed by Refresh() the same frame.</summary>
        private static void Style()
        {
            s_styleDirty = false;
            if (s_text == null) return;
            s_text.fontSize = TextSize != null ? TextSize.Value : 18f;
            if (s_bg != null) s_bg.enabled = Background == null || Background.Value;
            // A new font size changes the preferred size even when the words stay the same, so the
            // next Refresh has to rebuild.
            s_haveLast = false;          // the size of the text just changed for real: redraw even if the words are the same
        }

        // ---- making the HUD's pieces --------------------------------------------------------------------------------

        /// <summary>Makes sure the holder, the box and the text exist under the game's HUD, with the game's own font and
        /// colour.</summary>
        private static bool Ready(Hud hud)
        {
            // A Hud instance that differs from the one the root was made under means a new game,
            // so the pieces are made again.
            if (s_root != null && s_hud == hud) return true;          // a new game has a new Hud
            // The old root is destroyed before s_root is cleared, so no orphan speedometer is left
            // behind.
            if (s_root != null) UnityEngine.Object.Destroy(s_root);   // the previous game's HUD (and our root under it) are gone with it: make a fresh one
            s_root = null;
            Make(hud);
            return s_root != null;
        }

        /// <summary>Makes the holder (a full-screen empty child of the game's HUD root or canvas), the box (behind the text)
        /// and the text (the game's own font and material, in a readable colour), then styles and places them. No rect,
        /// transform or active state of the game's own objects is copied or changed.</summary>
        private static void Make(Hud hud)
        {
            s_hud = hud;
            Canvas canvas = hud.m_rootObject.transform.GetComponentInParent<Canvas>(true);
            // The exception is caught in AfterHud, and it turns the speedometer off for the
            // session.
            if (canvas == null) throw new Exception("the game's HUD has no canvas");
            s_canvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            // The holder goes under the game's HUD root when that root covers the whole canvas, and under the canvas itself
            // otherwise.
            bool through = Covers(hud.m_rootObject.transform as RectTransform, s_canvas.transform as RectTransform);
            Transform parent = through ? hud.m_rootObject.transform : s_canvas.transform;
            s_root = new GameObject("sylero_Speedometer", typeof(RectTransform));
            s_holder = (RectTransform)s_root.transform;
            s_holder.SetParent(parent, false);
            s_holder.anchorMin = Vector2.zero; s_holder.anchorMax = Vector2.one; s_holder.pivot = Vector2.zero;
            s_holder.offsetMin = Vector2.zero; s_holder.offsetMax = Vector2.zero;
            // Last sibling means it is drawn after the game's HUD children under the same parent.
            s_holder.SetAsLastSibling();              // drawn after (on top of) the game's HUD

            GameObject bg = new GameObject("Box", typeof(RectTransform));
            s_box = (RectTransform)bg.transform;
            s_box.SetParent(s_holder, false);
            s_bg = bg.AddComponent<Image>();
            s_bg.color = BoxColour;
            // The box and the text both have raycastTarget off, so clicks go through to whatever
            // is underneath.
            s_bg.raycastTarget = false;

            GameObject tx = new GameObject("Text", typeof(RectTransform));
            RectTransform textRt = (RectTransform)tx.transform;
            textRt.SetParent(s_box, false);
            textRt.anchorMin = Vector2.zero; textRt.anchorMax = Vector2.one;
            // The text is inset from the box by the same padding that Refresh adds to the box
            // size, so the two stay in step.
            textRt.offsetMin = new Vector2(PadX, PadY); textRt.offsetMax = new Vector2(-PadX, -PadY);

            s_text = tx.AddComponent<TextMeshProUGUI>();
            TMP_Text src = FontSource(hud, out string from);
            if (src != null)
            {
                s_text.font = src.font;
                // A source without a shared material keeps TextMeshPro's own material for the
                // copied font.
                if (src.fontSharedMaterial != null) s_text.fontSharedMaterial = src.fontSharedMaterial;
                s_text.fontStyle = src.fontStyle;
                s_text.color = Readable(src.color);
            }
            else s_text.color = TextColour;           // no game text to copy from: own default
            s_text.richText = true;
            s_text.textWrappingMode = TextWrappingModes.NoWrap;
            s_text.overflowMode = TextOverflowModes.Overflow;
            s_text.raycastTarget = false;
            s_text.alignment = TextAlignmentOptions.Center;
            // Which glyphs the game's font can draw decides the separator and the vertical arrows.
            TMP_FontAsset fa = s_text.font;
            // Both arrows have to exist: an up arrow alone would leave dives without a glyph.
            s_arrows = fa != null && fa.HasCharacter('\u2191', true, true) && fa.HasCharacter('\u2193', true, true);
            s_dot = fa != null && fa.HasCharacter('\u00B7', true, true);
            s_fontNote = src != null
                ? "font \"" + src.font.name + "\" found (from " + from + ")"
                : "no font found on the game's HUD, so TextMeshPro's default " + (fa != null ? "\"" + fa.name + "\"" : "(none!)");
            s_fontNote += ", arrows " + (s_arrows ? "yes" : "no (words instead)") + ", middle dot " + (s_dot ? "yes" : "no");
            s_canvasNote = "canvas \"" + s_canvas.name + "\" (" + s_canvas.renderMode + ", " + Screen.width + "x" + Screen.height
                + " pixels, scale " + s_canvas.scaleFactor.ToString("0.##") + "), under "
                + (through ? "the game's HUD root \"" + hud.m_rootObject.transform.name + "\"" : "the canvas itself (the game's HUD root \"" + hud.m_rootObject.transform.name + "\" doesn't cover the whole canvas)");

            // The place reason is cleared so that the first placement of a new root is not logged
            // as a move.
            s_haveLast = false; s_styleDirty = s_placeDirty = true; s_placeWhy = null;
            Style();
            // The holder has just been stretched across its parent, so its rect already has the
            // screen's size here.
            Place(s_holder.rect.size);                // placed before anything shows
            // It starts hidden so that Tick(), after its visibility checks, is what shows it.
            s_root.SetActive(false);                  // starts hidden: Tick() shows it
            if (s_madeLogs < MostMadeLogs)
            {
                s_madeLogs++;
                FileLog.Info(PackBeastsPlugin.Log, "Speedometer: made on the game's HUD: " + s_canvasNote + "; " + s_fontNote + "; " + s_placeNote
                    + "; text size " + (TextSize != null ? TextSize.Value : 18f).ToString("0.#")
                    + ", background " + (Background == null || Background.Value ? "on" : "off") + ", units "
                    + (Units != null ? Units.Value : SpeedometerUnits.KmPerHour) + ", stamina "
                    + (ShowStamina != null && ShowStamina.Value ? "on" : "off") + ".");
            }
        }

        /// <summary>The game's own text to copy the font and colour from, and where it came from (for the log): the health
        /// number, then the stamina number, then the stamina number and the name on the game's panel for your mount, then
        /// the game's messages. Null (and no source) when none of them has a font.</summary>
        private static TMP_Text FontSource(Hud hud, out string from)
        {
            // "from" is set before each test, so when a source is returned it names the source
            // that was actually used.
            from = "the game's health number";
            if (hud.m_healthText != null && hud.m_healthText.font != null) return hud.m_healthText;
            from = "the game's stamina number";
            if (hud.m_staminaText != null && hud.m_staminaText.font != null) return hud.m_staminaText;
            from = "the stamina number on the game's panel for your mount";
            if (hud.m_mountStaminaText != null && hud.m_mountStaminaText.font != null) return hud.m_mountStaminaText;
            from = "the name on the game's panel for your mount";
            if (hud.m_mountNameText != null && hud.m_mountNameText.font != null) return hud.m_mountNameText;
            from = "the game's messages";
            MessageHud mh = MessageHud.instance;
            if (mh != null && mh.m_messageText != null && mh.m_messageText.font != null) return mh.m_messageText;
            from = null;
            return null;
        }

        /// <summary>The game's text colour at full alpha, but never a dark one: a colour with a luma below 0.45 is replaced
        /// by <see cref="TextColour"/>, so the speedometer stays readable.</summary>
        private static Color Readable(Color c)
        {
            // These are the Rec. 601 luma weights. Pure red gives 0.299, which is under 0.45, so
            // it is replaced by TextColour.
            float luma = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
            // Alpha is forced to 1 so that a faded game text colour does not fade the speedometer.
            return luma < 0.45f ? TextColour : new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>True when <paramref name="a"/> (the game's own HUD root) covers all of <paramref name="b"/> (the canvas
        /// it hangs under): their bottom-left and top-right world corners lie within 2 units of each other.</summary>
        private static bool Covers(RectTransform a, RectTransform b)
        {
            if (a == null || b == null) return false;
            a.GetWorldCorners(s_corners);
            Vector3 min = s_corners[0], max = s_corners[2];
            b.GetWorldCorners(s_corners);
            // A squared distance under 4 means the corners lie less than 2 units apart.
            return (min - s_corners[0]).sqrMagnitude < 4f && (max - s_corners[2]).sqrMagnitude < 4f;
        }

        // ---- where it sits (from the game's own HUD pieces, in the holder's own coordinates) ---------------------------

        /// <summary>Measures the game's HUD pieces and places the box clear of them at the chosen position plus the
        /// offsets, then notes (and logs, when something moved it) where it went and what it stepped past.</summary>
        private static void Place(Vector2 size)
        {
            // s_holderSize is set before Measure(), because Add() and Put() judge the pieces
            // against its height.
            s_placeDirty = false; s_holderSize = size;
            Measure();                                // the game's current HUD pieces
            float w = size.x, h = size.y;
            float ox = OffsetRight != null ? OffsetRight.Value : 0f;
            float oy = OffsetUp != null ? OffsetUp.Value : 0f;
            SpeedometerPlace where = Position != null ? Position.Value : SpeedometerPlace.BottomCentre;
            Vector2 anchor; Vector2 pos; int used; string what;
            TextAlignmentOptions align = TextAlignmentOptions.Center;
            if (where == SpeedometerPlace.TopCentre)
            {
                // The horizontal offset moves the strip that is searched for obstacles as well as
                // the box. The vertical offset is added after clearing.
                float m = w * 0.5f + ox;
                float top = SpeedReadout.ClearBelow(s_pieces, s_pieceCount, m - Reserve * 0.5f, m + Reserve * 0.5f, h, Gap, Floor, TopFallback, out used);
                // The box is anchored to the top edge, so a downward distance becomes a negative
                // y.
                anchor = new Vector2(0.5f, 1f); pos = new Vector2(ox, -top + oy);   // measured from OUR anchor (the screen's top edge, inside this holder), not the game's own offsetMax
                what = "at the top centre, its top " + (top - oy).ToString("0") + " below the screen's top edge";
            }
            else if (where == SpeedometerPlace.BottomLeft)
            {
                // At the bottom left, the box starts Floor in from the left edge, and the strip it
                // reserves runs Reserve to the right of that.
                float l = Floor + ox;
                float bottom = SpeedReadout.ClearAbove(s_pieces, s_pieceCount, l, l + Reserve, h, Gap, Floor, LeftFallback, out used);
                anchor = Vector2.zero; pos = new Vector2(l, bottom + oy);           // measured from OUR anchor (this holder's own bottom edge)
                align = TextAlignmentOptions.Left;
                what = "at the bottom left, its bottom " + (bottom + oy).ToString("0") + " above the screen's bottom edge";
            }
            else
            {
                float m = w * 0.5f + ox;
                float bottom = SpeedReadout.ClearAbove(s_pieces, s_pieceCount, m - Reserve * 0.5f, m + Reserve * 0.5f, h, Gap, Floor, BottomFallback, out used);
                anchor = new Vector2(0.5f, 0f); pos = new Vector2(ox, bottom + oy);
                what = "at the bottom centre, its bottom " + (bottom + oy).ToString("0") + " above the screen's bottom edge";
            }
            // Pivot and anchor are the same point, so a longer text grows the box away from the
            // edge it is placed against.
            s_box.anchorMin = anchor; s_box.anchorMax = anchor; s_box.pivot = anchor; s_box.anchoredPosition = pos;
            if (s_text != null) s_text.alignment = align;
            StringBuilder note = new StringBuilder();
            note.Append(what).Append(" (HUD units, the screen being ").Append(w.ToString("0")).Append('x').Append(h.ToString("0")).Append("; ");
            // "used" is a bitmask with bit i standing for piece i. At most 32 pieces are kept,
            // which fits in an int.
            if (used == 0) note.Append("none of the game's HUD found in the way, so its usual place");
            else
            {
                note.Append("above or below the game's ");
                bool first = true;
                for (int i = 0; i < s_pieceCount; i++) if ((used & 1 << i) != 0) { if (!first) note.Append(", "); note.Append(s_pieceNames[i]); first = false; }
            }
            note.Append("; offsets ").Append(ox.ToString("0")).Append(" right, ").Append(oy.ToString("0")).Append(" up); the game's HUD as found (left..right x bottom..top): ");
            if (s_pieceCount == 0) note.Append("nothing");
            for (int i = 0; i < s_pieceCount; i++)
            {
                SpeedReadout.Box p = s_pieces[i];
                if (i > 0) note.Append(", ");
                note.Append(s_pieceNames[i]).Append(' ').Append(p.XMin.ToString("0")).Append("..").Append(p.XMax.ToString("0")).Append(" x ")
                    .Append(p.YMin.ToString("0")).Append("..").Append(p.YMax.ToString("0"));
            }
            s_placeNote = note.ToString();
            // Only placements that have a reason are logged, and at most MostPlaceLogs of them.
            // The full note is still kept for the creation log.
            if (s_placeWhy != null && s_placeLogs < MostPlaceLogs) { s_placeLogs++; PackBeastsPlugin.Log.LogInfo("Speedometer: moved (" + s_placeWhy + "): " + s_placeNote + "."); }
            s_placeWhy = null;
        }

        /// <summary>Reads the game's own HUD pieces (the bars and panels, the event bar and, when there is one, the boss
        /// bar) into the list of things to stay clear of, each as a box in the holder's space.</summary>
        private static void Measure()
        {
            // The piece list is rebuilt from scratch on each placement, so bars that the game has
            // hidden or moved since then are judged afresh.
            s_pieceCount = 0;
            Hud h = s_hud;
            if (h == null) return;
            Add("health bar", h.m_healthBarRoot);
            Add("health panel", h.m_healthPanel);
            Add("food", h.m_foodBarRoot);
            Add("stamina bar", h.m_staminaBar2Root);
            Add("eitr bar", h.m_eitrBarRoot);
            Add("adrenaline bar", h.m_adrenalineBarRoot);
            Add("mount panel", h.m_mountPanel != null ? h.m_mountPanel.transform : null);
            Add("guardian power", h.m_gpRoot);
            Add("action bar", h.m_actionBarRoot != null ? h.m_actionBarRoot.transform : null);
            Add("stagger bar", h.m_staggerProgress != null ? h.m_staggerProgress.transform : null);
            Add("event bar", h.m_eventBar != null ? h.m_eventBar.transform : null);
            EnemyHud eh = EnemyHud.instance;
            if (eh != null && eh.m_baseHudBoss != null) Add("boss bar", eh.m_baseHudBoss.transform);
        }

        private static void Add(string name, Transform t)
        {
            RectTransform rt = t as RectTransform;
            if (rt == null || !SameScreen(rt)) return;
            SpeedReadout.Box box = BoxOf(rt);
            // A piece that is too tall to step past is not used whole. Its first 8 direct children
            // are tried in its place.
            if (!SpeedReadout.TooBig(box, s_holderSize.y)) { Put(name, box); return; }
            int seen = 0;
            foreach (Transform c in rt)
            {
                // Only the first 8 children are looked at, which bounds the work on large panels.
                if (seen++ >= 8) return;
                RectTransform rc = c as RectTransform;
                if (rc == null) continue;
                SpeedReadout.Box boxc = BoxOf(rc);
                if (SpeedReadout.TooBig(boxc, s_holderSize.y)) continue;
                Put(name + " (" + rc.name + ")", boxc);
            }
        }

        private static void Put(string name, SpeedReadout.Box box)
        {
            // Pieces beyond the 32 slots are dropped, as are boxes that Usable rejects.
            if (s_pieceCount >= s_pieces.Length || !SpeedReadout.Usable(box, s_holderSize.y)) return;
            s_pieces[s_pieceCount] = box; s_pieceNames[s_pieceCount] = name; s_pieceCount++;
        }

        /// <summary>True when <paramref name="rt"/> is on the same screen the speedometer is on: under the same root canvas,
        /// or both under screen-space overlay canvases.</summary>
        private static bool SameScreen(RectTransform rt)
        {
            Canvas c = rt.GetComponentInParent<Canvas>(true);
            if (c == null || s_canvas == null) return false;
            Canvas root = c.rootCanvas != null ? c.rootCanvas : c;
            // Two screen-space overlay canvases draw to the same screen, so their pieces count
            // even under different roots.
            return root == s_canvas || (root.renderMode == RenderMode.ScreenSpaceOverlay && s_canvas.renderMode == RenderMode.ScreenSpaceOverlay);
        }

        /// <summary>The bottom-left and top-right corners of <paramref name="rt"/>, in the holder's own space, through the
        /// holder's inverse transform.</summary>
        private static SpeedReadout.Box BoxOf(RectTransform rt)
        {
            rt.GetWorldCorners(s_corners);
            Vector3 a = s_holder.InverseTransformPoint(s_corners[0]);
            Vector3 b = s_holder.InverseTransformPoint(s_corners[2]);
            // Min and max are taken so the box is well formed even when a rect is flipped or
            // rotated.
            return new SpeedReadout.Box(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
    }
}
