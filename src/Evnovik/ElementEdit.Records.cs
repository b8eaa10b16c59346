/*
 * Defines the immutable value shapes nested in the static partial class ElementEdit: records, a
 * record struct and init-only classes whose values are fixed once built. Pose, EndMate and
 * JoinChange write their constructors and Deconstruct methods by hand. Callers can therefore build
 * them positionally and take them apart with tuple-style deconstruction, as with positional
 * records. SegReq and RoofReentrant get the same members generated from their positional
 * declarations.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit {

    /// <summary>
    /// As a readonly record struct, Pose is copied by value, and two poses are equal only when Id,
    /// X, Y and Rot all match.
    /// </summary>
    public readonly record struct Pose
    {
        public string Id { get; init; } public double X { get; init; } public double Y { get; init; } public double Rot { get; init; }
        public Pose(string Id, double X, double Y, double Rot) { this.Id = Id; this.X = X; this.Y = Y; this.Rot = Rot; }
        /// <summary>
        /// Supports patterns such as var (id, x, y, rot) = pose, in that order.
        /// </summary>
        public void Deconstruct(out string Id, out double X, out double Y, out double Rot) { Id = this.Id; X = this.X; Y = this.Y; Rot = this.Rot; }
    }

    /// <summary>
    /// As a sealed record class, EndMate is a reference type whose equality still compares Id and
    /// End by value.
    /// </summary>
    public sealed record EndMate
    {
        public string Id { get; init; } public string End { get; init; }
        public EndMate(string Id, string End) { this.Id = Id; this.End = End; }
        public void Deconstruct(out string Id, out string End) { Id = this.Id; End = this.End; }
    }

    public sealed record JoinChange
    {
        public string A { get; init; } public string B { get; init; } public string V { get; init; }
        public JoinChange(string A, string B, string V) { this.A = A; this.B = B; this.V = V; }
        public void Deconstruct(out string A, out string B, out string V) { A = this.A; B = this.B; V = this.V; }
    }

    public sealed class LineReq
    {
        public double X { get; init; } public double Y { get; init; } public double X2 { get; init; } public double Y2 { get; init; }
        public double BaseOff { get; init; } public double TopOff { get; init; } public double UnconnH { get; init; }
        /// <summary>
        /// The string properties start as "", so unset ones are never null.
        /// </summary>
        public string Fam { get; init; } = ""; public string Type { get; init; } = ""; public string Base { get; init; } = "";
        public string YJust { get; init; } = ""; public string ZJust { get; init; } = ""; public string Top { get; init; } = "";
        /// <summary>
        /// Grid and Grid2 have no initializer and stay null unless a caller sets them.
        /// </summary>
        public IReadOnlyList<string> Grid { get; init; } public IReadOnlyList<string> Grid2 { get; init; }
        public double Bulge { get; init; } public double ZA { get; init; } public double ZB { get; init; }
    }

    public sealed class SpanReq
    {
        public double BaseOff { get; init; } public double TopOff { get; init; } public double UnconnH { get; init; }
        public string Fam { get; init; } = ""; public string Type { get; init; } = ""; public string Base { get; init; } = "";
        public string YJust { get; init; } = ""; public string ZJust { get; init; } = ""; public string Top { get; init; } = "";
        /// <summary>
        /// Grids stays null unless set, and as an IReadOnlyCollection it offers counting and
        /// enumeration but no indexing.
        /// </summary>
        public IReadOnlyCollection<string> Grids { get; init; }
    }

    public sealed partial class SketchReq
    {
        public double X { get; init; } public double Y { get; init; }
    }

    /// <summary>
    /// SegReq carries the same endpoint, bulge and grid fields as LineReq, without the family, type
    /// and level settings.
    /// </summary>
    public sealed record SegReq(double X, double Y, double X2, double Y2, double Bulge, IReadOnlyList<string> Grid, IReadOnlyList<string> Grid2);

    public sealed class HostedReq
    {
        public double X { get; init; } public double Y { get; init; }
        public string Fam { get; init; } = ""; public string Type { get; init; } = "";
        /// <summary>
        /// Host defaults to "", and Facing and Mirror default to false.
        /// </summary>
        public double T { get; init; } public double Sill { get; init; } public string Host { get; init; } = ""; public bool Facing { get; init; } public bool Mirror { get; init; }
    }

    public sealed record RoofReentrant(int Edge, int Vertex, bool In, bool Arc);

    /// <summary>
    /// Private, so it is only built and read inside ElementEdit.
    /// </summary>
    private sealed record SplitEdge((double X, double Y) A, double Bu, int Id, RoofEdge R);
}
