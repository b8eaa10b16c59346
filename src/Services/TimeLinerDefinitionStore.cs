/*
 * Plain data for a saved timeline: its identity, its project stored as JSON text, timestamps, and
 * the last layout of its view.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

public class TimeLinerDefinition
{
    /// <summary>
    /// A new GUID in "N" format (32 hex digits, no hyphens); the settings stores use this Id as
    /// their TimeLinerId key.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Tiến độ mới";
    public string Description { get; set; } = "";

    public string ProjectJson { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public TimeLinerViewState ViewState { get; set; }
}

/// <summary>
/// The defaults are the view's starting sizes in the UI's own units; both side panels start closed.
/// </summary>
public class TimeLinerViewState
{
    public double LaborPanelHeight { get; set; } = 180;
    public double EvmPanelWidth { get; set; } = 360;
    public double DayWidth { get; set; } = 28;
    public double TaskGridWidth { get; set; } = 450;
    public bool IsLaborPanelOpen { get; set; }
    public bool IsEvmPanelOpen { get; set; }
    public double ScrollOffset { get; set; }
}
