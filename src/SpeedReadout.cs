/*
 * Turns raw ride readings into what the speedometer shows and lays that text out on screen, with
 * no game or UI types involved. Next settles each reading into whole or tenth steps against the
 * previous Shown, holding a displayed step until the reading moves far enough away. Same compares
 * every field of two Shown values, and Compose writes one Shown as rich text into a caller's char
 * buffer. ClearAbove and ClearBelow pick a vertical offset that keeps the readout clear of other
 * screen boxes. Duration and RideLine format an end-of-ride summary, and Ease gives
 * frame-rate-independent smoothing.
 */
using System;

namespace PackBeasts
{
    // The numbers on the speedometer, kept apart from the panel and from the game so they can be checked on their own.
    internal static class SpeedReadout
    {
        internal const float SmoothSeconds = 0.3f;
        internal const float Hysteresis = 0.15f;
        internal const int Most = 999999;
        internal const string KmhTail = "<size=70%> km/h</size>";
        internal const string MsTail = "<size=70%> m/s</size>";
        /// <summary>
        /// Unlike KmhTail, this leaves the size tag open so the gap after it is also small, and
        /// Small then closes it.
        /// </summary>
        internal const string KmhBoth = "<size=70%> km/h";
        internal const string Small = "</size>";
        /// <summary>
        /// Starts a new line and opens an 80% size tag that Small closes at the end of that line.
        /// </summary>
        internal const string Line = "\n<size=80%>";
        internal const string Dot = " · ";
        internal const string NoDot = "   ";
        internal const string Up = "↑ ";
        internal const string Down = "↓ ";
        internal const string UpWord = "Climbing ";
        internal const string DownWord = "Diving ";
        internal const string Level = "Level";
        internal const string Ms = " m/s";
        internal const string AboveGround = " m above ground";
        internal const string AboveWater = " m above water";
        internal const string StaminaHead = "Stamina ";
        internal const string StaminaTail = "%";
        internal const float LowerPart = 0.45f;
        internal const float BigPart = 0.25f;
        internal const float MostOfScreen = 0.45f;

        internal static float ToKmPerHour(float metresPerSecond) { return metresPerSecond * 3.6f; }

        // One step of a value towards what it should be: exponential, so a long frame cannot wind it past.
        internal static float Ease(float current, float target, float dt, float seconds)
        {
            // A non-finite target leaves the value where it is, or resets it to 0 if the current
            // value is not finite either.
            if (float.IsNaN(target) || float.IsInfinity(target)) { return (float.IsNaN(current) || float.IsInfinity(current)) ? 0f : current; }
            if (float.IsNaN(current) || float.IsInfinity(current)) { return target; }
            if (dt <= 0f || float.IsNaN(dt)) { return current; }
            // At 20 time constants the remaining factor exp(-20) is about 2e-9, so the value jumps
            // straight to the target.
            if (seconds <= 0f || dt >= seconds * 20f) { return target; }

            // With dt 0.0167 and seconds 0.3, the factor 1 - exp(-0.0556) is about 0.054, so the
            // value closes 5.4% of the gap this frame.
            return current + (target - current) * (1f - (float)Math.Exp(-dt / seconds));
        }

        private static float Scale(int decimals)
        {
            // Zero or negative decimals give 1, one decimal gives 10, and more decimals use
            // Math.Pow.
            return decimals <= 0 ? 1f : decimals == 1 ? 10f : (float)Math.Pow(10.0, decimals);
        }

        // A value on the speedometer: a whole number, or tenths times ten for one decimal, never more than what fits.
        internal static int Step(float value, int decimals)
        {
            if (float.IsNaN(value)) { return 0; }
            // 12.35 m/s at one decimal becomes 123.5, which rounds away from zero to 124 and is
            // shown as 12.4.
            double n = Math.Round((double)value * Scale(decimals), MidpointRounding.AwayFromZero);
            // The clamp to ±999999 also keeps the cast to int from overflowing.
            return n > Most ? Most : n < -Most ? -Most : (int)n;
        }

        // The value already shown stays unless the reading has moved more than half a step plus the hysteresis from it.
        internal static int Settle(int shown, bool haveShown, float value, int decimals, float hysteresis)
        {
            // A NaN reading keeps the step already shown, or 0 if nothing is shown yet.
            if (float.IsNaN(value)) { return haveShown ? shown : 0; }
            int step = Step(value, decimals);
            if (!haveShown || step == shown) { return step; }
            float dim = Scale(decimals);
            // With shown 50 and hysteresis 0.15, a reading of 50.6 rounds to 51 but is only 0.6
            // away, below 0.65, so 50 stays; 50.66 switches to 51.
            return Math.Abs((double)value * dim - shown) < 0.5 + hysteresis ? shown : step;
        }

        internal static bool Same(Shown a, Shown b)
        {
            return a.Units == b.Units && a.Kmh == b.Kmh && a.MsTenths == b.MsTenths
                && a.Flying == b.Flying && a.ClimbTenths == b.ClimbTenths && a.Height == b.Height
                && a.OverWater == b.OverWater && a.Stamina == b.Stamina;
        }

        // What the readout says after this reading.
        internal static Shown Next(Shown last, bool haveLast, SpeedometerUnits units, float speed,
            bool flying, float climb, float height, bool overWater, float staminaPercent)
        {
            // Stamina -1 marks that there is no stamina line. Climb and height stay 0 unless the
            // rider is flying.
            Shown now = new Shown { Units = units, Stamina = -1 };
            // After a change of units the old steps are not compared, so the new ones are taken
            // without hysteresis.
            bool was = haveLast && last.Units == units;
            if (float.IsNaN(speed) || speed < 0f) { speed = 0f; }

            // Both units fill Kmh and MsTenths. A single unit leaves the other field at 0.
            if (units != SpeedometerUnits.MetresPerSecond)
            {
                now.Kmh = Settle(last.Kmh, was, ToKmPerHour(speed), 0, Hysteresis);
            }
            if (units != SpeedometerUnits.KmPerHour)
            {
                now.MsTenths = Settle(last.MsTenths, was, speed, 1, Hysteresis);
            }
            if (flying)
            {
                // Climb and height settle only against a reading that was also flying, so a new
                // flight starts from fresh values.
                bool wasFly = haveLast && last.Flying;
                now.Flying = true;
                now.ClimbTenths = Settle(last.ClimbTenths, wasFly, climb, 1, Hysteresis);
                // A NaN or negative height is shown as 0 m. A NaN climb gives the previous climb,
                // or 0 when the last reading was not flying.
                now.Height = Settle(last.Height, wasFly, float.IsNaN(height) || height < 0f ? 0f : height, 0, Hysteresis);
                now.OverWater = overWater;
            }
            // A negative or NaN percentage means there is no stamina line. Values above 100 are
            // capped at 100.
            if (staminaPercent >= 0f)
            {
                now.Stamina = Settle(last.Stamina, haveLast && last.Stamina >= 0, Math.Min(100f, staminaPercent), 0, Hysteresis);
            }
            return now;
        }

        // The text itself, written into a buffer so nothing is allocated per frame; returns its length.
        internal static int Compose(char[] buf, Shown s, bool arrows, bool dot)
        {
            // Put stops at the end of the buffer, and Int leaves out a number that does not fit
            // whole, so a short buffer gives a shortened text rather than an exception.
            int n = 0;
            string gap = dot ? Dot : NoDot;
            // For Both, Kmh 45 and MsTenths 125 give "45<size=70%> km/h · </size>12.5<size=70%>
            // m/s</size>".
            if (s.Units == SpeedometerUnits.MetresPerSecond) { Tenths(buf, ref n, s.MsTenths); Put(buf, ref n, MsTail); }
            else if (s.Units == SpeedometerUnits.Both)       { Int(buf, ref n, s.Kmh); Put(buf, ref n, KmhBoth); Put(buf, ref n, gap); Put(buf, ref n, Small); Tenths(buf, ref n, s.MsTenths); Put(buf, ref n, MsTail); }
            else                                             { Int(buf, ref n, s.Kmh); Put(buf, ref n, KmhTail); }
            if (s.Flying)
            {
                Put(buf, ref n, Line);
                if (s.ClimbTenths == 0) { Put(buf, ref n, Level); }
                else
                {
                    // The sign picks the arrow or the word, and the magnitude follows, so
                    // ClimbTenths -23 gives "↓ 2.3 m/s" or "Diving 2.3 m/s".
                    Put(buf, ref n, s.ClimbTenths > 0 ? (arrows ? Up : UpWord) : (arrows ? Down : DownWord));
                    Tenths(buf, ref n, Math.Abs(s.ClimbTenths));
                    Put(buf, ref n, Ms);
                }
                Put(buf, ref n, gap);
                Int(buf, ref n, s.Height);
                Put(buf, ref n, s.OverWater ? AboveWater : AboveGround);
                Put(buf, ref n, Small);
            }
            if (s.Stamina >= 0)
            {
                Put(buf, ref n, Line);
                Put(buf, ref n, StaminaHead);
                Int(buf, ref n, s.Stamina);
                Put(buf, ref n, StaminaTail);
                Put(buf, ref n, Small);
            }
            return n;
        }

        private static void Put(char[] buf, ref int n, string s)
        {
            for (int i = 0; i < s.Length && n < buf.Length; i++) { buf[n++] = s[i]; }
        }

        private static void Put(char[] buf, ref int n, char c) { if (n < buf.Length) { buf[n++] = c; } }

        internal static void Int(char[] buf, ref int n, int v)
        {
            // int.MinValue is mapped to int.MaxValue because negating it would overflow.
            if (v < 0) { Put(buf, ref n, '-'); v = v == int.MinValue ? int.MaxValue : -v; }
            int digits = 1;
            // Counts the digits first, so 1234 gives 4, and writes them right to left into their
            // slots.
            for (int t = v; t >= 10; t /= 10) { digits++; }
            // If the digits do not fit, none of them are written. A minus sign already put stays.
            if (n + digits > buf.Length) { return; }
            for (int i = digits - 1; i >= 0; i--) { buf[n + i] = (char)('0' + v % 10); v /= 10; }
            n += digits;
        }

        internal static void Tenths(char[] buf, ref int n, int tenths)
        {
            // The sign is written here, so -7 becomes "-" followed by Int(0), ".", '7', giving
            // "-0.7".
            if (tenths < 0) { Put(buf, ref n, '-'); tenths = tenths == int.MinValue ? int.MaxValue : -tenths; }
            Int(buf, ref n, tenths / 10);
            Put(buf, ref n, '.');
            Put(buf, ref n, (char)('0' + tenths % 10));
        }

        // A size rounded up to a step, and 0 for a size that is not usable.
        internal static float Quantize(float size, float step)
        {
            if (float.IsNaN(size) || size <= 0f) { return 0f; }
            // Size 101 with step 10 gives ceil(10.0999) * 10 = 110. Size 100 gives ceil(9.9999) =
            // 10 and stays 100, because the 0.0001 keeps float error on an exact multiple from
            // adding a step.
            return step <= 0f ? size : (float)Math.Ceiling(size / step - 0.0001) * step;
        }

        // A band of the screen the readout is kept away from.
        internal struct Box
        {
            /// <summary>
            /// Screen coordinates in which YMin is the lower edge, as the tests against screenH
            /// show.
            /// </summary>
            internal float XMin, YMin, XMax, YMax;
            internal Box(float xMin, float yMin, float xMax, float yMax)
            {
                XMin = xMin; YMin = yMin; XMax = xMax; YMax = yMax;
            }
        }

        // What the readout shows, in the steps it is written in.
        internal struct Shown
        {
            internal SpeedometerUnits Units;
            /// <summary>
            /// Kmh, Height and Stamina are whole numbers. MsTenths and ClimbTenths are ten times
            /// the value, and Stamina -1 means no stamina line.
            /// </summary>
            internal int Kmh;
            internal int MsTenths;
            internal bool Flying;
            internal int ClimbTenths;
            internal int Height;
            internal bool OverWater;
            internal int Stamina;
        }

        // A finite, ordered rectangle no taller than a quarter of the screen.
        internal static bool Usable(Box b, float screenH)
        {
            return !float.IsNaN(b.XMin) && !float.IsNaN(b.YMin) && !float.IsNaN(b.XMax) && !float.IsNaN(b.YMax)
                && !float.IsInfinity(b.XMin) && !float.IsInfinity(b.YMin) && !float.IsInfinity(b.XMax) && !float.IsInfinity(b.YMax)
                && b.XMax > b.XMin && b.YMax > b.YMin && !TooBig(b, screenH);
        }

        /// <summary>
        /// A screen height of zero or less turns this test off.
        /// </summary>
        internal static bool TooBig(Box b, float screenH) { return screenH > 0f && (b.YMax - b.YMin) > screenH * BigPart; }

        /// <summary>
        /// Horizontal overlap with open bounds, so a box that only touches an edge does not count.
        /// </summary>
        private static bool Across(Box b, float left, float right) { return b.XMax > left && b.XMin < right; }

        // The height that clears the boxes in the lower part of the screen that reach across the readout, plus a gap;
        // the fallback where nothing is in the way.
        internal static float ClearAbove(Box[] pieces, int count, float left, float right, float screenH,
            float gap, float floor, float fallback, out int used)
        {
            // Bit i of used is set for each box that was counted. Only the first 32 boxes are
            // looked at, one per bit of the int.
            used = 0;
            float top = float.NegativeInfinity;
            for (int i = 0; i < count && i < 32; i++)
            {
                Box b = pieces[i];
                // Only boxes whose lower edge is within the bottom 45% of the screen are counted.
                if (!Usable(b, screenH) || b.YMin > screenH * MostOfScreen || !Across(b, left, right)) { continue; }
                used |= 1 << i;
                // With screenH 1080, a box from 100 to 180 and gap 10, top becomes 190, and Limit
                // keeps it between floor and 486.
                if (b.YMax + gap > top) { top = b.YMax + gap; }
            }
            if (used == 0) { top = fallback; }
            return Limit(top, floor, screenH * MostOfScreen);
        }

        // The distance from the top that clears the boxes in the upper part of the screen that reach across the readout,
        // plus a gap; the fallback where nothing is in the way.
        internal static float ClearBelow(Box[] pieces, int count, float left, float right, float screenH,
            float gap, float floor, float fallback, out int used)
        {
            used = 0;
            float bottom = float.NegativeInfinity;
            for (int i = 0; i < count && i < 32; i++)
            {
                Box b = pieces[i];
                // Only boxes whose upper edge reaches the top 45% of the screen, at or above 55%
                // of its height, are counted.
                if (!Usable(b, screenH) || b.YMax < screenH * 0.55f || !Across(b, left, right)) { continue; }
                used |= 1 << i;
                // The distance from the screen top down to the box's lower edge plus the gap: with
                // screenH 1080, YMin 950 and gap 10 this is 140.
                float below = screenH - b.YMin + gap;
                if (below > bottom) { bottom = below; }
            }
            if (used == 0) { bottom = fallback; }
            return Limit(bottom, floor, screenH * MostOfScreen);
        }

        private static float Limit(float v, float least, float most)
        {
            // When the range is empty, least wins.
            if (most < least) { most = least; }
            return v < least ? least : v > most ? most : v;
        }

        // A duration as "3 min 12 s", a non-finite one as 0.
        internal static string Duration(float seconds)
        {
            // Zero, negative and NaN give 0. 192.4 rounds to 192 and gives "3 min 12 s".
            int n = seconds > 0f && !float.IsNaN(seconds) ? (int)Math.Round(seconds) : 0;
            return n >= 60 ? (n / 60) + " min " + (n % 60) + " s" : n + " s";
        }

        internal static string RideLine(string mount, float seconds, float top, float topRaw,
            bool flew, float topClimb, float topDive, float topHeight)
        {
            // top and topRaw are in m/s, with top also shown in whole km/h; 12.5 m/s gives "45
            // km/h (12.5 m/s as shown; …".
            string line = "Speedometer: you got off the " + (string.IsNullOrEmpty(mount) ? "mount" : mount)
                + " after " + Duration(seconds) + ": top speed " + ToKmPerHour(top).ToString("0")
                + " km/h (" + top.ToString("0.0") + " m/s as shown; the fastest single reading " + topRaw.ToString("0.0") + " m/s)";
            // The flight figures are added only when flew is true.
            if (flew) { line += "; flying, it climbed at most " + topClimb.ToString("0.0") + " m/s, dived at most " + topDive.ToString("0.0") + " m/s and was at most " + topHeight.ToString("0") + " m above the ground or water"; }
            return line + ".";
        }
    }
}
