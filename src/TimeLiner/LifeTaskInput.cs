/*
 * Holds plain timeline data: an immutable record for one task input with its index, type, time
 * range and ids, and a mutable span whose bounds only this assembly can move and whose integer
 * task list starts empty for callers to fill.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using GalvoFen.Models;

namespace GalvoFen.TimeLiner
{
    public readonly record struct LifeTaskInput(
        int Index,
        Sim4DTaskType Type,
        DateTime Start,
        DateTime Finish,
        IReadOnlyList<string> Ids);

    public sealed class LifeSpan
    {
        public DateTime Start { get; internal set; }
        public DateTime Finish { get; internal set; }
        public List<int> Tasks { get; } = new();

        public LifeSpan(Sim4DTaskType type, DateTime start, DateTime finish)
        {
            Type = type;
            Start = start;
            Finish = finish;
        }

        public Sim4DTaskType Type { get; }
    }
}
