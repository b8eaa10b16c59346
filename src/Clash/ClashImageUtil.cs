using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Clash
{
    /// <summary>
    /// Tiện ích ảnh (BLOB) cho Clash Test: nén JPEG khi lưu (WIC built-in), dò PNG/JPEG theo magic
    /// bytes mà KHÔNG decode, và đo pixel size ảnh.
    /// </summary>
    public static class ClashImageUtil
    {
        public const int DefaultMaxEdge = 1280;

        public const int DefaultJpegQuality = 85;

        /// <summary>
        /// Thu nhỏ (cạnh dài tối đa <paramref name="maxEdge"/>) và nén thành JPEG. Trả <c>source</c> khi
        /// không giảm được kích thước hoặc input không phải ảnh; null khi input rỗng.
        /// </summary>
        public static byte[] CompressForStorage(byte[] source, int maxEdge = DefaultMaxEdge, int jpegQuality = DefaultJpegQuality)
        {
            // Empty input gives null, not the empty array.
            if (source == null || source.Length == 0)
            {
                return null;
            }

            try
            {
                BitmapSource src;
                using (MemoryStream reader = new MemoryStream(source))
                {
                    // OnLoad reads all pixels now, so src stays usable after the reader is
                    // disposed.
                    BitmapDecoder dec = BitmapDecoder.Create(reader, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    src = dec.Frames[0];
                }

                int longest = Math.Max(src.PixelWidth, src.PixelHeight);
                if (longest <= 0)
                {
                    return source;
                }

                // Example: 2560x1440 with maxEdge 1280 gives ratio 0.5, so 1280x720; images
                // already within maxEdge keep their size.
                if (longest > maxEdge)
                {
                    double ratio = (double)maxEdge / longest;
                    TransformedBitmap scaled = new TransformedBitmap(src, new ScaleTransform(ratio, ratio));
                    scaled.Freeze();
                    src = scaled;
                }

                // Bgr24 drops alpha so the JPEG encoder gets a format it accepts; transparent
                // areas lose their transparency.
                FormatConvertedBitmap rgb = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
                rgb.Freeze();

                // Quality is clamped to 1..100, so out-of-range arguments do not throw.
                JpegBitmapEncoder enc = new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 1, 100) };
                enc.Frames.Add(BitmapFrame.Create(rgb));
                using (MemoryStream ms = new MemoryStream())
                {
                    enc.Save(ms);
                    byte[] jpg = ms.ToArray();
                    // Returns whichever is smaller, so a small PNG can stay PNG; callers cannot
                    // assume the result is JPEG.
                    return jpg.Length < source.Length ? jpg : source;
                }
            }
            catch (Exception)
            {
                return source; // giải mã lỗi/không hỗ trợ → giữ nguyên để không mất ảnh
            }
        }

        /// <summary>Loại ảnh nhận dạng từ magic bytes.</summary>
        public enum ImageKind
        {
            Unknown = 0,
            Png = 1,
            Jpeg = 2,
        }

        /// <summary>Nhận dạng PNG/JPEG theo magic bytes — không decode ảnh.</summary>
        public static ImageKind Detect(byte[] bytes)
        {
            // Fewer than 4 bytes is Unknown, even though the JPEG check needs only 3.
            if (bytes == null || bytes.Length < 4)
            {
                return ImageKind.Unknown;
            }

            // PNG: 89 50 4E 47
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                return ImageKind.Png;
            }

            // JPEG: FF D8 FF
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return ImageKind.Jpeg;
            }

            return ImageKind.Unknown;
        }

        public static bool IsSupported(byte[] bytes) => Detect(bytes) != ImageKind.Unknown;

        /// <summary>
        /// Unknown bytes also get ".png"; check IsSupported first when that matters.
        /// </summary>
        public static string GetFileExtension(byte[] bytes) =>
            Detect(bytes) == ImageKind.Jpeg ? ".jpg" : ".png";

        /// <summary>
        /// Đo width/height ảnh PNG/JPEG qua WIC với <c>DelayCreation</c>. Trả false nếu decode lỗi/không
        /// hỗ trợ định dạng.
        /// </summary>
        public static bool TryGetPixelSize(byte[] bytes, out int width, out int height)
        {
            width = height = 0;
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    // DelayCreation reads only the header, so the size is known without decoding
                    // the pixels.
                    BitmapDecoder decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    BitmapFrame frame = decoder.Frames[0];
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                    // A frame with zero width or height counts as failure, so callers can divide
                    // by these values.
                    return width > 0 && height > 0;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
