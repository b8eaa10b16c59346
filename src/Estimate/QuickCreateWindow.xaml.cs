/*
 * Holds one picked norm with its quantity, display name and group for quick creation.
 */
using System.Windows;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public sealed class QuickCreatePick
{
    public double Quantity { get; init; }
    public string NormCode { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Group { get; init; } = "";
}
