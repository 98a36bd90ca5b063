/*
 * Maps Rush strike segments to an animation clip and a frame range, and eases through those frames
 * over a fixed 0.34 s per segment. The first 0.12 s runs from the start frame to the contact
 * frame, and the remaining 0.22 s runs from contact to end. Next steps through the table in order,
 * and RandomSegment picks any segment except the previous one. Clip and Frame wrap the index
 * modulo the table length.
 */
using System;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>Timed Rush entries whose poses are measured at 30 FPS: wind-up, contact, then carry-through.</summary>
    internal static class AssaultTiming
    {
        /// <summary>
        /// Equals ContactTime plus the 0.22 s carry-through that Frame uses after contact.
        /// </summary>
        internal const float Duration = .34f;
        internal const float ContactTime = .12f;

        private readonly struct Strike
        {
            internal readonly string Clip;
            internal readonly int Start;
            internal readonly int Contact;
            internal readonly int End;

            internal Strike(string clip, int start, int contact, int end)
            {
                Clip = clip;
                Start = start;
                Contact = contact;
                End = end;
            }
        }

        /// <summary>
        /// There are 36 entries of clip, start, contact and end frames. Within each clip, each
        /// entry's end equals the next entry's start, so consecutive segments chain without a jump.
        /// </summary>
        private static readonly Strike[] Strikes =
        {
            new Strike("GTG_attack_A", 0, 2, 8), new Strike("GTG_attack_A", 8, 13, 18),
            new Strike("GTG_attack_A", 18, 23, 27), new Strike("GTG_attack_A", 27, 31, 37),
            new Strike("GTG_attack_A", 37, 43, 49), new Strike("GTG_attack_B", 0, 8, 13),
            new Strike("GTG_attack_B", 13, 17, 23), new Strike("GTG_attack_B", 23, 28, 35),

            new Strike("GTG_Blue_attack_A", 0, 7, 10), new Strike("GTG_Blue_attack_A", 10, 14, 20),
            new Strike("GTG_Blue_attack_A", 20, 24, 29), new Strike("GTG_Blue_attack_A", 29, 32, 37),
            new Strike("GTG_Blue_attack_A", 37, 47, 56), new Strike("GTG_Blue_attack_A", 56, 63, 72),
            new Strike("GTG_Blue_attack_A", 72, 80, 83), new Strike("GTG_Blue_attack_A", 83, 86, 96),
            new Strike("GTG_Blue_attack_B", 0, 8, 12), new Strike("GTG_Blue_attack_B", 12, 17, 23),
            new Strike("GTG_Blue_attack_B", 23, 30, 34), new Strike("GTG_Blue_attack_B", 34, 43, 46),
            new Strike("GTG_Blue_attack_B", 46, 51, 56), new Strike("GTG_Blue_attack_B", 56, 62, 73),

            new Strike("GTG_Cape_attackA", 0, 8, 12), new Strike("GTG_Cape_attackA", 12, 16, 19),
            new Strike("GTG_Cape_attackA", 19, 22, 28), new Strike("GTG_Cape_attackA", 28, 34, 39),
            new Strike("GTG_Cape_attackA", 39, 45, 49), new Strike("GTG_Cape_attackA", 49, 56, 61),
            new Strike("GTG_Cape_attackA", 61, 67, 73), new Strike("GTG_Cape_attackA", 73, 81, 88),
            new Strike("GTG_Cape_attackB", 0, 11, 14), new Strike("GTG_Cape_attackB", 14, 22, 24),
            new Strike("GTG_Cape_attackB", 24, 32, 36), new Strike("GTG_Cape_attackB", 36, 41, 48),
            new Strike("GTG_Cape_attackB", 48, 55, 59), new Strike("GTG_Cape_attackB", 59, 70, 80)
        };

        internal static int SegmentCount => Strikes.Length;

        /// <summary>
        /// Wraps at the table end, for example Next(35) is 0.
        /// </summary>
        internal static int Next(int segment) => (segment + 1) % SegmentCount;

        /// <summary>Chooses from the n-1 entries other than the previous one without bias toward a neighbor.</summary>
        internal static int RandomSegment(int previous, int draw)
        {
            // An out-of-range previous, such as -1, means there is nothing to avoid, so the whole
            // range is allowed.
            if (previous < 0 || previous >= SegmentCount) return Math.Clamp(draw, 0, SegmentCount - 1);
            int chosen = Math.Clamp(draw, 0, SegmentCount - 2);
            // A draw of 0..n-2 maps one-to-one onto every index except previous. With previous 5,
            // draws of 4, 5 and 34 give 4, 6 and 35.
            return chosen >= previous ? chosen + 1 : chosen;
        }

        internal static string Clip(int segment) => Strikes[segment % SegmentCount].Clip;

        internal static float Frame(int segment, float age)
        {
            Strike strike = Strikes[segment % SegmentCount];
            // For segment 0 (frames 0, 2, 8), age 0.06 gives frame 1 and age 0.23 gives 2 + 6×0.5
            // = 5. Ages past 0.34 hold at frame 8.
            return age <= ContactTime
                ? strike.Start + (strike.Contact - strike.Start) * Math.Clamp(age / ContactTime, 0f, 1f)
                : strike.Contact + (strike.End - strike.Contact) * Math.Clamp((age - ContactTime) / .22f, 0f, 1f);
        }
    }
}
