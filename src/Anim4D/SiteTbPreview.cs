/*
 * Renders a preview of a title block into a frozen bitmap, scaling every millimetre coordinate by
 * k pixels. Render paints in a fixed order: white background, tinted area and optional box, lines,
 * black polygon fills, images, then texts with their highlight cells, so later layers cover
 * earlier ones. DrawText handles two cases: labels are drawn at their origin, optionally rotated
 * and shrunk to their cell, while fields are aligned in their cell, word-wrapped and squeezed to
 * fit. LoadImage turns disk images into downscaled data URLs, and FromDataUrl decodes them back
 * through a static cache shared by all calls.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Anim4D;

/// <summary>
/// Vẽ bản xem trước khung tên theo hệ toạ độ mm của khung tên,
/// hệ số {k} px trên 1mm. Dùng WPF DrawingVisual → RenderTargetBitmap
/// (nhẹ, không cần WebView2 cho khung tên).
/// </summary>
public static class SiteTbPreview {
  /// <summary>Font → cap-height/size (dùng cho WRAP & AUTOFIT).</summary>
  static readonly Dictionary<string, double> Cap = new()
    { ["Segoe UI"] = .700, ["Arial"] = .716, ["Arial Narrow"] = .716, ["Times New Roman"] = .662,
      ["Calibri"] = .644, ["Tahoma"] = .727, ["Verdana"] = .727, ["Cambria"] = .667 };

  public static BitmapSource Render(SiteTitleBlock tb, IReadOnlyDictionary<string, string> vals, double k, string? highlightId) {
    // Bitmap size in pixels, never below 16; e.g. W=420 mm at k=2 gives 840 px.
    int pw = Math.Max(16, (int)Math.Round(tb.W * k)), ph = Math.Max(16, (int)Math.Round(tb.H * k));
    var dv = new DrawingVisual();
    using (DrawingContext dc = dv.RenderOpen()) {
      dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pw, ph));
      double[] ar = tb.Area;                                   // {x,y,w,h} mm, y tính từ ĐỈNH
      var areaBrush = new SolidColorBrush(Color.FromArgb(28, 30, 136, 229)); areaBrush.Freeze();
      // Negative area width or height is clamped to zero so the Rect constructor does not throw.
      dc.DrawRectangle(areaBrush, null, new Rect(ar[0] * k, ar[1] * k, Math.Max(0, ar[2] * k), Math.Max(0, ar[3] * k)));
      if (tb.Box != null) {
        var bb = new SolidColorBrush(Color.FromArgb(40, 255, 152, 0)); bb.Freeze();
        dc.DrawRectangle(bb, null, new Rect(tb.Box[0] * k, tb.Box[1] * k, tb.Box[2] * k, tb.Box[3] * k));
      }
      // Pens are cached by stroke weight so each distinct weight creates one frozen pen per
      // render.
      var pens = new Dictionary<double, Pen>();
      foreach (double[] l in tb.Lines) {
        if (l.Length < 4) continue;
        // The optional fifth value is the stroke weight in mm, defaulting to 0.25; the pen is at
        // least 0.6 px, so 0.25 mm at k=2 (0.5 px) draws at 0.6 px.
        double pt = l.Length > 4 ? l[4] : 0.25;
        if (!pens.TryGetValue(pt, out var pen)) { pen = new Pen(Brushes.Black, Math.Max(0.6, pt * k)); pen.Freeze(); pens[pt] = pen; }
        dc.DrawLine(pen, new Point(l[0] * k, l[1] * k), new Point(l[2] * k, l[3] * k));
      }
      foreach (double[] f in tb.Fills) {                       // tô ĐEN TRƠN theo đa giác
        // A fill is a flat x,y list needing at least three points; an odd trailing value is
        // skipped by the i + 1 test.
        if (f.Length < 6) continue;
        var geo = new StreamGeometry();
        using (StreamGeometryContext gc = geo.Open()) {
          gc.BeginFigure(new Point(f[0] * k, f[1] * k), true, true);
          for (int i = 2; i + 1 < f.Length; i += 2) gc.LineTo(new Point(f[i] * k, f[i + 1] * k), false, false);
        }
        geo.Freeze();
        dc.DrawGeometry(Brushes.Black, null, geo);
      }
      foreach (SiteTbImage im in tb.Images) {                  // IMAGE: dựng lại từ data URL (cache)
        BitmapSource? bs = FromDataUrl(im.Src);
        var rr = new Rect(im.X * k, im.Y * k, Math.Max(1, im.W * k), Math.Max(1, im.H * k));
        if (bs != null) dc.DrawImage(bs, rr);
        else {
          var dp = new Pen(Brushes.IndianRed, 1) { DashStyle = DashStyles.Dash }; dp.Freeze();
          dc.DrawRectangle(null, dp, rr);
        }
      }
      foreach (SiteTbText t in tb.Texts) {
        bool field = t.Key.Length > 0;
        // A field shows the value stored under its Id in vals and falls back to its default text S
        // when absent; labels always use S.
        string s = field && vals.TryGetValue(t.Id, out var v) ? v : t.S;
        s = s.Replace("{scale}", "1:200").Replace("{paper}", tb.PaperName);
        if (t.Id == highlightId || field) {                    // highlight ô đang chọn / field
          // Height spans every line: H plus (Lines-1) line pitches, with a default pitch of 5/3·H;
          // e.g. H=3, Lines=2, Lp=0 gives 8 mm.
          double tw = t.W, th = t.H + Math.Max(0, t.Lines - 1) * (t.Lp > 0 ? t.Lp : t.H * (5.0 / 3.0));
          double cl = t.Cell?[0] ?? t.X, cr = t.Cell?[1] ?? t.X + tw;
          var hb = new SolidColorBrush(t.Id == highlightId ? Color.FromArgb(70, 255, 152, 0) : Color.FromArgb(30, 76, 175, 80)); hb.Freeze();
          Pen? hp = null;
          if (t.Id == highlightId) { hp = new Pen(new SolidColorBrush(Color.FromRgb(230, 81, 0)), 1.6); hp.Freeze(); }
          // The tint is inset 1 px from the cell's left edge and extends 0.6 mm above and below
          // the text.
          dc.DrawRectangle(hb, hp, new Rect(cl * k + 1, (t.Y - 0.6) * k, Math.Max(2, (cr - cl) * k - 2), (th + 1.2) * k));
        }
        if (string.IsNullOrWhiteSpace(s)) continue;
        DrawText(dc, t, s, field, k);
      }
    }
    // At 96 DPI one device-independent unit equals one pixel, so the mm·k coordinates map
    // directly.
    var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
    rtb.Render(dv); rtb.Freeze();
    return rtb;
  }

  static FormattedText Ft(SiteTbText t, string s, double em) {
    // Arial is appended as a fallback family for fonts missing on the machine.
    var tf = new Typeface(new FontFamily(t.Font + ", Arial"), FontStyles.Normal, t.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
    return new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, Math.Max(1, em), Brushes.Black, 1.0);
  }

  static void DrawText(DrawingContext dc, SiteTbText t, string s, bool field, double k) {
    double cap = Cap.TryGetValue(t.Font, out var c) ? c : 0.716;
    // The em size is chosen so the cap height equals H; e.g. H=2.5 mm, Arial 0.716, k=4 gives
    // about 13.97 px.
    double em = (t.H / cap) * k;                            // H ~ cap mm → px
    // Width factors of 0.2 or less are treated as 1.0.
    double wf = t.Wf > 0.2 ? t.Wf : 1.0;                     // co chữ ngang (TextStyle WidthFactor)
    double Meas(string s) => Ft(t, s, em).WidthIncludingTrailingWhitespace * wf;
    double hPx = t.H * k;
    double x0 = t.X * k, y0 = t.Y * k;                        // y0: MÉP TRÊN CAP-HEIGHT
    if (!field) {
      // LABEL & chữ có ROT: vẽ tại gốc, xoay nếu cần; chữ ngang trong ô thì co cho vừa ô
      var ftd = Ft(t, s, em);
      double fit = 1.0;
      // Shrink-to-fit applies only to unrotated labels with a cell, never below 0.7; e.g. 40 px of
      // room for 50 px of text gives 0.8.
      if (Math.Abs(t.Rot) < 0.01 && t.Cell != null) {
        double room = t.Cell[1] * k - x0 - 0.3 * k;
        double tw = ftd.WidthIncludingTrailingWhitespace * wf;
        if (room > 0 && tw > room) fit = Math.Max(0.7, room / tw);
      }
      dc.PushTransform(new TranslateTransform(x0, y0));
      // WPF rotates clockwise with y pointing down, so the angle is negated to turn the text
      // counter-clockwise.
      if (Math.Abs(t.Rot) > 0.01) dc.PushTransform(new RotateTransform(-t.Rot));
      dc.PushTransform(new ScaleTransform(wf * fit, 1));
      // Placing the baseline hPx below the origin puts the top of the capitals at y0.
      dc.DrawText(ftd, new Point(0, hPx - ftd.Baseline));
      dc.Pop(); dc.Pop();
      // Three transforms were pushed when rotated, so the rotation needs this third pop.
      if (Math.Abs(t.Rot) > 0.01) dc.Pop();
      return;
    }
    // FIELD: căn theo ô, xuống dòng & co chữ cho vừa
    double outerW = t.W * k, pad = 0.8 * k;
    double? cellL = t.Cell != null ? t.Cell[0] * k : null, cellR = t.Cell != null ? t.Cell[1] * k : null;
    double anchor, maxW;
    // Centred text uses the cell midpoint and the cell width minus padding on both sides; without
    // a cell the limit is 1.6 times the text box width.
    if (t.Al == "c") { anchor = cellL.HasValue ? (cellL.Value + cellR!.Value) / 2 : x0 + outerW / 2; maxW = cellL.HasValue ? cellR!.Value - cellL.Value - 2 * pad : outerW * 1.6; }
    else if (t.Al == "r") { anchor = x0 + outerW; maxW = cellL.HasValue ? anchor - cellL.Value - pad : outerW * 1.6; }
    else { anchor = x0; maxW = cellR.HasValue ? cellR.Value - x0 - pad : outerW * 1.6; }
    // The width limit is at least 2 mm.
    maxW = Math.Max(2 * k, maxW);
    int lines = Math.Max(1, t.Lines);
    double lp = t.Lp > 0 ? t.Lp * k : (t.H * 5.0/3.0) * k;
    var ls = new List<string> { s };
    // Greedy word wrap runs only for multi-line fields that overflow; a line may reach maxW/0.85
    // because the squeeze below absorbs the excess, and once Lines-1 lines are full, all remaining
    // words go on the last line.
    if (lines > 1 && Meas(s) > maxW) {
      ls.Clear();
      var words = s.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
      string cur = "";
      foreach (var w in words) {
        string cand = cur.Length > 0 ? cur + " " + w : w;
        if (cur.Length > 0 && Meas(cand) > maxW / 0.85 && ls.Count < lines - 1) { ls.Add(cur); cur = w; } else cur = cand;
      }
      if (cur.Length > 0) ls.Add(cur);
    }
    for (int li = 0; li < ls.Count; li++) {
      var ftx = Ft(t, ls[li], em);
      double lw = ftx.WidthIncludingTrailingWhitespace * wf;
      // Overlong lines are squeezed horizontally but not below 0.6; e.g. 125 px into 100 px gives
      // 0.8, and anything narrower overflows.
      double sx = lw > maxW ? Math.Max(0.6, maxW / lw) : 1.0;
      double tlw = lw * sx;
      double lx = t.Al == "c" ? anchor - tlw / 2 : t.Al == "r" ? anchor - tlw : anchor;
      dc.PushTransform(new TranslateTransform(lx, y0 + li * lp));
      dc.PushTransform(new ScaleTransform(wf * sx, 1));      // co chữ ngang cho vừa ô
      dc.DrawText(ftx, new Point(0, hPx - ftx.Baseline));
      dc.Pop(); dc.Pop();
    }
  }

  static readonly Dictionary<string, BitmapSource?> _imgCache = new();
  public static BitmapSource? FromDataUrl(string? src) {
    if (string.IsNullOrEmpty(src)) return null;
    // The cache key combines length and hash; failed decodes are cached as null too, so a bad URL
    // is not decoded again.
    string key = src.Length.ToString(CultureInfo.InvariantCulture) + ":" + src.GetHashCode().ToString(CultureInfo.InvariantCulture);
    if (_imgCache.TryGetValue(key, out var cached)) return cached;
    BitmapSource? bs = null;
    try {
      int comma = src.IndexOf(',');
      if (comma > 0) {
        // Everything after the first comma is decoded as base64; any exception yields null.
        byte[] bytes = System.Convert.FromBase64String(src[(comma + 1)..]);
        var bi = new BitmapImage();
        // OnLoad reads the whole stream during EndInit, which lets the image be frozen.
        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = new System.IO.MemoryStream(bytes); bi.EndInit(); bi.Freeze();
        bs = bi;
      }
    } catch { bs = null; }
    // The cache is emptied all at once after it passes 64 entries.
    if (_imgCache.Count > 64) _imgCache.Clear();
    _imgCache[key] = bs;
    return bs;
  }

  /// <summary>Watermark/QR: nạp ảnh PNG/JPG từ đĩa → data URL (DecodePixel giảm RAM). Trả null nếu lỗi.</summary>
  public static string? LoadImage(string path, int maxW, int maxH) {
    try {
      int w, h;
      using (var fs = System.IO.File.OpenRead(path)) {
        // Only the first frame's header size is read here, before the full decode.
        var f = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
        w = f.PixelWidth; h = f.PixelHeight;
      }
      var bi = new BitmapImage();
      bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
      bi.UriSource = new System.Uri(path, System.UriKind.Absolute);
      // Setting just one decode dimension keeps the aspect ratio; e.g. 4000×2000 with a 1000×1000
      // limit satisfies 4000·1000 ≥ 2000·1000, so it decodes at 1000×500.
      if (w > maxW || h > maxH) { if ((double)w * maxH >= (double)h * maxW) bi.DecodePixelWidth = maxW; else bi.DecodePixelHeight = maxH; }
      bi.EndInit(); bi.Freeze();
      // encode lại → data URL (PNG giữ alpha; JPEG cho ảnh JPG)
      string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
      // The output format follows the file extension: JPEG at quality 90 for .jpg/.jpeg, PNG
      // otherwise.
      BitmapEncoder enc = ext is ".jpg" or ".jpeg" ? new JpegBitmapEncoder { QualityLevel = 90 } : new PngBitmapEncoder();
      enc.Frames.Add(BitmapFrame.Create(bi));
      using (var ms = new System.IO.MemoryStream()) {
        enc.Save(ms);
        return "data:image/" + (enc is JpegBitmapEncoder ? "jpeg" : "png") + ";base64," + System.Convert.ToBase64String(ms.ToArray());
      }
    } catch (System.Exception) { return null; }
  }
}
