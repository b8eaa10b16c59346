namespace GalvoFen.Evnovik;

/// <summary>
/// One solid of the active family part.
/// </summary>
/// <param name="Id">The solid's id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Kind"><c>solid</c> or <c>void</c> (an opening).</param>
/// <param name="Cuts">For a <c>void</c>: which elements it cuts —
/// <c>host</c>, else <c>self</c>.</param>
/// <param name="From">Where the solid starts along <see cref="Axis"/>.</param>
/// <param name="To">The other end of that span.</param>
/// <param name="When">The solid's visibility condition.</param>
/// <param name="Mat">The material id, or <c>null</c>.</param>
/// <param name="Axis">The axis the solid lies along.</param>
/// <param name="U">Extent along its first in-plane axis.</param>
/// <param name="V">Extent along its second in-plane axis.</param>
/// <param name="Holes">How many holes the solid carries.</param>
/// <param name="Circle">Whether the face is a circle.</param>
public sealed record FamilyEditSolid(
  string Id,
  string Name,
  string Kind,
  string Cuts,
  string From,
  string To,
  string When,
  string? Mat,
  string Axis,
  string U,
  string V,
  int Holes,
  bool Circle)
{
  /// <summary>The <c>solid</c> / <c>void:host</c> / <c>void:self</c> key.</summary>
  public string KindKey => Kind == "void" ? "void:" + (Cuts == "host" ? "host" : "self") : "solid";
  public bool IsVoid => Kind == "void";
  public string Label => Name.Length > 0 ? Name : Id;
  public string? Material => Mat;
}

/// <summary>
/// One vertex of a profile. All coordinates are strings.
/// </summary>
/// <param name="Index">The vertex number.</param>
/// <param name="Kind"><c>Line</c> or <c>Arc</c>.</param>
/// <param name="U">First in-plane coordinate.</param>
/// <param name="V">Second in-plane coordinate.</param>
/// <param name="DU">Derived du; empty when none.</param>
/// <param name="DV">Derived dv; empty when none.</param>
/// <param name="R">Arc radius — empty except on an Arc.</param>
public sealed record FamilyEditVertex(
  int Index,
  string Kind,
  string U,
  string V,
  string DU,
  string DV,
  string R);

/// <summary>
/// One drawn line of the family part. <see cref="View"/> picks the
/// coordinate pair.
/// </summary>
/// <param name="Id">The line's id.</param>
/// <param name="Name">Display name.</param>
/// <param name="View">The view the line is drawn in.</param>
/// <param name="Sub">The drawing sub-type.</param>
/// <param name="Closed">Closed loop, else an open polyline.</param>
/// <param name="When">Visibility condition.</param>
/// <param name="Lod">Level-of-detail scope; empty when none.</param>
/// <param name="Count">Number of vertices.</param>
public sealed record FamilyEditLine(
  string Id,
  string Name,
  string View,
  string Sub,
  bool Closed,
  string When,
  string Lod,
  int Count)
{
  /// <summary>The view's first in-plane axis — always x.</summary>
  public string U => "x";

  /// <summary>The view's second in-plane axis — z for a front view, else y.</summary>
  public string V => View == "front" ? "z" : "y";
}
