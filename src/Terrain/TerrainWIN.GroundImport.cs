/*
 * Lets the user bring a ground surface into the terrain window from a point table, a LandXML
 * surface, CAD layers or the blocks selected in the 3D view, and maintains the soil-layer list.
 * Import handlers record the source in _kind and the source-specific fields, then call
 * UpdateImportPreview. That method turns the current choices into _pendingPts, _pendingFaces,
 * _pendingLines and _pendingCs and shows a summary with warnings. BtnGroundApply_Click later reads
 * these pending values into a clone of the shared terrain document and hands it to Commit.
 * Handlers check _filling and IsLoaded, so control changes made by code or during window load do
 * not trigger a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using GalvoFen.Coord;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Terrain
{
	/// <summary>Cửa sổ <b>Địa hình</b> của dự án đang mở: mặt đất (điểm khảo sát hoặc mặt phẳng),
	/// vùng địa hình, lớp đất và hố khoan.</summary>
	public partial class TerrainWIN : Window
	{
		/// <summary>
		/// While _filling is set, controls are being filled by code, so the click is ignored;
		/// otherwise the CAD points are read again.
		/// </summary>
		private async void CadLayer_Click(object sender, RoutedEventArgs e)
		{
			if (_filling)
			{
				return;
			}
			await RefreshCadAsync();
		}

		/// <summary>Hệ số file CAD về mét; 0,001 nếu đơn vị CAD là mm.</summary>
		private double CadUnit
		{
			get
			{
				// The unit factor comes from the selected item's Tag, parsed with the invariant
				// culture. A missing Tag, unparsable text, zero or a negative value all give 1.
				// For example, Tag "0.001" yields 0.001.
				double k = (CbbUnit.SelectedItem as ComboBoxItem)?.Tag as string is string t
					&& double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0
						? v
						: 1;
				return k;
			}
		}

		private async void CbbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_filling || !IsLoaded)
			{
				return;
			}

			await RefreshCadAsync();
		}

		/// <summary>Lấy mặt trên của các khối đang chọn trong 3D View làm mặt đất.</summary>
		private async void BtnGroundFromSel_Click(object sender, RoutedEventArgs e)
		{
			// The bridge must report ready before the selection can be queried.
			if (!await TerrainBridge.IsReadyAsync())
			{
				Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true);
				return;
			}
			Status("Đang đọc cấu kiện mặt đất đang chọn...", false);
			var g = await TerrainBridge.GroundFromSelectionAsync();
			// The window may close while the await is pending; this stops the handler from
			// touching controls after that.
			if (_closed)
			{
				return;
			}
			// A surface needs at least 3 points. The bridge's own Reason is shown when it gives
			// one.
			if (g == null || !g.Ok || g.Points.Count < 3)
			{
				Status(g?.Reason ?? "Không đọc được cấu kiện đang chọn.", true);
				return;
			}
			ClearImport();
			_selGround = g;
			_pendingName = "Cấu kiện mặt đất (" + g.Count + ")";
			// _filling wraps this selection change so handlers that check it ignore the change
			// made here.
			_filling = true;
			CbbCs.SelectedIndex = 1; // toạ độ dự án, đây là toạ độ trong mô hình
			_filling = false;
			ShowImport("sel", "Mặt trên của " + g.Count + " cấu kiện đang chọn.");
			// The model box is fetched only when it is missing; the preview warnings need it to
			// measure the distance to the points.
			if (_modelExt == null)
			{
				await RefreshModelExtentAsync();
			}
			UpdateImportPreview();
			Status("Bấm Áp dụng. Sau đó ẩn cấu kiện mặt đất trong mô hình (Hide) để không che địa hình.", false);
		}

		private void ImportCol_Changed(object sender, SelectionChangedEventArgs e)
		{
			if (_filling || !IsLoaded)
			{
				return;
			}
			UpdateImportPreview();
		}

		private void ChkLines_Click(object sender, RoutedEventArgs e)
		{
			if (_filling || !IsLoaded)
			{
				return;
			}

			UpdateImportPreview();
		}

		/// <summary>
		/// Rebuilds the pending import from the current source and choices. On any problem it
		/// clears all three pending lists, so Apply cannot use points left from an earlier choice.
		/// </summary>
		private void UpdateImportPreview()
		{
			if (_kind == null || PanelImport.Visibility != Visibility.Visible)
			{
				return;
			}
			// Selected blocks are always in model coordinates, so "sel" is never geo. For the
			// other sources, index 1 of CbbCs means project coordinates.
			bool geo = _kind != "sel" && CbbCs.SelectedIndex != 1;
			List<double[]> pts = null;
			List<int[]> faces = null;
			List<int[]> lines = null;
			string problem = null;
			var note = new StringBuilder();
			switch (_kind)
			{
				case "table":
					LblColN.Text = geo ? "Cột Bắc (X)" : "Cột X";
					LblColE.Text = geo ? "Cột Đông (Y)" : "Cột Y";
					int cn = CbbColN.SelectedIndex, ce = CbbColE.SelectedIndex, cz = CbbColZ.SelectedIndex;
					// The three column indexes must all be set and all differ; for example cn = ce
					// = 0 is rejected.
					if (_file == null || cn < 0 || ce < 0 || cz < 0 || cn == ce || cn == cz || ce == cz)
					{
						problem = "Chọn 3 cột khác nhau.";
						break;
					}
					pts = _file.Points(cn, ce, cz);
					break;
				case "landxml":
					if (!(CbbSurface.SelectedItem is TerrainLandSurface s))
					{
						problem = "Chọn 1 mặt.";
						break;
					}
					// For LandXML the first two values are kept as they are in geo mode and
					// swapped in project mode; the CAD case below does the reverse.
					pts = geo
						? s.Points.Select(p => new[] { p[0], p[1], p[2] }).ToList()
						: s.Points.Select(p => new[] { p[1], p[0], p[2] }).ToList();
					if (s.Faces.Count > 0)
					{
						faces = s.Faces; // TIN gốc giữ nguyên, không nội suy lại
						note.Append(CoordText.F(s.Faces.Count, 0)).Append(" tam giác giữ nguyên. ");
					}
					break;
				case "cad":
					// _cadPts is null while the CAD points are still being read.
					if (_cadPts == null)
					{
						problem = "Đang lấy điểm...";
						break;
					}
					pts = geo
						? _cadPts.Points.Select(p => new[] { p[1], p[0], p[2] }).ToList()
						: _cadPts.Points.Select(p => new[] { p[0], p[1], p[2] }).ToList();
					// Only the source kinds that contributed points are listed in the note.
					TerrainCadBy stat = _cadPts.By;
					var parts = new List<string>();
					if (stat.Text > 0)
					{
						parts.Add(CoordText.F(stat.Text, 0) + " chữ cao độ");
					}
					if (stat.Pts > 0)
					{
						parts.Add(CoordText.F(stat.Pts, 0) + " điểm 3D");
					}
					if (stat.Ins > 0)
					{
						parts.Add(CoordText.F(stat.Ins, 0) + " khối");
					}
					if (stat.Lin > 0)
					{
						parts.Add(CoordText.F(stat.Lin, 0) + " điểm trên đường đồng mức");
					}
					if (stat.Fac > 0)
					{
						parts.Add(CoordText.F(stat.Fac, 0) + " đỉnh mặt 3D");
					}
					if (parts.Count > 0)
					{
						note.Append("Gồm ").Append(string.Join(", ", parts)).Append(". ");
					}
					if (_cadPts.Dup > 0)
					{
						note.Append("Bỏ ").Append(CoordText.F(_cadPts.Dup, 0)).Append(" điểm trùng. ");
					}
					if (_cadPts.Dropped > 0)
					{
						note.Append("Bỏ ").Append(CoordText.F(_cadPts.Dropped, 0))
							.Append(" đường lệch hơn 2 m so với điểm cao độ đo (thường là đường của bản vẽ thiết kế). ");
					}
					if (_cadPts.Outliers > 0)
					{
						note.Append("Bỏ ").Append(CoordText.F(_cadPts.Outliers, 0)).Append(" điểm có cao độ khác hẳn số đông. ");
					}
					// CAD lines are passed on as triangle constraints only when the box is ticked
					// and lines exist.
					if (ChkLines.IsChecked == true && _cadPts.Lines.Count > 0)
					{
						lines = _cadPts.Lines;
						note.Append("Ép tam giác theo ").Append(CoordText.F(lines.Count, 0)).Append(" đường. ");
					}
					break;
				case "sel":
					if (_selGround == null)
					{
						problem = "Chưa có cấu kiện.";
						break;
					}
					pts = _selGround.Points;
					faces = _selGround.Faces;
					note.Append(CoordText.F(faces.Count, 0)).Append(" tam giác mặt trên. ");
					break;
			}
			// Even without an earlier problem, fewer than 3 points cannot form a surface.
			if (problem == null && (pts == null || pts.Count < 3))
			{
				problem = "Không đủ 3 điểm có cao độ." + (_kind == "cad" ? " Chọn thêm lớp CAD." : "");
			}
			if (problem != null)
			{
				_pendingPts = null;
				_pendingFaces = null;
				_pendingLines = null;
				TxtImportPreview.Text = problem;
				TxtImportPreview.Foreground = System.Windows.Media.Brushes.OrangeRed;
				UpdatePointsText();
				return;
			}
			_pendingPts = pts;
			_pendingFaces = faces;
			_pendingLines = lines;
			_pendingCs = geo ? "geo" : "project";
			UpdatePointsText();
			// At least 3 points exist here, so Min and Max have data. The bounds feed only the
			// summary text.
			double minX = pts.Min(p => p[0]), maxX = pts.Max(p => p[0]);
			double minY = pts.Min(p => p[1]), maxY = pts.Max(p => p[1]);
			double minZ = pts.Min(p => p[2]), maxZ = pts.Max(p => p[2]);
			var summary = new StringBuilder();
			summary.Append(CoordText.F(pts.Count, 0))
				.Append(" điểm. ")
				.Append(note)
				.Append(geo ? "Bắc " : "X ")
				.Append(CoordText.F(minX, 1)).Append(" đến ").Append(CoordText.F(maxX, 1)).Append("; ")
				.Append(geo ? "Đông " : "Y ").Append(CoordText.F(minY, 1)).Append(" đến ").Append(CoordText.F(maxY, 1)).Append("; ")
				.Append("cao độ ").Append(CoordText.F(minZ, 2)).Append(" đến ").Append(CoordText.F(maxZ, 2)).Append('.');
			List<string> warn = ImportWarnings(pts, geo);
			if (warn.Count > 0)
			{
				summary.Append('\n').Append(string.Join("\n", warn));
			}
			TxtImportPreview.Text = summary.ToString();
			// The text turns orange-red whenever at least one warning was added.
			TxtImportPreview.Foreground = warn.Count > 0
				? System.Windows.Media.Brushes.OrangeRed
				: (System.Windows.Media.Brush)FindResource("BeltarixDarkBlueBrush");
		}

		/// <summary>Cảnh báo đoán sai hệ toạ độ, cột N/E lẫn nhau, hoặc dự án chưa khớp thực địa.</summary>
		private List<string> ImportWarnings(List<double[]> pts, bool geo)
		{
			var w = new List<string>();
			// Warnings rest on the average north/X and east/Y of all points.
			double avgX = pts.Average(p => p[0]), avgY = pts.Average(p => p[1]);
			if (geo)
			{
				// VN-2000: Bắc ~1 triệu m, Đông ~0,5 triệu m.
				if (Math.Abs(avgX) < 50000 || Math.Abs(avgY) < 50000)
				{
					w.Add("Số Bắc, Đông nhỏ, không giống toạ độ quốc gia: file có thể theo toạ độ dự án.");
				}
				else if (avgX < avgY && avgY > 900000 && avgX < 900000)
				{
					// This check runs only when neither average is small. A swap is suspected when
					// average north is below average east, east is above 900 000 and north is
					// below 900 000; for example north 580 000 with east 1 200 000 triggers it.
					w.Add("Cột Bắc nhỏ hơn cột Đông: có thể nhầm Bắc với Đông (VN-2000: Bắc cỡ triệu mét, Đông cỡ 500 nghìn mét).");
				}
				if (Geo == null)
				{
					w.Add("Dự án chưa khai hệ toạ độ quốc gia: khai ở nút Coord trước khi Áp dụng.");
				}
			}
			// Tâm các điểm cách hộp bao mô hình hơn 1000 m là dấu hiệu nhầm cột hoặc nhầm toạ độ.
			double[] center = CenterProject(pts, geo ? "geo" : "project");
			// The distance check is skipped when the centre cannot be converted or no model box
			// with 4 values exists.
			if (center != null && _modelExt is { Length: >= 4 } box)
			{
				// The box is read as [minX, minY, maxX, maxY], and each axis gap is zero when the
				// centre lies inside that range. Example: box X 0..100, Y 0..50, centre (1500, 20)
				// gives gx = 1400, gy = 0, gap 1400, which is over 1000, so a warning is added.
				double gx = Math.Max(0, Math.Max(box[0] - center[0], center[0] - box[2]));
				double gy = Math.Max(0, Math.Max(box[1] - center[1], center[1] - box[3]));
				double gap = Math.Sqrt(gx * gx + gy * gy);
				if (gap > 1000)
				{
					w.Add("Tâm các điểm cách mô hình " + CoordText.Km(gap) + ": kiểm tra cột, hệ toạ độ trong file.");
				}
			}
			return w;
		}

		/// <summary>Trung bình các điểm, đổi sang toạ độ dự án nếu cần, để đo khoảng cách tới mô hình.</summary>
		private static double[] CenterProject(List<double[]> pts, string cs)
		{
			// In project mode the averages are returned as they are. In geo mode the result is
			// null when the project has no Geo, which makes callers skip the distance check.
			double n = pts.Average(p => p[0]);
			double e = pts.Average(p => p[1]);
			if (cs == "project")
			{
				return new[] { n, e };
			}
			CoordGeo c = Geo;
			return c == null ? null : GeoToProject(c, n, e);
		}

		private static double[] GeoToProject(GalvoFen.Coord.CoordGeo g, double n, double e)
		{
			// The origin (N, E) is subtracted, the result is divided by Scale (1 if Scale is not
			// positive) and then rotated by Rot degrees. Example: Rot 90, Scale 1, a point 10 m
			// north of N with the same E gives p = 0, q = 10, so the result is (10, 0).
			double a = g.Rot * Math.PI / 180;
			double ca = Math.Cos(a), sa = Math.Sin(a);
			double s = g.Scale > 0 ? g.Scale : 1;
			double p = (e - g.E) / s, q = (n - g.N) / s;
			return new[] { p * ca + q * sa, -p * sa + q * ca };
		}

		/// <summary>Vùng địa hình gợi ý từ các mô hình, thiết bị đang có ở tab 3D: bao theo X, Y rồi nới thêm lề (mặc định 30 m).</summary>
		private async void BtnExtentModel_Click(object sender, RoutedEventArgs e)
		{
			await RefreshModelExtentAsync();
			if (_closed)
			{
				return;
			}
			double[] ext = _modelExt;
			if (ext == null || ext.Length < 4)
			{
				Status("Chưa có mô hình, thiết bị nào trong vùng 3D.", true);
				return;
			}
			// A blank, unparsable or negative margin falls back to 30 m.
			double margin = CoordText.TryNum(TxtMargin.Text, out double m) && m >= 0 ? m : 30;

			// Floor on the low sides and Ceiling on the high sides round the box outward to whole
			// metres. For example, ext[0] = 12.4 with a 30 m margin gives floor(-17.6) = -18.
			TxtX0.Text = CoordText.F(Math.Floor(ext[0] - margin), 0);
			TxtY0.Text = CoordText.F(Math.Floor(ext[1] - margin), 0);
			TxtX1.Text = CoordText.F(Math.Ceiling(ext[2] + margin), 0);
			TxtY1.Text = CoordText.F(Math.Ceiling(ext[3] + margin), 0);
			Status("Đã lấy vùng theo mô hình. Bấm Áp dụng để dựng lại.", false);
		}

		/// <summary>Vùng 4 ô. Rỗng cả 4 là không cắt; ô sai thì báo lỗi và trả false.</summary>
		private bool ReadExtent(out TerrainExtent ex)
		{
			// When all four boxes are empty, the method returns true with ex null, meaning no
			// crop. The first invalid box stops with false.
			ex = null;
			var boxes = new[] { TxtX0, TxtY0, TxtX1, TxtY1 };
			if (boxes.All(b => string.IsNullOrWhiteSpace(b.Text)))
			{
				return true;
			}
			var v = new double[4];
			string[] label = { "X từ", "Y từ", "X đến", "Y đến" };
			for (int i = 0; i < 4; i++)
			{
				if (!Num(boxes[i], out v[i], label[i], true))
				{
					return false;
				}
			}
			// Min and Max let the corners be typed in either order; X from 100 to 0 becomes X0 =
			// 0, X1 = 100.
			var b = new TerrainExtent { X0 = Math.Min(v[0], v[2]), Y0 = Math.Min(v[1], v[3]), X1 = Math.Max(v[0], v[2]), Y1 = Math.Max(v[1], v[3]) };
			if (!b.Valid)
			{
				Status("Vùng địa hình cần rộng ít nhất 1 m mỗi chiều.", true);
				return false;
			}

			// The area limit is 2.5e7 m², which is 25 km². A 5000 × 5000 m box passes because the
			// test is strictly greater than.
			if (((b.X1 - b.X0) * (b.Y1 - b.Y0)) > 2.5e7)
			{
				Status("Vùng địa hình quá lớn (hơn 25 km²), hãy thu nhỏ.", true);
				return false;
			}
			ex = b;
			return true;
		}

		private void BtnGroundApply_Click(object sender, RoutedEventArgs e)
		{
			// Edits go to a clone, so the shared document stays unchanged until Commit succeeds.
			// The layer count of `before` is checked afterwards.
			TerrainDoc before = TerrainService.Instance.Doc;
			TerrainDoc doc = before.Clone();
			if (!ReadExtent(out TerrainExtent ext)) return;
			if (!Num(TxtBase, out double baseDepth, "đáy khối", false)) return;
			if (baseDepth < 1)
			{
				Status("Đáy khối cần sâu ít nhất 1 m dưới mặt đất thấp nhất.", true);
				TxtBase.Focus();
				return;
			}
			// An existing ground is edited in place on the clone; otherwise a new one is started.
			TerrainGround g = doc.Ground ?? new TerrainGround();
			if (RdPoints.IsChecked == true)
			{
				// A pending import wins. Without one, the document's existing points are reused
				// only if there are at least 3, together with their own Cs.
				List<double[]> src = _pendingPts ?? (g.Points.Count >= 3 ? g.Points : null);
				string cs = _pendingPts != null ? _pendingCs : g.Cs;
				if (src == null)
				{
					Status("Bấm Nhập file để chọn file điểm khảo sát.", true);
					return;
				}
				// Geo points cannot be placed without a national frame. The user may open the
				// coordinate window, but Apply always stops here and must be pressed again.
				if (cs == "geo" && Geo == null)
				{
					if (BTMessage.Confirm(
						"Dự án chưa khai hệ toạ độ quốc gia nên chưa đặt được điểm Bắc, Đông vào mô hình.\n\nMở cửa sổ Hệ toạ độ dự án để khai? (Nếu file theo toạ độ dự án X, Y, Z như Revit, chọn lại ô \"Toạ độ trong file\".)",
						"Địa hình",
						this,
						MessageInfo.Question,
						false))
					{
						CoordFrameWIN.ShowFor(this, null);
					}
					Status("Khai hệ toạ độ quốc gia rồi bấm Áp dụng lại.", true);
					return;
				}
				// The distance confirmation and the point, face, line and file updates happen only
				// for a new import; reapplying keeps the stored points.
				if (_pendingPts != null)
				{
					double[] center = CenterProject(src, cs);
					if (center != null && _modelExt is { Length: >= 4 } box)
					{
						double gx = Math.Max(0, Math.Max(box[0] - center[0], center[0] - box[2]));
						double gy = Math.Max(0, Math.Max(box[1] - center[1], center[1] - box[3]));
						double gap = Math.Sqrt(gx * gx + gy * gy);
						if (gap > 1000 && !BTMessage.Confirm(
							"Tâm các điểm khảo sát cách mô hình khoảng " + CoordText.Km(gap) + ".\n\nCó thể nhầm cột Bắc với Đông, nhầm hệ toạ độ trong file hoặc hệ toạ độ dự án chưa đúng. Vẫn áp dụng?",
							"Địa hình",
							this,
							MessageInfo.Warning,
							true))
						{
							return;
						}
					}
					g.Points = src;
					g.Faces = _pendingFaces is { Count: > 0 } ? _pendingFaces : null; // mặt giữ nguyên; chỉ file hoàn toàn không có mặt mới nội suy
					g.Lines = g.Faces == null && _pendingLines is { Count: > 0 } ? _pendingLines : null; // đường CAD ép tam giác
					g.Cs = cs;
					g.File = _pendingName.Length > 0 ? _pendingName : null;
				}
				g.Source = "points";
			}
			else
			{
				if (!Num(TxtLevel, out double level, "cao độ mặt đất", false)) return;
				g.Source = "plane";
				g.Level = level;
			}
			doc.Ground = g;
			doc.Extent = ext;
			doc.BaseDepth = baseDepth;
			// A document with no layers gets the default layers, so the ground can be built with
			// soil.
			if (doc.Layers.Count == 0)
			{
				doc.Layers = TerrainDoc.DefaultLayers();
			}

			// If Commit fails, the pending import and the form are left as they are.
			if (!Commit(doc, "Đang dựng địa hình...", null))
			{
				return;
			}
			ClearImport();
			UpdatePointsText();
			// The grid is refilled only when the document had no layers before, since default
			// layers were just added.
			if (before.Layers.Count == 0)
			{
				FillLayers(TerrainService.Instance.Doc);
			}
		}

		private void BtnTerrainDelete_Click(object sender, RoutedEventArgs e)
		{
			var doc = TerrainService.Instance.Doc;
			// Nothing is deleted, and no question is asked, when there is no ground, no pits and
			// no layers.
			if (doc.Ground == null && doc.Pits.Count == 0 && doc.Layers.Count == 0)
			{
				Status("Dự án chưa có địa hình.", false);
				return;
			}

			if (!BTMessage.Confirm("Xoá toàn bộ địa hình, lớp đất và " + doc.Pits.Count + " hố đào của dự án?", "Địa hình", this, MessageInfo.Warning, true)) return;
			// A drawing in progress is cancelled before the document is replaced.
			if (_drawTag != null) TerrainBridge.CancelDrawAsync();

			// Committing a new empty TerrainDoc is what removes the ground, pits and layers.
			if (!Commit(new TerrainDoc(), null, null))
			{
				return;
			}
			ClearImport();
			FillAll(null);
			Status("Đã xoá địa hình.", false);
		}

		private void FillLayers(TerrainDoc doc)
		{
			// The selected index is kept and clamped to the new count. An empty document shows the
			// default layers.
			int keep = GridLayers.SelectedIndex;
			_layers.Clear();
			foreach (TerrainLayer l in doc.Layers.Count > 0 ? doc.Layers : TerrainDoc.DefaultLayers())
			{
				_layers.Add(new TerrainLayerRow(l));
			}
			// Every row except the last is flagged; the last layer has no thickness, matching the
			// rule in BtnLayersApply_Click.
			UpdateNotLast();
			if (_layers.Count > 0)
			{
				GridLayers.SelectedIndex = Math.Clamp(keep, 0, _layers.Count - 1);
			}
		}

		private void UpdateNotLast()
		{
			for (int i = 0; i < _layers.Count; i++)
			{
				_layers[i].NotLast = i < _layers.Count - 1;
			}
		}

		private void BtnLayerAdd_Click(object sender, RoutedEventArgs e)
		{
			// FlushEdits runs first, so a cell still being edited reaches its row before the list
			// changes.
			FlushEdits();
			// The list holds at most 8 layers.
			if (_layers.Count >= 8)
			{
				Status("Tối đa 8 lớp đất.", true);
				return;
			}
			// Lớp thêm vào ngay sau lớp đang chọn, nhưng luôn trước lớp cuối cùng.
			int at = GridLayers.SelectedIndex >= 0 ? GridLayers.SelectedIndex + 1 : _layers.Count;
			// The new layer goes after the selected one but never past the last. For example, with
			// 3 layers and the last selected, at = 3 is clamped to 2. An empty list gives 0.
			if (at >= _layers.Count && _layers.Count > 0)
			{
				at = _layers.Count - 1;
			}

			// The first of the 8 default colours not yet in use is picked, ignoring case; if all
			// are used, the default for the current count is taken.
			var used = new HashSet<string>(_layers.Select(r => r.Color), StringComparer.OrdinalIgnoreCase);
			string color = Enumerable.Range(0, 8).Select(TerrainSoils.DefaultColor).FirstOrDefault(c => !used.Contains(c)) ?? TerrainSoils.DefaultColor(_layers.Count);
			// The Id is "L" plus the first 6 hex digits of a new GUID.
			var row = new TerrainLayerRow(new TerrainLayer
			{
				Id = "L" + Guid.NewGuid().ToString("N")[..6],
				Name = "Lớp " + (_layers.Count + 1),
				Color = color,
				Thick = 2,
				Grade = "II",
				Soil = "thit"
			});
			_layers.Insert(at, row);
			UpdateNotLast();
			GridLayers.SelectedItem = row;
			GridLayers.ScrollIntoView(row);
			Status("Đã thêm lớp. Sửa tên, bề dày rồi bấm Áp dụng.", false);
		}

		private void BtnLayerDel_Click(object sender, RoutedEventArgs e)
		{
			if (GridLayers.SelectedItem is not TerrainLayerRow row)
			{
				Status("Chọn 1 lớp trong bảng.", true);
				return;
			}
			// The last remaining layer cannot be removed.
			if (_layers.Count <= 1)
			{
				Status("Cần ít nhất 1 lớp đất.", true);
				return;
			}
			int keep = _layers.IndexOf(row);
			_layers.Remove(row);
			UpdateNotLast();
			// The selection stays at the same index, or moves to the new last row.
			GridLayers.SelectedIndex = Math.Min(keep, _layers.Count - 1);
			Status("Đã bỏ lớp. Bấm Áp dụng để lưu.", false);
		}

		private void BtnLayerUp_Click(object sender, RoutedEventArgs e) => MoveLayer(-1);

		private void BtnLayerDown_Click(object sender, RoutedEventArgs e) => MoveLayer(1);

		private void MoveLayer(int d)
		{
			FlushEdits();
			if (GridLayers.SelectedItem is not TerrainLayerRow row)
			{
				Status("Chọn 1 lớp trong bảng.", true);
				return;
			}
			int from = _layers.IndexOf(row), to = from + d;
			// A move past either end is ignored.
			if (to < 0 || to >= _layers.Count)
			{
				return;
			}

			_layers.Move(from, to);
			UpdateNotLast();
			GridLayers.SelectedItem = row;
		}

		private void BtnLayersApply_Click(object sender, RoutedEventArgs e)
		{
			// Rows are checked in order; the first bad row is selected and the method returns
			// without committing.
			FlushEdits();
			var layers = new List<TerrainLayer>();
			for (int i = 0; i < _layers.Count; i++)
			{
				TerrainLayerRow r = _layers[i];

				// Lớp cuối cùng không cần bề dày; các lớp trên phải có bề dày dương.
				double thick = 0;
				// Only layers above the last must have a positive thickness; the last is saved
				// with 0.
				if (i < _layers.Count - 1)
				{
					if (!CoordText.TryNum(r.ThickText, out thick) || thick <= 0)
					{
						GridLayers.SelectedItem = r;
						Status("Bề dày lớp \"" + r.Name + "\" phải là số lớn hơn 0.", true);
						return;
					}
				}

				// A null colour becomes empty text and is then rejected by IsColor.
				string color = (r.Color ?? "").Trim();
				if (!TerrainSoils.IsColor(color))
				{
					GridLayers.SelectedItem = r;
					Status("Màu lớp \"" + r.Name + "\" cần dạng #RRGGBB, vd #b08a5a.", true);
					return;
				}
				layers.Add(new TerrainLayer
				{
					Id = r.Id,
					Name = string.IsNullOrWhiteSpace(r.Name) ? "Lớp " + (i + 1) : r.Name.Trim(),
					Color = color,
					Thick = i < _layers.Count - 1 ? thick : 0,
					Grade = r.Grade ?? "",
					Soil = r.Soil ?? "muon",
				});
			}
			var doc = TerrainService.Instance.Doc.Clone();
			doc.Layers = layers;
			// Whether a ground exists is noted before Commit, so the right status is chosen
			// afterwards.
			bool built = doc.Ground != null;
			if (!Commit(doc, doc.Ground != null ? "Đang dựng lại theo lớp đất mới..." : null, null))
			{
				return;
			}
			if (!built)
			{
				Status("Đã lưu lớp đất. Dựng mặt đất ở tab Mặt đất để xem.", false);
			}
			// The grid and the layer choices are refilled from the committed document, so Ids,
			// names and order match what was saved.
			FillLayers(TerrainService.Instance.Doc);
			RefreshLayerChoices(TerrainService.Instance.Doc);
		}
	}
}
