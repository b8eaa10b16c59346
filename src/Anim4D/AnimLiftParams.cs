/*
 * Builds a single crane pick-and-place cycle as six timed reach targets for the hook. The top and
 * bottom points fix the hook's offset from the load's base. Shifting Dest by that offset makes the
 * load's bottom land on Dest. Grab and release times exposed on AnimLiftParams use the same 0.35
 * and 0.92 fractions as Plan, with the cycle floored at 8.
 */
using System;
using System.Collections.Generic;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Tham số một chu kỳ giá cẩu.
    /// </summary>
    public sealed class AnimLiftParams
    {
        public string Load { get; set; } = "";
        public double Start { get; set; }
        public double Cycle { get; set; } = 40.0;
        public double[] Dest { get; set; } = new double[3];
        public double Sling { get; set; } = 2.0;
        public double Clearance { get; set; } = 3.0;

        public const double PGrab = 0.35;
        public const double PRelease = 0.92;
        /// <summary>
        /// Start 0 and Cycle 40 give 14 for grab, 36.8 for release and 40 for the end.
        /// </summary>
        public double TGrab => Math.Round(Start + PGrab * Math.Max(8.0, Cycle), 2);
        public double TRelease => Math.Round(Start + PRelease * Math.Max(8.0, Cycle), 2);
        public double End => Math.Round(Start + Math.Max(8.0, Cycle), 2);
    }

    public sealed class AnimLiftStep
    {
        public double T { get; init; }
        public string Label { get; init; } = "";
        public bool Soft { get; init; }
        public AnimReachSpec Spec { get; init; } = new();
    }

    /// <summary>Sinh các bước cho một chu kỳ cẩu.</summary>
    public static class AnimLiftCycle
    {
        public static List<AnimLiftStep> Plan(AnimLiftParams p, double[] top, double[] bottom)
        {
            var steps = new List<AnimLiftStep>();
            // Any null or short position array yields an empty plan.
            if (p == null || p.Dest == null || p.Dest.Length < 3 || top == null || top.Length < 3 || bottom == null || bottom.Length < 3)
                return steps;

            double C = Math.Max(8.0, p.Cycle);
            // The hook sits above the top point by the sling length, and a negative sling counts
            // as zero.
            var hook = new[] { top[0], top[1] + Math.Max(0.0, p.Sling), top[2] };
            // Vector from the load's bottom point to the hook. It is added to the destination so
            // the hook position is what the steps target.
            var carry = new[] { hook[0] - bottom[0], hook[1] - bottom[1], hook[2] - bottom[2] };
            var landed = new[] { p.Dest[0] + carry[0], p.Dest[1] + carry[1], p.Dest[2] + carry[2] };
            // Travel height clears the higher of pickup and drop base by Clearance, shifted into
            // hook terms. For example, bottom[1] 0, hook y 4, Dest[1] 5 and clearance 3 give 5 + 3
            // + 4 = 12.
            double lift = Math.Max(bottom[1], p.Dest[1]) + Math.Max(0.0, p.Clearance) + carry[1];

            // With Start 0 and cycle 40, the steps fall at 10, 14, 20, 32, 36.8 and 40.
            steps.Add(Step(p, C, 0.25, "tới trên vật", true, new[] { hook[0], lift, hook[2] }));
            steps.Add(Step(p, C, 0.35, "hạ móc, gắp vật", false, hook));
            steps.Add(Step(p, C, 0.5, "nâng vật", true, new[] { hook[0], lift, hook[2] }));
            steps.Add(Step(p, C, 0.8, "quay tới chỗ đặt", true, new[] { landed[0], lift, landed[2] }));
            steps.Add(Step(p, C, 0.92, "hạ, đặt vật", false, landed));
            // After release, the hook rises at least 1 above its landed position.
            steps.Add(Step(p, C, 1.0, "nâng móc", true, new[] { landed[0], landed[1] + Math.Max(1.0, p.Sling), landed[2] }));

            return steps;
        }

        private static AnimLiftStep Step(AnimLiftParams p, double cycle, double f, string label, bool soft, double[] target)
        {
            return new AnimLiftStep
            {
                T = Round(p.Start + f * cycle),
                Label = label,
                Soft = soft,
                Spec = new AnimReachSpec { P = target }
            };
        }

        private static double Round(double t) => Math.Round(t, 2);
    }
}
