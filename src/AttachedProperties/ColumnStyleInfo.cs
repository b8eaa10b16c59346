using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace GalvoFen.AttachedProperties
{
    /// <summary>
    /// Bir sütunun görünüm ayarları (hizalama, yazı tipi, renk, sayı formatı, dönüştürücü, başlık);
    /// hem ekrandaki tabloda hem de Excel dışa aktarımında kullanılmak üzere.
    /// </summary>
    public class ColumnStyleInfo
    {
        /// <summary>Text içeriği için yatay hizalama (Left / Center / Right).</summary>
        public TextAlignment Alignment { get; set; } = TextAlignment.Left;
        /// <summary>Yazı kalınlığı (Bold/Normal).</summary>
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        /// <summary>Yazı stili (Italic/Normal).</summary>
        public FontStyle FontStyle { get; set; } = FontStyles.Normal;
        /// <summary>Altı/üstü çizili vb. metin süslemeleri.</summary>
        public TextDecorationCollection? TextDecorations { get; set; }
        /// <summary>
        /// A null Foreground leaves the color to the grid or the export default.
        /// </summary>
        public Brush? Foreground { get; set; }
        /// <summary>Hücre font ölçüsü (punto).</summary>
        public double FontSize { get; set; } = 12;
        /// <summary>
        /// Gösterim için format string'i (Binding.StringFormat benzeri).
        /// </summary>
        public string? StringFormat { get; set; }
        /// <summary>Ondalık basamak sayısı.</summary>
        public int? DecimalPlaces { get; set; }
        /// <summary>Binlik ayracı kullanılsın mı.</summary>
        public bool UseThousandsSeparator { get; set; }
        /// <summary>Gösterim için değer dönüştürücü (Binding.Converter).</summary>
        public IValueConverter? Converter { get; set; }
        /// <summary>Sütunun görünen başlığı.</summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// Shallow copy: the Brush, TextDecorations and Converter are shared with the original, so
        /// changing one of them inside changes both.
        /// </summary>
        public ColumnStyleInfo Clone() => new ColumnStyleInfo
        {
            Alignment = Alignment, FontWeight = FontWeight, FontStyle = FontStyle,
            TextDecorations = TextDecorations, Foreground = Foreground, FontSize = FontSize,
            StringFormat = StringFormat, DecimalPlaces = DecimalPlaces, UseThousandsSeparator = UseThousandsSeparator,
            Converter = Converter, DisplayName = DisplayName
        };
    }
}
