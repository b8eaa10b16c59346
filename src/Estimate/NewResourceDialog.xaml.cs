/*
 * Collects a new resource's type, name, unit, category and specification in a modal window and
 * adds it through the service in the custom id range. Changing the type refreshes both a next-id
 * preview and the category list. The constructor runs both refreshes once itself, because the
 * selection handler ignores events until initialization ends. After a successful add,
 * CreatedResource holds the returned record and DialogResult is true.
 */
using System;
using System.Linq;
using System.Windows;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

public partial class NewResourceDialog : Window
{
    private readonly ResourceMasterService _service;
    /// <summary>
    /// Stays false until the constructor finishes, so selection events raised while the window
    /// loads are ignored.
    /// </summary>
    private bool _isInitialized;

    public ResourceMaster? CreatedResource { get; private set; }

    public NewResourceDialog(ResourceMasterService service, ResourceType? defaultType = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        InitializeComponent();

        if (defaultType.HasValue)
        {
            // The indices must follow the item order of CmbType; any other type selects the first
            // item.
            CmbType.SelectedIndex = defaultType.Value switch
            {
                ResourceType.Material => 0,
                ResourceType.Labor => 1,
                ResourceType.Machine => 2,
                _ => 0
            };
        }

        // The selection change raised above returned early, so the refreshes below run explicitly.
        _isInitialized = true;

        // Force initial update
        UpdatePreviewId();
        LoadCategoryComboBox();

        Loaded += (_, _) => TxtName.Focus();
    }

    private void CmbType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_isInitialized) return;
        UpdatePreviewId();
        LoadCategoryComboBox();
    }

    private void UpdatePreviewId()
    {
        // Guards against running before the named elements exist.
        if (_service == null || TxtPreviewId == null) return;
        try
        {
            var type = GetSelectedType();
            // This is only a preview; the stored id comes from Add when the resource is created.
            var nextId = _service.NextId(type, ResourceMasterService.IdRange.Custom);
            TxtPreviewId.Text = nextId;
        }
        catch (Exception ex)
        {
            // Errors are shown in the preview text instead of being thrown.
            TxtPreviewId.Text = $"(Lỗi: {ex.Message})";
        }
    }

    private void LoadCategoryComboBox()
    {
        if (_service == null || CmbCategory == null) return;

        var type = GetSelectedType();

        // Merge registry categories + categories already known to the service.
        var registryCats = ResourceCategoryRegistry.GetCategoriesForType(type)
            .Select(c => c.Code).ToList();
        var existingCats = _service.GetAllCategories(type).ToList();

        // Matching ignores case, and Distinct keeps the first occurrence, so registry spelling
        // wins: "Thep" and "THEP" leave only the registry's form.
        var merged = registryCats.Concat(existingCats)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .ToList();

        CmbCategory.ItemsSource = merged;
    }

    private ResourceType GetSelectedType()
    {
        // A missing selection or a Tag that does not parse both fall back to Material.
        if (CmbType?.SelectedItem is not System.Windows.Controls.ComboBoxItem cbi)
            return ResourceType.Material;

        if (!Enum.TryParse<ResourceType>(cbi.Tag?.ToString(), out var type))
            return ResourceType.Material;

        return type;
    }

    private void TxtName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            BtnCreate_Click(sender, e);
        if (e.Key == System.Windows.Input.Key.Escape)
            BtnCancel_Click(sender, e);
    }

    private void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            BTMessage.Show("Tên không được rỗng.", "Lỗi", MessageButtons.OK, MessageInfo.Warning);
            TxtName.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtUnit.Text))
        {
            BTMessage.Show("Đơn vị không được rỗng.", "Lỗi", MessageButtons.OK, MessageInfo.Warning);
            TxtUnit.Focus();
            return;
        }

        try
        {
            // Category comes from the combo's Text, so typed text is kept, and null becomes empty.
            var r = new ResourceMaster
            {
                Type = GetSelectedType(),
                Name = TxtName.Text.Trim(),
                Unit = TxtUnit.Text.Trim(),
                Category = CmbCategory.Text?.Trim() ?? "",
                Specification = TxtSpecification.Text.Trim(),
                SourceDocument = "User created",
                IsActive = true
            };

            // CreatedResource holds the record returned by Add, not the local instance.
            CreatedResource = _service.Add(r, ResourceMasterService.IdRange.Custom);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open and CreatedResource keeps its previous value.
            BTMessage.ShowError($"Lỗi tạo: {ex.Message}", ex, "Lỗi");
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
