using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace GalvoFen.Converters;

/// <summary>
/// Converter để clone icon geometry cho mỗi instance
/// Giải quyết vấn đề parent conflict khi reuse mth:Path.Data
/// </summary>
public class CloneIconConverter : IValueConverter
{
    /// <summary>
    /// Convert Geometry/UIElement thành cloned instance
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
            return null;

        // Nếu là Geometry (StreamGeometry từ resource)
        if (value is Geometry geometry)
        {
            // Tạo Path mới cho mỗi instance với cloned geometry
            var path = new System.Windows.Shapes.Path
            {
                Data = geometry.Clone(),
                Stroke = new SolidColorBrush(Color.FromRgb(99, 102, 241)), // #6366F1
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                Stretch = Stretch.Uniform
            };
            return path;
        }

        // Nếu là UIElement (đã parsed từ XAML)
        // Không thể clone trực tiếp, phải deep clone hoặc tạo lại từ XAML
        if (value is UIElement element)
        {
            // A UIElement can have only one parent, so the same instance cannot be shown in
            // several places; a copy is made instead.
            return CloneElement(element);
        }

        // Other values pass through unchanged.
        return value;
    }

    /// <summary>
    /// Deep clone UIElement bằng cách serialize/deserialize XAML
    /// </summary>
    private UIElement CloneElement(UIElement element)
    {
        try
        {
            // Serialize element to XAML
            var xamlString = XamlWriter.Save(element);

            // Deserialize thành element mới
            var stringReader = new StringReader(xamlString);
            var xmlReader = XmlReader.Create(stringReader);
            var clonedElement = (UIElement)XamlReader.Load(xmlReader);

            return clonedElement;
        }
        catch
        {
            // Fallback: trả về placeholder nếu không thể clone
            return CreatePlaceholder();
        }
    }

    /// <summary>
    /// Tạo placeholder khi không thể clone icon
    /// </summary>
    private UIElement CreatePlaceholder()
    {
        return new System.Windows.Controls.TextBlock
        {
            Text = "•",
            FontSize = 12,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
