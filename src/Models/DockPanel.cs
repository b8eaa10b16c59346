/*
 * Holds the layout state of one dockable panel as bindable properties: title, icon, visibility,
 * active and floating flags, floating bounds and dock position. Every setter except Content goes
 * through BaseViewModel.SetProperty.
 */
using GalvoFen.ViewModels;

namespace GalvoFen.Models;

public class DockPanel : BaseViewModel
{
    /// <summary>
    /// Uses the hyphenated default Guid format, unlike the "N" form Ids in the other models.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    private string _title = "";
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    private bool _isVisible = true;
    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
    private bool _isActive;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    private bool _isFloating;
    public bool IsFloating { get => _isFloating; set => SetProperty(ref _isFloating, value); }
    /// <summary>
    /// Initial floating bounds: position 200,200 and size 300 by 400.
    /// </summary>
    private double _floatX = 200;
    private double _floatY = 200;
    private double _floatWidth = 300;
    private double _floatHeight = 400;
    public double FloatX { get => _floatX; set => SetProperty(ref _floatX, value); }
    public double FloatY { get => _floatY; set => SetProperty(ref _floatY, value); }
    public double FloatWidth { get => _floatWidth; set => SetProperty(ref _floatWidth, value); }
    public double FloatHeight { get => _floatHeight; set => SetProperty(ref _floatHeight, value); }
    private string _icon = "";
    public string Icon { get => _icon; set => SetProperty(ref _icon, value); }
    private DockPosition _dockPosition;
    public DockPosition Position { get => _dockPosition; set => SetProperty(ref _dockPosition, value); }
    /// <summary>
    /// Plain auto-property: assigning new content raises no change notification, unlike the other
    /// properties.
    /// </summary>
    public object? Content { get; set; }
}
