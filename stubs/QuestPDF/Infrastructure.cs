// Stand-in for QuestPDF (not served by the package registry here): the types of QuestPDF.Infrastructure
// and QuestPDF.Helpers that the program names. Layout and PDF output are in Layout.cs and Render.cs.
using System.Globalization;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Kept as the program sets it; the stand-in does nothing with it.</summary>
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    /// <summary>A slot in the document tree that one element is put into.</summary>
    public interface IContainer { }

    public interface IDocumentContainer { }

    public interface ITableCellContainer : IContainer { }

    public sealed class PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height) { Width = width; Height = height; }
    }

    /// <summary>A colour given as #RGB, #RRGGBB or #AARRGGBB.</summary>
    public readonly struct Color
    {
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public string Hex { get; }

        public Color(string hex)
        {
            var h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
            if (h.Length == 6) h = "FF" + h;
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                throw new ArgumentException($"The colour '{hex}' is not a valid hex colour.", nameof(hex));
            A = (byte)(v >> 24); R = (byte)(v >> 16); G = (byte)(v >> 8); B = (byte)v;
            Hex = "#" + h;
        }

        public static implicit operator Color(string hex) => new(hex);
        public static implicit operator string(Color c) => c.Hex;
        public override string ToString() => Hex;
    }

    public sealed class Image
    {
        internal byte[] Bytes { get; }
        internal int PixelWidth { get; }
        internal int PixelHeight { get; }

        Image(byte[] bytes)
        {
            Bytes = bytes;
            var info = SixLabors.ImageSharp.Image.Identify(bytes)
                ?? throw new ArgumentException("The image data is not in a known format.");
            PixelWidth = info.Width;
            PixelHeight = info.Height;
        }

        public static Image FromBinaryData(byte[] bytes) => new(bytes);
        public static Image FromFile(string path) => new(File.ReadAllBytes(path));
    }

    /// <summary>Text style: each value left null is inherited from the enclosing default style.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal Color? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal bool? IsUnderline { get; init; }
        internal float? Height { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontFamily(string value) => this with { Family = value };
        public TextStyle FontColor(Color value) => this with { Color = value };
        public TextStyle Bold(bool value = true) => this with { IsBold = value };
        /// <summary>
        /// SemiBold here sets the same flag as Bold, so semi-bold text comes out fully bold; in
        /// QuestPDF, SemiBold is a font weight of its own (600), lighter than Bold (700).
        /// </summary>
        public TextStyle SemiBold() => this with { IsBold = true };
        public TextStyle Italic(bool value = true) => this with { IsItalic = value };
        public TextStyle Underline(bool value = true) => this with { IsUnderline = value };
        public TextStyle LineHeight(float? value) => this with { Height = value };

        /// <summary>This style's own values over the inherited ones.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, Family = Family ?? parent.Family, Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold, IsItalic = IsItalic ?? parent.IsItalic,
            IsUnderline = IsUnderline ?? parent.IsUnderline, Height = Height ?? parent.Height,
        };
    }

    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Keywords { get; set; }
        public string? Creator { get; set; }
        public string? Producer { get; set; }
    }
}

namespace QuestPDF.Helpers
{
    using QuestPDF.Infrastructure;

    /// <summary>
    /// Only A1 to A4 are defined in this stub, in portrait; QuestPDF's PageSizes also has other
    /// sizes, such as A0, A5, Letter and Legal.
    /// </summary>
    public static class PageSizes
    {
        const float Mm = 72f / 25.4f;
        public static PageSize A1 => new(594 * Mm, 841 * Mm);
        public static PageSize A2 => new(420 * Mm, 594 * Mm);
        public static PageSize A3 => new(297 * Mm, 420 * Mm);
        public static PageSize A4 => new(210 * Mm, 297 * Mm);
    }

    public static class PageSizeExtensions
    {
        public static PageSize Landscape(this PageSize s) => new(Math.Max(s.Width, s.Height), Math.Min(s.Width, s.Height));
        public static PageSize Portrait(this PageSize s) => new(Math.Min(s.Width, s.Height), Math.Max(s.Width, s.Height));
    }

    public static class Colors
    {
        public static Color White => "#FFFFFF";
        public static Color Black => "#000000";
        public static Color Transparent => "#00FFFFFF";

        public static class Grey
        {
            public static Color Lighten2 => "#E0E0E0";
            public static Color Darken1 => "#757575";
            public static Color Darken2 => "#616161";
        }
    }
}
