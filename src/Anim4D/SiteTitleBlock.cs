/*
 * Reads a PNG from disk, shrinks it to fit a target box by averaging blocks of pixels, and writes
 * the result back out as a small 8-bit RGBA PNG, optionally wrapped in a base64 data URL. Shrink
 * drives the work: it joins all IDAT bytes into one zlib stream, inflates one scanline at a time,
 * undoes filters against the previous row, converts each pixel to RGBA, and adds alpha-weighted
 * sums per output column until a band of source rows is complete. Encode then writes IHDR, one
 * IDAT and IEND through Chunk, which builds a shared CRC table on first use. A second class lists,
 * saves and deletes title-block templates as JSON files under the local application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GalvoFen.Anim4D;

/// PNG loader/decoder tối giản (không phụ thuộc thư viện ngoài) dùng resolve logo cho cover
/// đã decode+downsample. Hỗ trợ color/gray (8/16-bit, gray cả 1/2/4-bit) + palette(+tRNS) + interlace=0.
public static class SiteTbPng
{
    /// <summary>
    /// PNG signature bytes; compared against the file header here and written first by Encode.
    /// </summary>
    private static readonly byte[] Sig = { 137,80,78,71,13,10,26,10 };
    /// <summary>
    /// CRC-32 lookup table, filled by the first Chunk call and reused after that.
    /// </summary>
    private static uint[]? _crc;

    /// Đường dẫn file cục bộ → base64 data-URL (downsample ~maxW×maxH) để nhúng SVG; định dạng lạ → null.
    public static string? DataUrl(string? path, int maxW, int maxH)
    {
        // A null from Shrink means the input is unsupported or broken, so no data URL is built.
        var png = Shrink(path, maxW, maxH);
        return png == null ? null : "data:image/png;base64," + Convert.ToBase64String(png);
    }

    /// Decode + downsample PNG → PNG nhỏ hơn (maxW×maxH). Null nếu định dạng lạ/hỏng.
    public static byte[]? Shrink(string? path, int maxW, int maxH)
    {
        using var f = File.OpenRead(path!);
        var hdr = new byte[8];
        if (f.Read(hdr, 0, 8) != 8 || !hdr.AsSpan().SequenceEqual(Sig)) return null;
        int w = 0, h = 0, bd = 0, ct = 0, il = 0;
        byte[]? plte = null, trns = null;
        using var zdata = new MemoryStream();
        var ch = new byte[8];
        // Each chunk header is a 4-byte big-endian length and a 4-byte ASCII type; the loop ends
        // at IEND or when fewer than 8 header bytes remain.
        while (f.Read(ch, 0, 8) == 8)
        {
            int len = (ch[0] << 24) | (ch[1] << 16) | (ch[2] << 8) | ch[3];
            string type = Encoding.ASCII.GetString(ch, 4, 4);
            // The length is built with signed shifts, so a value with the top bit set comes out
            // negative; negative lengths and lengths over 1 GiB both reject the file.
            if (len < 0 || len > (1 << 30)) return null;
            // IDAT payloads are streamed straight into zdata, so several IDAT chunks join into one
            // zlib stream; the 4-byte CRC after each is skipped.
            if (type == "IDAT") { CopyN(f, zdata, len); f.Seek(4, SeekOrigin.Current); continue; }
            var data = new byte[len];
            if (f.Read(data, 0, len) != len) return null;
            f.Seek(4, SeekOrigin.Current); // CRC
            switch (type)
            {
                // Width and height are big-endian; bit depth is at offset 8, color type at 9 and
                // interlace method at 12.
                case "IHDR": w = (data[0]<<24)|(data[1]<<16)|(data[2]<<8)|data[3]; h = (data[4]<<24)|(data[5]<<16)|(data[6]<<8)|data[7]; bd = data[8]; ct = data[9]; il = data[12]; break;
                case "PLTE": plte = data; break;
                case "tRNS": trns = data; break;
            }
            if (type == "IEND") break;
        }
        if (w <= 0 || h <= 0 || il != 0) return null;
        int ch0 = ct switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 }; // grayscale/indexed=1, RGB=3, GA=2, RGBA=4
        // Depths 8 and 16 are accepted for every color type; depths 1, 2 and 4 are accepted only
        // for gray and indexed images.
        if (ch0 == 0 || (bd != 8 && bd != 16 && !((ct == 0 || ct == 3) && bd < 8))) return null;
        if (ct == 3 && plte == null) return null;
        // scale is the whole-number shrink factor that makes both sides fit; 1000×400 into 200×200
        // gives max(5, 2) = 5. A max size of zero counts as 1.
        int scale = Math.Max(1, (int)Math.Ceiling(Math.Max((double)w / Math.Max(1, maxW), (double)h / Math.Max(1, maxH))));
        // Ceiling division keeps a partial final block, so 1001 pixels wide at scale 5 gives 201
        // columns.
        int tw = (w + scale - 1) / scale, th = (h + scale - 1) / scale;
        // bpp is the byte distance the filters look back; sub-byte depths round up to 1.
        int bpp = Math.Max(1, (ch0 * bd) / 8);
        // For 3 pixels of 4-bit gray: (3·1·4 + 7) / 8 = 2 bytes.
        int rowBytes = (int)(((long)w * ch0 * bd + 7) / 8);
        var cur = new byte[rowBytes]; var prev = new byte[rowBytes];
        // rgbSum holds four sums per output column (R·A, G·A, B·A, A); rowCount counts the source
        // pixels that fed each column.
        var rgbSum = new long[tw * 4]; var rowCount = new int[tw];
        var outRows = new byte[th][];
        zdata.Position = 0;
        // With leaveOpen set to false, disposing the inflater also disposes zdata.
        using var z = new System.IO.Compression.ZLibStream(zdata, System.IO.Compression.CompressionMode.Decompress, false);
        int produced = 0;
        for (int y = 0; y < h; y++)
        {
            // Each scanline starts with one filter-type byte; if the stream ends early, the
            // remaining rows are left for the padding below.
            int fil = z.ReadByte(); if (fil < 0) break;
            ReadAll(z, cur, rowBytes);
            // prev must hold the previous reconstructed row; it starts as zeros, which is what PNG
            // filtering expects for the first row.
            Unfilter(fil, cur, prev, bpp);
            for (int x = 0; x < w; x++)
            {
                int R, G, B, A = 255;
                switch (ct)
                {
                    // Color is scaled to 0–255, but the transparency test compares the unscaled
                    // sample with the 16-bit tRNS value.
                    case 0: // gray (+1/2/4-bit samples)
                        { int gv = Sample(cur, x, bd); R = G = B = gv; if (trns != null && trns.Length >= 2 && RawSample(cur, x, bd) == ((trns[0]<<8)|trns[1])) A = 0; break; }
                    case 2: // RGB
                        // Px keeps only the high byte of 16-bit channels.
                        R = Px(cur, x * 3, bd); G = Px(cur, x * 3 + 1, bd); B = Px(cur, x * 3 + 2, bd);
                        break;
                    // Indexes past the end of the palette give black; alpha comes from the
                    // matching tRNS entry when one exists, otherwise it stays opaque.
                    case 3: // indexed
                        { int idx = RawSample(cur, x, bd); R = 3 * idx + 2 < plte!.Length ? plte[3 * idx] : 0; G = 3 * idx + 2 < plte.Length ? plte[3 * idx + 1] : 0; B = 3 * idx + 2 < plte.Length ? plte[3 * idx + 2] : 0;
                          if (trns != null && idx < trns.Length) A = trns[idx]; break; }
                    case 4: // gray+alpha
                        { int gv = Px(cur, x * 2, bd); R = G = B = gv; A = Px(cur, x * 2 + 1, bd); break; }
                    default: // RGBA
                        R = Px(cur, x * 4, bd); G = Px(cur, x * 4 + 1, bd); B = Px(cur, x * 4 + 2, bd); A = Px(cur, x * 4 + 3, bd); break;
                }
                // premultiplied accumulate (để trong suốt không kéo tối)
                int tx = x / scale;
                // Weighting color by alpha keeps fully transparent pixels from pulling the average
                // toward black.
                rgbSum[tx * 4] += R * A; rgbSum[tx * 4 + 1] += G * A; rgbSum[tx * 4 + 2] += B * A; rgbSum[tx * 4 + 3] += A; rowCount[tx]++;
            }
            // swap cur/prev
            var tmp = cur; cur = prev; prev = tmp;
            // A band is written after every scale source rows and also at the last row, so a
            // partial final band is still emitted.
            if ((y + 1) % scale == 0 || y == h - 1)
            {
                var outRow = new byte[tw * 4];
                for (int tx = 0; tx < tw; tx++)
                {
                    long sumA = rgbSum[tx * 4 + 3], cnt = Math.Max(1, rowCount[tx]);
                    // When every pixel in a block has zero alpha, the color stays 0 and the output
                    // pixel is transparent.
                    if (sumA > 0)
                    {
                        // For two pixels, red 200 at A 255 and red 0 at A 0: 51000 / 255 = 200
                        // rather than 100.
                        outRow[tx * 4]     = (byte)Math.Clamp(rgbSum[tx * 4]     / sumA, 0, 255);
                        outRow[tx * 4 + 1] = (byte)Math.Clamp(rgbSum[tx * 4 + 1] / sumA, 0, 255);
                        outRow[tx * 4 + 2] = (byte)Math.Clamp(rgbSum[tx * 4 + 2] / sumA, 0, 255);
                    }
                    // Alpha is the plain mean over the block; in that example 255 / 2 = 127.
                    outRow[tx * 4 + 3] = (byte)Math.Clamp(sumA / cnt, 0, 255);
                }
                if (produced < th) outRows[produced++] = outRow;
                Array.Clear(rgbSum); Array.Clear(rowCount);
            }
        }
        // Rows never produced because the data ended early become transparent black, so Encode
        // always gets th rows.
        while (produced < th) { outRows[produced++] = new byte[tw * 4]; }
        return Encode(tw, th, outRows);
    }

    /// <summary>
    /// Copies up to n bytes through a buffer of at most 64 KiB and stops early if the source runs
    /// out.
    /// </summary>
    private static void CopyN(Stream src, Stream dst, int n)
    {
        var b = new byte[Math.Min(n, 65536)];
        while (n > 0) { int r = src.Read(b, 0, Math.Min(b.Length, n)); if (r <= 0) break; dst.Write(b, 0, r); n -= r; }
    }
    private static void ReadAll(Stream s, byte[] buf, int n)
    {
        int got = 0;
        // Stream.Read may return fewer bytes than asked for, so reading loops until n bytes
        // arrive.
        while (got < n)
        {
            int r = s.Read(buf, got, n - got);
            if (r <= 0) { Array.Clear(buf, got, n - got); return; } // tolerate truncated stream: zero rest
            got += r;
        }
    }

    /// <summary>
    /// Reverses PNG filters in place with byte arithmetic that wraps modulo 256; bytes before the
    /// first full pixel use 0 for the left and upper-left neighbours. Unknown filter types leave
    /// the row unchanged.
    /// </summary>
    private static void Unfilter(int f, byte[] cur, byte[] prev, int bpp)
    {
        int n = cur.Length;
        switch (f)
        {
            case 0: break;
            case 1: for (int i = bpp; i < n; i++) cur[i] += cur[i - bpp]; break;
            case 2: for (int i = 0; i < n; i++) cur[i] += prev[i]; break;
            case 3: for (int i = 0; i < n; i++) { int left = i < bpp ? 0 : cur[i - bpp]; cur[i] += (byte)((left + prev[i]) >> 1); } break;
            case 4:
                for (int i = 0; i < n; i++)
                {
                    int a = i < bpp ? 0 : cur[i - bpp], b = prev[i], c = i < bpp ? 0 : prev[i - bpp];
                    // The Paeth predictor picks whichever of left, above or upper-left is closest
                    // to a + b − c, with ties going first to left and then to above.
                    int p = a + b - c; int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    cur[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
                }
                break;
        }
    }

    private static int Px(byte[] row, int i, int depth) => depth == 16 ? row[i * 2] : row[i];
    /// <summary>
    /// Sub-byte pixels are packed from the most significant bit; at depth 2, x = 5 reads byte 1,
    /// shifts right by 8 − 2·2 = 4, and masks with 3.
    /// </summary>
    private static int RawSample(byte[] row, int x, int depth)
        => depth switch { 8 => row[x], 16 => (row[x * 2] << 8) | row[x * 2 + 1], _ => ((row[x / (8 / depth)] >> (8 - depth * (x % (8 / depth) + 1))) & ((1 << depth) - 1)) };
    /// <summary>
    /// 16-bit keeps the high byte and sub-byte depths stretch to 0–255; a 4-bit value of 10 gives
    /// 10·255 / 15 = 170.
    /// </summary>
    private static int Sample(byte[] row, int x, int depth)
        => depth == 8 ? RawSample(row, x, 8) : depth == 16 ? RawSample(row, x, 16) >> 8 : RawSample(row, x, depth) * 255 / ((1 << depth) - 1);

    // Encode RGBA 8-bit (không interlace) → PNG.
    private static byte[] Encode(int w, int h, byte[][] rows)
    {
        using var zout = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(zout, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            // Every row gets filter byte 0, so the stored bytes are raw RGBA.
            foreach (var row in rows) { z.WriteByte(0); z.Write(row, 0, row.Length); } // filter None
        }
        using var ms = new MemoryStream();
        ms.Write(Sig, 0, 8);
        var ihdr = new byte[13];
        ihdr[0]=(byte)(w>>24); ihdr[1]=(byte)(w>>16); ihdr[2]=(byte)(w>>8); ihdr[3]=(byte)w;
        ihdr[4]=(byte)(h>>24); ihdr[5]=(byte)(h>>16); ihdr[6]=(byte)(h>>8); ihdr[7]=(byte)h;
        // Bit depth 8, color type 6 (RGBA), default compression and filter methods, no interlace.
        ihdr[8]=8; ihdr[9]=6; ihdr[10]=0; ihdr[11]=0; ihdr[12]=0;
        Chunk(ms, "IHDR", ihdr);
        Chunk(ms, "IDAT", zout.ToArray());
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }
    private static void Chunk(Stream s, string type, byte[] data)
    {
        // Reflected CRC-32 table for polynomial 0xEDB88320, the checksum PNG uses.
        if (_crc == null) { var t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k2 = 0; k2 < 8; k2++) c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1; t[n] = c; } _crc = t; }
        var len = new[]{ (byte)(data.Length>>24),(byte)(data.Length>>16),(byte)(data.Length>>8),(byte)data.Length };
        s.Write(len, 0, 4);
        var tb = Encoding.ASCII.GetBytes(type);
        s.Write(tb, 0, 4); s.Write(data, 0, data.Length);
        uint crc = 0xffffffff;
        // The CRC covers the type and data bytes but not the length, as PNG requires.
        foreach (var b in tb) crc = _crc[((int)crc ^ b) & 255] ^ (crc >> 8);
        foreach (var b in data) crc = _crc[((int)crc ^ b) & 255] ^ (crc >> 8);
        crc ^= 0xffffffff;
        s.Write(new[]{ (byte)(crc>>24),(byte)(crc>>16),(byte)(crc>>8),(byte)crc }, 0, 4);
    }
}

/// Lưu trữ template (%LOCALAPPDATA%\GalvoFen\titleblocks).
public static class SiteTitleBlockStore
{
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "titleblocks");

    public static List<SiteTitleBlock> List()
    {
        var list = new List<SiteTitleBlock>();
        try
        {
            if (!Directory.Exists(Dir)) return list;
            // Files that fail to read or parse, or that FromJson turns into null, are skipped
            // silently.
            foreach (var f in Directory.EnumerateFiles(Dir, "*.json"))
                try { var t = SiteTitleBlock.FromJson(File.ReadAllText(f, Encoding.UTF8)); if (t != null) list.Add(t); } catch { }
        }
        catch { }
        // Templates are sorted by Name using Vietnamese culture rules, ignoring case.
        return list.OrderBy(t => t.Name, StringComparer.Create(new System.Globalization.CultureInfo("vi-VN"), true)).ToList();
    }
    public static void Save(SiteTitleBlock tb)
    {
        Directory.CreateDirectory(Dir);
        // Saved as UTF-8 without a BOM; the file name comes from the cleaned Id, so saving the
        // same Id again overwrites the file.
        File.WriteAllText(Path.Combine(Dir, Safe(tb.Id) + ".json"), tb.ToJson()!, new UTF8Encoding(false));
    }
    public static void Delete(string? id)
    {
        // Any error while deleting is swallowed, and a missing file is not an error.
        try { var p = Path.Combine(Dir, Safe(id) + ".json"); if (File.Exists(p)) File.Delete(p); } catch { }
    }
    /// <summary>
    /// Every character that is not a letter, digit or underscore becomes '_', and a null id becomes
    /// "tb"; for example, "a.b/c" becomes "a_b_c".
    /// </summary>
    private static string Safe(string? id) => new string((id ?? "tb").Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
}
