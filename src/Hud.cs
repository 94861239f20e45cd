/*
 * Draws an IMGUI overlay each time Draw runs: a centered banner, a possession countdown and the
 * accident tally board. The banner has two modes that share one rect. After StartSpin it flips
 * random slot labels until the spin window ends; otherwise it shows the last Net.OnBroadcast text
 * and fades it out. A broadcast that arrives mid-spin ends the spin at once. The countdown and the
 * board read Net.State, and the backdrop texture and styles are created lazily and shared by all
 * three parts.
 */
using System;
using ChaosCarnival.Features;
using UnityEngine;

namespace ChaosCarnival
{
    // Lightweight IMGUI overlay: the accident tally board.
    public static class Hud
    {
        /// <summary>
        /// A one-pixel translucent backdrop stretched behind every panel. It also marks that
        /// EnsureStyles has already run.
        /// </summary>
        static Texture2D _bg;
        static GUIStyle _title, _row, _rowKlutz, _banner, _timer;
        static string _bannerText;
        static float _bannerUntil;

        /// <summary>
        /// At -1, Time.time &lt; _spinUntil stays false, so no spin shows until StartSpin sets a
        /// window.
        /// </summary>
        static float _spinStart = -1f;
        static float _spinUntil = -1f;
        static float _nextFlip;
        static string _spinLabel = "";
        /// <summary>
        /// Labels flashed at random during a spin. None of them is tied to the real result.
        /// </summary>
        static readonly string[] SpinLabels =
        {
            "x2 JACKPOT!!", "x1.5 WINNER!", "NOTHING...", "x0.75 TAX", "x0.5 BUST!!",
            "MONSTER NAP", "HEALING WAVE", "BANKRUPT!!", "SACRIFICE!", "BUBBLE GUTS!",
            "GOLDEN RAIN!", "LIGHTS OUT!", "GRAVE ROBBER!", "JITTERS!"
        };

        /// <summary>
        /// Resetting _nextFlip to 0 makes the next draw pick a label right away.
        /// </summary>
        public static void StartSpin(float seconds)
        {
            _spinStart = Time.time;
            _spinUntil = Time.time + seconds;
            _nextFlip = 0f;
        }

        /// <summary>
        /// A static constructor runs on the first use of Hud, so the broadcast handler is attached
        /// once, and only from that point on.
        /// </summary>
        static Hud()
        {
            Net.OnBroadcast += (text, seconds) =>
            {
                _bannerText = text;
                _bannerUntil = Time.time + seconds;
                // Cancelling the spin lets the real outcome replace the reels immediately.
                _spinUntil = -1f;
                // Failures from the big-message call are ignored, so the banner state set above
                // still stands.
                try { SemiFunc.UIBigMessage(text, "🎰", 1.1f, Color.yellow, Color.white); } catch { }
            };
        }

        public static void Draw()
        {
            if (!Plugin.Enabled) return;

            // The banner and the timer are drawn before the config and visibility checks, so they
            // appear even when the board is hidden.
            DrawBanner();
            DrawPossessionTimer();

            if (!Plugin.CfgHud.Value || !ShouldShow()) return;
            EnsureStyles();

            var state = Net.State;
            // At least one row is reserved so the empty-board message fits. With three names and a
            // klutz, h = 52 + 60 + 22 = 134 pixels.
            int n = Mathf.Max(1, state.TallyNames.Length);
            float w = 250f;
            float h = 52f + 20f * n + (string.IsNullOrEmpty(state.KlutzName) ? 0f : 22f);
            var rect = new Rect(Screen.width - w - 18f, 80f, w, h);
            GUI.DrawTexture(rect, _bg, ScaleMode.StretchToFill);
            GUILayout.BeginArea(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, rect.height - 12f));
            GUILayout.Label("ACCIDENT TALLY", _title);
            if (state.TallyNames.Length == 0)
            {
                GUILayout.Label("Clean record... so far.", _row);
            }
            else
            {
                // Both arrays bound the loop, so if one is shorter, the extra entries of the other
                // are not shown.
                for (int i = 0; i < state.TallyNames.Length && i < state.TallyDamage.Length; i++)
                {
                    var isKlutz = state.TallyNames[i].Equals(state.KlutzName, StringComparison.OrdinalIgnoreCase);
                    // Klutz matching is case-insensitive, so an empty klutz name highlights no
                    // named row. F0 rounds the damage, so 1234.6 shows as $1235.
                    GUILayout.Label($"{state.TallyNames[i]}  —  ${state.TallyDamage[i]:F0}",
                        isKlutz ? _rowKlutz : _row);
                }
            }
            if (!string.IsNullOrEmpty(state.KlutzName))
                GUILayout.Label("CURRENT KLUTZ: " + state.KlutzName, _rowKlutz);
            GUILayout.EndArea();
        }

        static void DrawBanner()
        {
            // Ticket Machine slot reels: fake labels flip fast and slow to a stop
            // right as the server calls UIBigMessage with the real outcome.
            if (Time.time < _spinUntil)
            {
                EnsureStyles();
                if (Time.time >= _nextFlip)
                {
                    // progress runs from 0 to 1 across the window, and squaring it keeps flips
                    // fast early, then slows them sharply. Halfway gives 0.07 + 0.43 × 0.25 ≈ 0.18
                    // s between labels, reaching 0.5 s at the end.
                    float progress = Mathf.Clamp01((Time.time - _spinStart) / (_spinUntil - _spinStart));
                    _spinLabel = SpinLabels[UnityEngine.Random.Range(0, SpinLabels.Length)];
                    _nextFlip = Time.time + Mathf.Lerp(0.07f, 0.5f, progress * progress);
                }
                var spinRect = new Rect(Screen.width * 0.5f - 320f, Screen.height * 0.12f, 640f, 46f);
                GUI.DrawTexture(spinRect, _bg, ScaleMode.StretchToFill);
                GUI.Label(spinRect, "THE WHEEL SPINS...  [ " + _spinLabel + " ]", _banner);
                // Returning here hides any broadcast banner while the reels spin.
                return;
            }

            if (string.IsNullOrEmpty(_bannerText) || Time.time > _bannerUntil) return;
            EnsureStyles();
            // Alpha fades over the last 0.6 s. With 0.3 s left, a = 0.5 and the backdrop draws at
            // 0.425.
            float a = Mathf.Clamp01((_bannerUntil - Time.time) / 0.6f);
            // GUI.color is global IMGUI state, so it is restored afterwards to avoid tinting
            // whatever draws next.
            var prev = GUI.color;
            var rect = new Rect(Screen.width * 0.5f - 320f, Screen.height * 0.12f, 640f, 46f);
            GUI.color = new Color(1f, 1f, 1f, a * 0.85f);
            GUI.DrawTexture(rect, _bg, ScaleMode.StretchToFill);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.Label(rect, _bannerText, _banner);
            GUI.color = prev;
        }

        static void DrawPossessionTimer()
        {
            if (Net.State.PossessedPlayerViewID == -1) return;
            EnsureStyles();

            float startTime = Curses.PossessionStartTime;
            float elapsed = Time.time - startTime;
            // A start time of zero or below counts as not started. A start time in the future is
            // skipped rather than shown as more than the full 300 s.
            if (startTime <= 0f || elapsed < 0f) return;
            const float duration = 300f;
            float remaining = Mathf.Max(0f, duration - elapsed);

            // With 125.4 s remaining, the text reads 2:05.
            int minutes = Mathf.FloorToInt(remaining / 60f);
            int seconds = Mathf.FloorToInt(remaining % 60f);
            string timerText = $"⏰ POSSESSION  {minutes}:{seconds:D2}";

            bool urgent = remaining < 60f;
            var prev = GUI.color;
            if (urgent)
            {
                // In the last minute the sine at 4 rad/s swings pulse between 0.2 and 1.0, so the
                // green channel flickers between 0.06 and 0.3, giving a red-orange throb.
                float pulse = 0.6f + 0.4f * Mathf.Sin(Time.time * 4f);
                GUI.color = new Color(1f, pulse * 0.3f, 0.2f, 0.95f);
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.9f);
            }

            var rect = new Rect(Screen.width * 0.5f - 160f, Screen.height * 0.06f, 320f, 38f);
            GUI.DrawTexture(rect, _bg, ScaleMode.StretchToFill);
            GUI.Label(rect, timerText, _timer);
            GUI.color = prev;
        }

        static bool ShouldShow()
        {
            // Fields are read by name. A missing field reads as false, and any exception leaves
            // the board hidden.
            try
            {
                var pa = PlayerAvatar.instance;
                if (pa != null && Fx.GetField<bool>(pa, "isDisabled")) return true; // dead / spectating
                var mt = MapToolController.instance;
                if (mt != null && Fx.GetField<bool>(mt, "Active")) return true;     // holding the map
            }
            catch { }
            return false;
        }

        static void EnsureStyles()
        {
            // All styles are built together, so a non-null backdrop means every style already
            // exists.
            if (_bg != null) return;
            _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _bg.SetPixel(0, 0, new Color(0.05f, 0.02f, 0.08f, 0.82f));
            _bg.Apply();

            _title = new GUIStyle { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.85f, 0.2f) } };
            _row = new GUIStyle { fontSize = 13, normal = { textColor = Color.white } };
            _rowKlutz = new GUIStyle { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.35f, 0.3f) } };
            _banner = new GUIStyle { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.9f, 0.4f) } };
            _timer = new GUIStyle { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.6f, 0.2f) } };
        }
    }
}
