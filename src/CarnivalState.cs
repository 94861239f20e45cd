using System;

namespace ChaosCarnival
{
    // Shared state for the carnival, packed into an object array for transfer.
    public class CarnivalState
    {
        public int CursedViewID = -1;          // the cursed valuable (-1 = none)
        public int CursedHolderViewID = -1;    // player currently holding the cursed valuable
        public int[] GoblinViewIDs = Array.Empty<int>();
        public string KlutzName = "";
        public int LotteryViewID = -1;
        public float LotteryValue = 0f;        // 0 = not spun yet
        public int ToiletViewID = -1;
        public int MeltdownViewID = -1;
        public float MeltdownValue = 0f;
        public bool MeltdownLocked = false;
        public int CurseType = 0;              // the cursed valuable's CurseKind
        public int[] InfectedViewIDs = Array.Empty<int>();
        public string[] TallyNames = Array.Empty<string>();
        public float[] TallyDamage = Array.Empty<float>();
        public float[] ToiletPos = Array.Empty<float>();   // empty = default park spot, else [x,y,z]
        public bool BlackoutActive = false;    // storm blackout event currently running
        public float[] PortalExit = Array.Empty<float>();  // roaming jester-hat exit portal pos
        public float[] PortalEntry = Array.Empty<float>(); // roaming jester-hat entry portal pos
        public int PowerUpViewID = -1;          // player riding the power-up (-1 = none)
        public int PowerUpPhase = 0;            // 0 none, 1 buff, 2 penalty
        public int TokenViewID = -1;            // wheel token ball (-1 = none)
        public int PossessedPlayerViewID = -1;  // possessed player (-1 = none)
        public int RouletteOutbreak = 0;        // 0 none, 1 bubble guts, 2 jitter
        public float[] PortalData = Array.Empty<float>();  // one record per gun: id, flags, exit and entry pos/dir
        public int DoppelgangerViewID = -1;     // Mirror Jester entity (-1 = none)
        public string StolenIdentityName = "";  // name of the player whose skin was stolen
        public int DoppelgangerTargetViewID = -1; // view ID of target player
        public int DoppelgangerPhase = 0;       // 0 none, 1 mirror, 2 hunting
        public int[] WeenieBoxViewIDs = Array.Empty<int>(); // spawned weenie boxes to highlight

        // RaiseEvent content is POD-only: values either arrive as primitives or
        // as a Unity array boxed as object, so "as X[]" is unreliable. These
        // forgiving readers convert via the actual boxed array / IConvertible.
        public object[] Pack() => new object[]
        {
            CursedViewID, CursedHolderViewID, GoblinViewIDs, KlutzName,
            LotteryViewID, LotteryValue, ToiletViewID,
            MeltdownViewID, MeltdownValue, MeltdownLocked,
            CurseType, InfectedViewIDs,
            TallyNames, TallyDamage, ToiletPos,
            BlackoutActive, PortalExit, PortalEntry, PowerUpViewID, PowerUpPhase,
            TokenViewID, PossessedPlayerViewID, RouletteOutbreak,
            PortalData, DoppelgangerViewID, StolenIdentityName, DoppelgangerTargetViewID, DoppelgangerPhase,
            WeenieBoxViewIDs
        };

        /// <summary>
        /// Rebuilds state from a received array, reading each field by its fixed index in Pack's
        /// order. Adding a field means appending it at the end of both methods, or every later
        /// index shifts.
        /// </summary>
        public static CarnivalState Unpack(object[] d)
        {
            // A null payload yields all defaults: IDs -1, phases 0, arrays empty, strings empty.
            if (d == null) return new CarnivalState();
            return new CarnivalState
            {
                CursedViewID = I(d, 0),
                CursedHolderViewID = I(d, 1),
                GoblinViewIDs = A(d, 2),
                KlutzName = S(d, 3),
                LotteryViewID = I(d, 4),
                LotteryValue = F(d, 5),
                ToiletViewID = I(d, 6),
                MeltdownViewID = I(d, 7),
                MeltdownValue = F(d, 8),
                MeltdownLocked = B(d, 9),
                CurseType = I(d, 10, 0),
                InfectedViewIDs = A(d, 11),
                TallyNames = StrArr(d, 12),
                TallyDamage = FArr(d, 13),
                ToiletPos = FArr(d, 14),
                BlackoutActive = B(d, 15),
                PortalExit = FArr(d, 16),
                PortalEntry = FArr(d, 17),
                PowerUpViewID = I(d, 18, -1),
                PowerUpPhase = I(d, 19, 0),
                TokenViewID = I(d, 20, -1),
                PossessedPlayerViewID = I(d, 21, -1),
                RouletteOutbreak = I(d, 22, 0),
                PortalData = FArr(d, 23),
                DoppelgangerViewID = I(d, 24, -1),
                StolenIdentityName = S(d, 25),
                DoppelgangerTargetViewID = I(d, 26, -1),
                DoppelgangerPhase = I(d, 27, 0),
                WeenieBoxViewIDs = A(d, 28)
            };
        }

        /// <summary>
        /// Each reader returns its fallback when the index is past the end, the slot is null, or
        /// conversion throws, so one bad slot never aborts the whole unpack.
        /// </summary>
        private static bool B(object[] d, int i, bool fb = false)
        {
            if (i >= d.Length || d[i] == null) return fb;
            try { return Convert.ToBoolean(d[i]); } catch { return fb; }
        }

        private static float F(object[] d, int i, float fb = 0f)
        {
            if (i >= d.Length || d[i] == null) return fb;
            try { return Convert.ToSingle(d[i]); } catch { return fb; }
        }

        /// <summary>
        /// Accepts any boxed array whose elements convert to float, for example an int[] {1,2,3}
        /// becomes {1f,2f,3f}.
        /// </summary>
        private static float[] FArr(object[] d, int i)
        {
            if (i >= d.Length || d[i] == null) return Array.Empty<float>();
            try
            {
                // The exact-type case returns the received array itself rather than a copy.
                if (d[i] is float[] exact) return exact;
                // A non-array value makes this cast throw, and the catch turns that into an empty
                // array.
                var arr = (Array)d[i];
                var res = new float[arr.Length];
                for (int k = 0; k < arr.Length; k++) res[k] = Convert.ToSingle(arr.GetValue(k));
                return res;
            }
            catch { return Array.Empty<float>(); }
        }

        /// <summary>
        /// The default fallback is -1, the "none" value for view IDs, so int fields like CurseType
        /// must pass 0 explicitly.
        /// </summary>
        private static int I(object[] d, int i, int fb = -1)
        {
            if (i >= d.Length || d[i] == null) return fb;
            try { return Convert.ToInt32(d[i]); } catch { return fb; }
        }

        /// <summary>
        /// The same conversion as FArr, for int arrays; a single element that fails to convert
        /// empties the whole result.
        /// </summary>
        private static int[] A(object[] d, int i)
        {
            if (i >= d.Length || d[i] == null) return Array.Empty<int>();
            try
            {
                if (d[i] is int[] exact) return exact;
                var arr = (Array)d[i];
                var res = new int[arr.Length];
                for (int k = 0; k < arr.Length; k++) res[k] = Convert.ToInt32(arr.GetValue(k));
                return res;
            }
            catch { return Array.Empty<int>(); }
        }

        private static string S(object[] d, int i, string fb = "")
        {
            if (i >= d.Length || d[i] == null) return fb;
            try { return Convert.ToString(d[i]); } catch { return fb; }
        }

        /// <summary>
        /// Null elements inside the array become empty strings through Convert.ToString.
        /// </summary>
        private static string[] StrArr(object[] d, int i)
        {
            if (i >= d.Length || d[i] == null) return Array.Empty<string>();
            try
            {
                if (d[i] is string[] exact) return exact;
                var arr = (Array)d[i];
                var res = new string[arr.Length];
                for (int k = 0; k < arr.Length; k++) res[k] = Convert.ToString(arr.GetValue(k));
                return res;
            }
            catch { return Array.Empty<string>(); }
        }
    }
}
