/*
 * Schedules a hoist cage's up-and-down trips as timed pose dictionaries. AnimHoistParams derives
 * the travel distance, travel time, trip duration and end time from speed, dwell times and door
 * timing. AnimHoistCycle.Plan walks a running clock through each trip: optionally close the door,
 * travel up, optionally open it, dwell, optionally close it, travel down, optionally open it, and
 * dwell. Each pose maps the cage id to its height and, when the cage has a door, the door id to a
 * leaf value.
 */
using System;
using System.Collections.Generic;

namespace GalvoFen.Anim4D
{
    /// <summary>Tham số chu kỳ của lồng máy tải.</summary>
    public sealed class AnimHoistParams
    {
        public string Cage { get; set; } = "";
        public double Low { get; set; }
        public double High { get; set; }
        public double Start { get; set; }
        public int Trips { get; set; } = 1;
        public double Speed { get; set; } = 36.0;
        public double DoorTime { get; set; } = 3.0;
        public double DwellTop { get; set; } = 10.0;
        public double DwellBottom { get; set; } = 10.0;

        /// <summary>
        /// Without a cage, the raw High/Low difference is used. With a cage, both levels are mapped
        /// through ReachFloor first.
        /// </summary>
        public double Distance(AnimHoistCage cage)
        {
            if (cage == null) return Math.Abs(High - Low);
            return Math.Abs(cage.ReachFloor(High) - cage.ReachFloor(Low));
        }

        public double TravelTime(AnimHoistCage cage)
        {
            // Distance per minute of speed, converted to seconds. For example, 12 at speed 36
            // gives 12 / 36 * 60 = 20. Both the speed and the result are floored at 1.
            return Math.Max(1.0, Distance(cage) / Math.Max(1.0, Speed) * 60.0);
        }

        public double TripTime(AnimHoistCage cage)
        {
            // A door opens and closes once at each end, hence four door moves. With DoorTime 3,
            // travel 20 and both dwells 10, a trip lasts 2 * 20 + 10 + 10 + 12 = 72.
            double doors = HasDoor(cage) ? Math.Max(0.0, DoorTime) * 4.0 : 0.0;
            return 2.0 * TravelTime(cage) + DwellTop + DwellBottom + doors;
        }

        public double End(AnimHoistCage cage) => Math.Round(Start + Math.Max(1, Trips) * TripTime(cage), 2);

        /// <summary>
        /// A door counts only when both its id and its open value are set; a missing closed value
        /// later defaults to 0.
        /// </summary>
        public static bool HasDoor(AnimHoistCage cage) => cage?.Door != null && cage.DoorOpen != null;
    }

    /// <summary>Sinh poses cho lồng máy tải.</summary>
    public static class AnimHoistCycle
    {
        public static List<(double T, Dictionary<string, double> Pose)> Plan(AnimHoistParams p, AnimHoistCage c)
        {
            var poses = new List<(double T, Dictionary<string, double> Pose)>();
            // A null params or cage gives an empty pose list.
            if (p == null || c == null) return poses;

            bool door = AnimHoistParams.HasDoor(c);
            double open = c.DoorOpen ?? 0.0;
            double closed = c.DoorClosed ?? 0.0;
            // Target heights are clamped by the cage and rounded to three decimals before they go
            // into poses.
            double low = Clamped(c, p.Low);
            double high = Clamped(c, p.High);
            double doorTime = Math.Max(0.0, p.DoorTime);
            double travel = p.TravelTime(c);
            // t accumulates unrounded durations; only the stored keyframe times are rounded, so
            // rounding does not drift across trips.
            double t = p.Start;
            int trips = Math.Clamp(p.Trips, 1, 50);

            for (int i = 0; i < trips; i++)
            {
                if (door)
                {
                    // Each pose is stamped at the end of its move. The first keyframe is therefore
                    // the closed door at the low level after one door time, not at Start.
                    poses.Add((Round(t + doorTime), Pose(c, low, door, closed)));
                    t += doorTime;
                }

                poses.Add((Round(t + travel), Pose(c, high, door, closed)));
                t += travel;

                if (door)
                {
                    poses.Add((Round(t + doorTime), Pose(c, high, door, open)));
                    t += doorTime;
                }

                poses.Add((Round(t + p.DwellTop), Pose(c, high, door, open)));
                t += p.DwellTop;

                if (door)
                {
                    poses.Add((Round(t + doorTime), Pose(c, high, door, closed)));
                    t += doorTime;
                }

                poses.Add((Round(t + travel), Pose(c, low, door, closed)));
                t += travel;

                if (door)
                {
                    poses.Add((Round(t + doorTime), Pose(c, low, door, open)));
                    t += doorTime;
                }

                poses.Add((Round(t + p.DwellBottom), Pose(c, low, door, open)));
                t += p.DwellBottom;
            }

            return poses;
        }

        private static double Clamped(AnimHoistCage c, double z) => Math.Round(c.ClampedValue(z), 3);

        private static double Round(double t) => Math.Round(t, 2);

        private static Dictionary<string, double> Pose(AnimHoistCage c, double cage, bool door, double leaf)
        {
            // The cage height is keyed by the cage id; a door leaf is added only when the door
            // exists.
            var pose = new Dictionary<string, double> { [c.Id] = cage };
            if (door) pose[c.Door] = leaf;
            return pose;
        }
    }
}
