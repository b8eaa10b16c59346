/*
 * Plans an excavator's repeated dig-and-dump motion as a timed list of reach targets. Plan reads
 * an AnimDigParams and, for each round, emits six AnimDigStep entries at fixed fractions of the
 * cycle length: plunge into a cut point, pull, raise, swing to the dump point, hold open, and
 * return above the dig point. Index 1 of each position array is the coordinate that depth,
 * clearance and raise adjust. Step stamps each entry with a time rounded to two decimals and a
 * 1-based round number.
 */
using System;
using System.Collections.Generic;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Tham số chu kỳ đào máy xúc.
    /// </summary>
    public sealed class AnimDigParams
    {
        public double Start { get; set; }
        /// <summary>
        /// Uses Count and Cycle as stored; with defaults and Start 0 this gives 0 + 3 * 18 = 54.
        /// </summary>
        public double End => Start + Count * Cycle;
        public int Count { get; set; } = 3;
        public double Cycle { get; set; } = 18.0;
        public double[] Dig { get; set; } = new double[3];
        public double[] Dump { get; set; } = new double[3];
        public double FirstDepth { get; set; } = 0.3;
        public double DepthStep { get; set; } = 0.3;
        public double Drag { get; set; } = 1.5;
        public double Clearance { get; set; } = 1.5;
    }

    public sealed class AnimDigStep
    {
        public double T { get; init; }
        public int Cycle { get; init; }
        public string Label { get; init; } = "";
        public bool Soft { get; init; }
        public AnimReachSpec Spec { get; init; } = new();
    }

    /// <summary>
    /// Lập lịch khoét, đổ rồi trở lại.
    /// </summary>
    public static class AnimDigCycle
    {
        public static List<AnimDigStep> Plan(AnimDigParams p)
        {
            var steps = new List<AnimDigStep>();
            // Null params or position arrays shorter than three elements yield an empty plan
            // rather than an exception.
            if (p == null || p.Dig == null || p.Dump == null || p.Dig.Length < 3 || p.Dump.Length < 3) return steps;
            // Round count is clamped to 1..50 and the cycle to at least 4 seconds, so zero or
            // negative input still gives a usable schedule.
            int rounds = Math.Clamp(p.Count, 1, 50);
            double cycle = Math.Max(4.0, p.Cycle);
            // Raise height is the higher of dump height plus clearance and dig height plus 1. For
            // example, Dig[1] 0, Dump[1] 2 and Clearance 1.5 give max(3.5, 1) = 3.5.
            double raise = Math.Max(p.Dump[1] + p.Clearance, p.Dig[1] + 1.0);
            double[] dumpClear = { p.Dump[0], p.Dump[1] + p.Clearance, p.Dump[2] };
            for (int i = 0; i < rounds; i++)
            {
                double t0 = p.Start + i * cycle;
                // The cut deepens each round. With defaults, round 0 cuts 0.3 below Dig[1] and
                // round 2 cuts 0.9 below it. A negative total depth is clamped to zero so the cut
                // never rises above the dig point.
                double[] cut = { p.Dig[0], p.Dig[1] - Math.Max(0.0, p.FirstDepth + i * p.DepthStep), p.Dig[2] };
                double drag = Math.Max(0.0, p.Drag);
                // With Start 0 and cycle 18, round 0 steps fall at 3.24, 7.2, 9.9, 12.96, 15.12
                // and 18.0. The last one coincides with the next round's start time.
                steps.Add(Step(t0 + 0.18 * cycle, "cắm gầu", i, false,
                    new AnimReachSpec { P = cut, Att = -10.0 }));
                steps.Add(Step(t0 + 0.4 * cycle, "múc", i, false,
                    new AnimReachSpec { P = cut, Pull = drag, Bucket = "curl" }));
                steps.Add(Step(t0 + 0.55 * cycle, "nâng gầu", i, true,
                    new AnimReachSpec { P = cut, Pull = drag, Y = raise, Bucket = "curl" }));
                steps.Add(Step(t0 + 0.72 * cycle, "quay tới chỗ đổ", i, false,
                    new AnimReachSpec { P = dumpClear, Bucket = "curl" }));
                steps.Add(Step(t0 + 0.84 * cycle, "đổ", i, false,
                    new AnimReachSpec { P = dumpClear, Hold = true, Bucket = "open" }));
                // P is the p.Dig array itself, so every round's return step shares that one array
                // instance.
                steps.Add(Step(t0 + 1.0 * cycle, "quay về", i, true,
                    new AnimReachSpec { P = p.Dig, Y = p.Dig[1] + 1.0, Att = -10.0 }));
            }
            return steps;
        }

        internal static AnimDigStep Step(double t, string label, int i, bool soft, AnimReachSpec spec)
        {
            return new AnimDigStep
            {
                T = Math.Round(t, 2),
                Label = label,
                Cycle = i + 1,
                Soft = soft,
                Spec = spec
            };
        }
    }
}
