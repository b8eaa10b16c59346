/*
 * Handles the library editor window's type list, parameter and rule tables, check list, undo and
 * redo, saving to a file, loading into the open project, the status line, keyboard shortcuts and
 * the prompt on close. Most edit handlers follow one pattern: they prompt with Ask, call a method
 * on the shared _doc, and pass its result and a success message to Run. When Run reports success,
 * they select the affected type or row. RunCheck stores the issue list and the content signature,
 * and both SaveTo and BtnLoad_Click use its error count as a gate. EnsurePreview runs before a
 * save or a package build so a preview image can be attached. Window_Closing may call SaveTo and
 * unhooks OnDocChanged and the timers when the window really closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalvoFen.Controls;
using GalvoFen.Services;
using GalvoFen.Types;
using Microsoft.Win32;

namespace GalvoFen.Evnovik
{
    /// <summary>
    /// Soạn thư viện gia đình 3D (.evnovik): loại, tham số, quy tắc, kiểm tra; lưu thành tệp thư viện
    /// và nạp vào dự án.
    /// </summary>
    public partial class FamilyEditWIN : Window
    {
        /// <summary>
        /// A name not in _doc.TypeNames is ignored, so the current selection stays. A matching name
        /// becomes _type, and Fill rebuilds the editor for it.
        /// </summary>
        public void SelectType(string name)
        {
            if (_doc.TypeNames.Contains(name))
            {
                _type = name;
                Fill();
            }
        }

        void BtnTypeAdd_Click(object sender, RoutedEventArgs e)
        {
            // The suggested free name is based on the current type, or on "Loại" when no type is
            // selected. Ask returns null on cancel.
            var n = Ask(this, "Thêm loại", "Tên loại mới:",
                _doc.FreeTypeName(_type.Length > 0 ? _type : "Loại"));
            if (n == null)
            {
                return;
            }
            // AddType receives the current type name, or null when none is selected. Selection
            // moves to the new type only when Run reports success.
            if (Run(_doc.AddType(n, _type.Length > 0 ? _type : null), "Đã thêm loại \"" + n + "\"."))
            {
                SelectType(n);
            }
        }

        void BtnTypeDup_Click(object sender, RoutedEventArgs e)
        {
            // Duplicating needs a selected type; with none, the click does nothing.
            if (_type.Length == 0)
            {
                return;
            }
            // There is no prompt here. FreeTypeName proposes the name, and the user can rename it
            // afterwards with F2.
            var n = _doc.FreeTypeName(_type);
            if (Run(_doc.AddType(n, _type), "Đã nhân bản thành \"" + n + "\" (F2 để đổi tên)."))
            {
                SelectType(n);
            }
        }

        void BtnTypeRename_Click(object sender, RoutedEventArgs e)
        {
            if (_type.Length == 0)
            {
                return;
            }
            var n = Ask(this, "Đổi tên loại", "Tên loại:", _type);
            // Cancel (null) or an unchanged name leaves the document untouched.
            if (n == null || n == _type)
            {
                return;
            }
            if (Run(_doc.RenameType(_type, n), "Đã đổi tên loại thành \"" + n + "\"."))
            {
                SelectType(n);
            }
        }

        void BtnTypeDel_Click(object sender, RoutedEventArgs e)
        {
            if (_type.Length == 0)
            {
                return;
            }
            Run(_doc.RemoveType(_type), "Đã xoá loại \"" + _type + "\" (Ctrl+Z để hoàn tác).");
        }

        void BtnTypeDefault_Click(object sender, RoutedEventArgs e)
        {
            if (_type.Length > 0)
            {
                Run(_doc.SetDefaultType(_type), "Loại mặc định: \"" + _type + "\".");
            }
        }

        /// <summary>
        /// F2 renames and Delete removes the selected type. Setting Handled stops the list from
        /// also acting on the key.
        /// </summary>
        void LstTypes_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                BtnTypeRename_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                BtnTypeDel_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A double-click reuses the rename path, including its prompt and checks.
        /// </summary>
        void LstTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e) => BtnTypeRename_Click(sender, e);

        void BtnParamAdd_Click(object sender, RoutedEventArgs e)
        {
            var key = Ask(this, "Thêm tham số", "Ký hiệu (chữ cái không dấu, chữ số, gạch dưới; vd b, h, a1):", "");
            // Both a canceled prompt (null) and an empty key stop before the document is checked.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // CheckKey returns null for an acceptable key, otherwise a reason that is shown as an
            // error status. The second prompt is never reached in that case.
            var why = _doc.CheckKey(key, null);
            if (why != null)
            {
                Status(why, true);
                return;
            }
            // The display name defaults to the key itself. An empty answer cancels the add.
            var nm = Ask(this, "Thêm tham số", "Tên hiện của tham số " + key + ":", key);
            if (string.IsNullOrEmpty(nm))
            {
                return;
            }
            // Mới = Theo loại + Chiều dài, giá trị 0; sửa kiểu, giá trị ở bảng.
            if (Run(_doc.AddParam(key, nm, "length", "type", ""),
                "Đã thêm tham số " + key + " (theo loại, chiều dài, mặc định 0). Sửa kiểu, giá trị ở bảng."))
            {
                // After a successful add, the row with the new key is selected. If ItemsSource is
                // not a List<FamilyEditParamRow>, the selection becomes null.
                GridParams.SelectedItem = (GridParams.ItemsSource as List<FamilyEditParamRow>)
                    ?.FirstOrDefault(r => r.Key == key);
            }
        }

        void BtnParamRename_Click(object sender, RoutedEventArgs e)
        {
            if (GridParams.SelectedItem is not FamilyEditParamRow row)
            {
                Status("Chọn 1 tham số ở bảng trước.", true);
                return;
            }
            // Uses are counted before the rename, so both the prompt and the status can report how
            // many places will be rewritten.
            var users = _doc.UsesOf(row.Key);
            var key = Ask(this, "Đổi ký hiệu",
                "Ký hiệu mới của " + row.Name
                + (users.Count > 0 ? " (sửa theo ở " + users.Count + " chỗ dùng)" : "") + ":", row.Key);
            // Cancel or an unchanged key ends here.
            if (key == null || key == row.Key)
            {
                return;
            }
            if (Run(_doc.RenameParam(row.Key, key),
                "Đã đổi ký hiệu " + row.Key + " thành " + key + (users.Count > 0 ? ", sửa " + users.Count + " chỗ dùng" : "") + "."))
            {
                GridParams.SelectedItem = (GridParams.ItemsSource as List<FamilyEditParamRow>)
                    ?.FirstOrDefault(r => r.Key == key);
            }
        }

        void BtnParamDel_Click(object sender, RoutedEventArgs e)
        {
            if (GridParams.SelectedItem is not FamilyEditParamRow row)
            {
                Status("Chọn 1 tham số ở bảng trước.", true);
                return;
            }
            Run(_doc.RemoveParam(row.Key), "Đã xoá tham số " + row.Key + " (Ctrl+Z để hoàn tác).");
        }

        void GridParams_KeyDown(object sender, KeyEventArgs e)
        {
            // F2/Delete khi đang gõ trong ô sửa → không cướp; chỉ xử lý lúc chọn hàng.
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            {
                return;
            }
            // Outside a text box, F2 renames and Delete removes the selected parameter row.
            if (e.Key == Key.F2)
            {
                BtnParamRename_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                BtnParamDel_Click(sender, e);
                e.Handled = true;
            }
        }

        void BtnRuleAdd_Click(object sender, RoutedEventArgs e)
        {
            // The condition is required. A canceled or empty answer adds nothing.
            var when = Ask(this, "Thêm quy tắc", "Điều kiện phải đúng (vd b <= h, a >= 50 mm):", "");
            if (string.IsNullOrEmpty(when))
            {
                return;
            }
            // The message is optional: a canceled prompt becomes an empty string, and the rule is
            // still added.
            var msg = Ask(this, "Thêm quy tắc", "Câu báo khi điều kiện sai:", "") ?? "";
            // New rules always start at level "error". The level is changed later in the grid.
            Run(_doc.AddRule(when, "error", msg), "Đã thêm quy tắc (mức Lỗi; đổi ở cột Mức).");
        }

        void BtnRuleDel_Click(object sender, RoutedEventArgs e)
        {
            if (GridRules.SelectedItem is not FamilyEditRuleRow row)
            {
                Status("Chọn 1 quy tắc ở bảng trước.", true);
                return;
            }
            // row.Index is zero-based and the message shows it plus one, so Index 0 reads as "quy
            // tắc 1".
            Run(_doc.RemoveRule(row.Index), "Đã xoá quy tắc " + (row.Index + 1) + ".");
        }

        void GridRules_KeyDown(object sender, KeyEventArgs e)
        {
            // This is the same text-box guard as the parameter grid. Only Delete is handled here,
            // because rules have no rename.
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            {
                return;
            }
            if (e.Key == Key.Delete)
            {
                BtnRuleDel_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>Kiểm tra thư viện. Trả số lỗi.</summary>
        public int RunCheck()
        {
            // The wait cursor covers only the check itself. The finally block restores it even if
            // Check throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                _issues = _doc.Check();
                // Dấu của bản đang sửa lúc kiểm tra.
                _issuesSig = _doc.ContentSig();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // The issue list is refilled after the cursor is reset, using the issues just stored.
            FillIssues();
            // Only IsError entries count as errors; the others are reported as notes. For example,
            // 2 issues with 0 errors show "Kiểm tra đạt (2 lưu ý)." and 3 issues with 1 error show
            // "Kiểm tra: 1 lỗi." in the error color.
            int err = _issues.Count(i => i.IsError);
            Status(err == 0
                ? "Kiểm tra đạt" + (_issues.Count > 0 ? " (" + _issues.Count + " lưu ý)" : "") + "."
                : "Kiểm tra: " + err + " lỗi.", err > 0);
            // The error count is the gate used by SaveTo and BtnLoad_Click.
            return err;
        }

        void BtnCheck_Click(object sender, RoutedEventArgs e) => RunCheck();

        /// <summary>Đúp vào mục kiểm tra gắn loại → chọn loại đó trong trình soạn.</summary>
        void LstIssues_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only issues tied to a type can navigate. An empty Type does nothing.
            if (LstIssues.SelectedItem is FamilyEditIssueRow row && row.Type.Length > 0)
            {
                SelectType(row.Type);
            }
        }

        void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            // Undo returns false when there is nothing to undo, and then the status is left as it
            // was.
            if (_doc.Undo())
            {
                Status("Đã hoàn tác.", false);
            }
        }

        void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            if (_doc.Redo())
            {
                Status("Đã làm lại.", false);
            }
        }
        #region Lưu / lưu thành / nạp vào dự án

        /// <summary>
        /// A null path forces the save dialog. saveAs asks for a new library name. quiet skips the
        /// check, the prompts and the focus moves. Returns true only after _doc.Save succeeds
        /// through Run.
        /// </summary>
        public bool SaveTo(string path, bool saveAs, bool quiet = false)
        {
            // Người soạn bắt buộc. Ô đang sửa thì chốt trước khi lưu, nếu vẫn trống thì nhắc
            // đúng chỗ nhập.
            if (TxtAuthor.IsKeyboardFocusWithin)
            {
                // The author box's LostFocus handler is called directly, so text still being typed
                // reaches _doc.Author before the emptiness test below.
                TxtAuthor_LostFocus(TxtAuthor, new RoutedEventArgs());
            }
            if (_doc.Author.Length == 0)
            {
                Status("Ghi Người soạn (người hoặc đơn vị soạn thư viện) rồi lưu.", true);
                // In quiet mode the status still shows the reason, but focus is not moved.
                if (!quiet)
                {
                    TxtAuthor.Focus();
                    Keyboard.Focus(TxtAuthor);
                }
                return false;
            }
            // Thư viện còn lỗi vẫn cho lưu (đang dở xây dựng) — nhưng nạp vào dự án sẽ bị chặn.
            if (!quiet && RunCheck() > 0
                && BTMessage.Show(this, "Thư viện còn lỗi (xem danh sách Kiểm tra): nạp vào dự án sẽ bị chặn. Vẫn lưu ra tệp?",
                    "Lưu thư viện", MessageButtons.YesNo, MessageInfo.Question) != MessageResult.Yes)
            {
                return false;
            }
            // newName stays null unless this is a non-quiet save-as. The dialog file name then
            // falls back to _doc.Name.
            string newName = null;
            if (saveAs && !quiet)
            {
                // The prompt asks for a company code only while the idc field still holds INB and
                // EvnovikNaming.LastIdc is empty.
                var isDefault = _doc.Naming("idc") == "INB" && EvnovikNaming.LastIdc.Length == 0;
                // The default answer comes from SaveAsName. Canceling returns false before any
                // file dialog opens.
                newName = Ask(this, "Lưu thành thư viện mới",
                    isDefault ? "Tên thư viện mới (thay INB bằng mã đơn vị của công ty):" : "Tên thư viện mới:", _doc.SaveAsName());
                if (newName == null)
                {
                    return false;
                }
            }
            // Thư viện hệ thống chỉ đọc: không lưu đè, phải chọn chỗ khác.
            if (path != null && GalvoFen.Services.InbSystemContent.IsSystemPath(path))
            {
                if (quiet)
                {
                    // Đóng cửa sổ không được treo hộp thoại.
                    Status("Thư viện hệ thống chỉ đọc: chọn chỗ lưu bản sửa.", true);
                    return false;
                }
                BTMessage.Show(this, "Thư viện hệ thống của GalvoFen chỉ đọc. Chọn thư mục khác để lưu bản sửa (thư viện của bạn, của công ty).",
                    "Lưu thư viện", MessageButtons.OK, MessageInfo.Information);
                path = null; // bắt chọn tệp khác — thư viện của người, của công ty
            }
            // The loop runs only while no usable path exists. A caller-supplied non-system path
            // skips it entirely.
            while (path == null)
            {
                // The suggested file name passes through SafeFile, so invalid characters cannot
                // reach the dialog.
                var dlg = new SaveFileDialog
                {
                    Title = saveAs ? "Lưu thành thư viện mới" : "Lưu thư viện",
                    Filter = "Thư viện GalvoFen (*.evnovik)|*.evnovik",
                    FileName = SafeFile(newName ?? _doc.Name) + ".evnovik",
                };
                // Thư mục mặc định: thư mục của tệp đang mở; không có (hoặc là thư viện hệ thống)
                // thì thư mục thư viện của người dùng theo mẫu.
                var last = _doc.FilePath != null ? Path.GetDirectoryName(_doc.FilePath) : null;
                if (string.IsNullOrEmpty(last) || GalvoFen.Services.InbSystemContent.IsSystemPath(last))
                {
                    last = GalvoFen.Services.InbSystemContent.UserLibraryFolderFor(_doc.TemplateId);
                }
                // InitialDirectory is set only when the folder exists; otherwise the dialog uses
                // its own default.
                if (!string.IsNullOrEmpty(last) && Directory.Exists(last))
                {
                    dlg.InitialDirectory = last;
                }
                // Canceling the dialog returns false and nothing is written.
                if (dlg.ShowDialog(this) != true)
                {
                    return false;
                }
                if (GalvoFen.Services.InbSystemContent.IsSystemPath(dlg.FileName))
                {
                    // Chọn tay đúng thư mục hệ thống — mở lại hộp thoại.
                    BTMessage.Show(this, "Thư mục thư viện hệ thống của GalvoFen chỉ đọc. Chọn thư mục khác.",
                        "Lưu thư viện", MessageButtons.OK, MessageInfo.Warning);
                    continue;
                }
                // Only a path outside the system folder leaves the loop.
                path = dlg.FileName;
            }
            // Called first, so the document has a preview when Save runs, provided the default
            // type's shape can be built.
            EnsurePreview();
            var err = _doc.Save(path, saveAs, newName);
            // Run gets an empty message here, because the success status is written below with the
            // file name and revision.
            if (!Run(err, ""))
            {
                return false;
            }
            // The status shows the saved file name and the document's current Rev.
            Status("Đã lưu " + Path.GetFileName(path) + " (bản " + _doc.Rev + ").", false);
            return true;
        }

        /// <summary>Tạo ảnh xem trước từ loại mặc định nếu chưa có. Trả true khi vừa tạo.</summary>
        public bool EnsurePreview()
        {
            // An existing preview is never replaced here. Only a missing one is generated.
            if (_doc.Preview != null)
            {
                return false;
            }
            try
            {
                var shape = _doc.Shape(_doc.DefaultType);
                // No image is made when the default type has no shape, a failed shape, or no
                // solids.
                if (shape == null || !shape.Ok || shape.Solids.Count == 0)
                {
                    return false;
                }
                // The default type is rendered at 320×256 with the document's planes and section
                // view.
                var img = FamilyEditView.Render(shape, _doc.Planes, _doc.SectionView(), null, null, 320, 256, null, true, null);
                // The rendered image is encoded as a PNG in memory, and the byte array is handed
                // to SetPreview.
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(img));
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    _doc.SetPreview(ms.ToArray());
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure in rendering or encoding returns false and leaves Preview null, so a
                // later call tries again.
                return false;
            }
        }

        /// <summary>
        /// Each invalid file-name character becomes '_', then the result is trimmed. For example,
        /// "A/B " gives "A_B". A blank result falls back to "ThuVien".
        /// </summary>
        static string SafeFile(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }
            return s.Trim().Length > 0 ? s.Trim() : "ThuVien";
        }

        /// <summary>
        /// When _doc.FilePath is null, SaveTo goes straight to the file dialog.
        /// </summary>
        void BtnSave_Click(object sender, RoutedEventArgs e) => SaveTo(_doc.FilePath, false);
        /// <summary>
        /// Save-as always passes a null path, so a file dialog always opens.
        /// </summary>
        void BtnSaveAs_Click(object sender, RoutedEventArgs e) => SaveTo(null, true);
        void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            // Loading needs an open project in TypeService.
            if (!TypeService.Instance.HasProject)
            {
                Status("Chưa mở dự án.", true);
                return;
            }
            // Thư viện còn lỗi không được nạp vào dự án.
            if (RunCheck() > 0)
            {
                Status("Thư viện còn lỗi: sửa theo danh sách Kiểm tra rồi nạp.", true);
                return;
            }
            // The preview is ensured before ToPackage, so a package built from a shape can carry
            // an image.
            EnsurePreview();
            var pkg = _doc.ToPackage();
            // The existing library entry is found by the family id derived from the package id.
            var same = EvnovikLibrary.Instance.Get(EvnovikFamily.FamilyIdOf(pkg.Id));
            // Thư viện này đã có với số bản không nhỏ hơn mà nội dung khác → tăng số bản
            // rồi đóng gói lại trước khi nạp.
            if (same != null && same.Row.Rev >= pkg.Rev && same.Row.Json != pkg.Json)
            {
                // For example, if the stored entry has Rev 5 and the package also has Rev 5 but
                // different Json, the revision becomes 6 and the package is rebuilt. Identical
                // content, or a lower stored revision, keeps the package as it is.
                _doc.BumpRev(same.Row.Rev + 1);
                pkg = _doc.ToPackage();
            }
            // ShowFor returns a status text or null; only non-null text is shown.
            var res = EvnovikLoadWIN.ShowFor(this, pkg);
            if (res != null)
            {
                Status(res);
            }
        }
        #endregion
        #region Thông báo & phím tắt

        void Status(string text, bool err = false)
        {
            // LastStatus keeps the text for other code, and the tooltip shows it in full when the
            // line is cut off.
            LastStatus = text;
            TxtStatus.Text = text;
            TxtStatus.ToolTip = text;
            if (err)
            {
                TxtStatus.Foreground = ErrBrush;
            }
            else
            {
                // ClearValue returns the text to its inherited or styled color instead of fixing a
                // color.
                TxtStatus.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
            }
        }

        /// <summary>
        /// Escape, Ctrl+S and Ctrl+B work even while a text box has focus. Undo, redo and canvas
        /// keys are skipped there, so typing is not taken over.
        /// </summary>
        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool inBox = Keyboard.FocusedElement is System.Windows.Controls.TextBox; // bảng đang sửa / ô tìm
            if (e.Key == Key.Escape)
            {
                e.Handled = true; // Esc = thoát thao tác đang dở, trả con trỏ về canvas, sau cùng đóng cửa sổ
                // Each Escape press unwinds one layer, in order: the inline box, a scrub drag,
                // flex playback, the canvas tool, then text-box editing. Only when none of these
                // apply does the window close.
                if (TxtInline.Visibility == Visibility.Visible)
                {
                    EndInline(false, null); // đóng ô nhập tại chỗ
                    return;
                }
                if (_scrubRow != null)
                {
                    // The commit flag is cleared before capture is released, so the lost-capture
                    // handler ends the scrub by discarding the dragged value.
                    _scrubCommit = false; // Esc = bỏ giá trị đang kéo
                    if (Mouse.Captured is UIElement cap)
                    {
                        cap.ReleaseMouseCapture(); // thả → EndScrub ở handler Lost
                    }
                    else
                    {
                        EndScrub(false);
                    }
                    return;
                }
                if (StopFlexPlay())
                {
                    return;
                }
                if (Cv.ToolEsc())
                {
                    return;
                }
                // Con trỏ đang ở ô chữ: bỏ phần đang gõ (lấy lại giá trị của thư viện) rồi trả
                // con trỏ về canvas, không đóng cửa sổ.
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox back)
                {
                    (back.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty))?.UpdateTarget();
                    // The binding refresh resets bound boxes. The name, description, author and
                    // naming boxes are reset from the document by hand.
                    if (back == TxtName)
                    {
                        TxtName.Text = _doc.Name;
                    }
                    else if (back == TxtDesc)
                    {
                        TxtDesc.Text = _doc.Desc;
                    }
                    else if (back == TxtAuthor)
                    {
                        TxtAuthor.Text = _doc.Author;
                    }
                    else if (EvnovikNaming.Fields.Contains(back.Uid))
                    {
                        // Naming boxes are recognized by their Uid matching a naming field name.
                        back.Text = _doc.Naming(back.Uid);
                    }
                    // Focus goes back to the canvas, so the next Escape is handled by the steps
                    // above instead of editing the box again.
                    Cv.Focus();
                    return;
                }
                // Close passes through Window_Closing, so unsaved changes still raise the prompt.
                Close();
                return;
            }
            if (ctrl && e.Key == Key.S)
            {
                e.Handled = true; // Ctrl+S luôn lưu, dù con trỏ đang ở đâu
                SaveTo(_doc.FilePath, false);
                return;
            }
            if (ctrl && e.Key == Key.B)
            {
                e.Handled = true; // Ctrl+B = đóng/mở bảng Tham số/Quy tắc/Kiểm tra ở đâu cũng được
                SetTablesOpen(!_tablesOpen);
                return;
            }
            if (inBox)
            {
                return;
            }
            // Document undo and redo run only outside text boxes, so a focused text box keeps its
            // own Ctrl+Z and Ctrl+Y.
            if (ctrl && e.Key == Key.Z)
            {
                e.Handled = true;
                BtnUndo_Click(sender, e);
            }
            else if (ctrl && e.Key == Key.Y)
            {
                e.Handled = true;
                BtnRedo_Click(sender, e);
            }
            else if (!ctrl && Cv.IsKeyboardFocused && CanvasKey(e.Key))
            {
                // CanvasKey is consulted only without Ctrl and with the canvas focused. The key is
                // marked handled only when it returns true.
                e.Handled = true; // phím công cụ/lệnh chỉ ăn khi đang ở canvas; ở bảng gõ phím bình thường
            }
        }

        void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Đóng cửa sổ mà không hỏi lưu.</summary>
        public void CloseNoAsk()
        {
            // The flag makes Window_Closing skip the unsaved-changes prompt.
            _closingOk = true;
            Close();
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            // On a forced close or a clean document, the Changed handler is unhooked and the
            // timers are stopped before the window goes.
            if (_closingOk || !_doc.Dirty)
            {
                _doc.Changed -= OnDocChanged;
                StopTimers();
                return;
            }
            var r = BTMessage.Show(this, "Thư viện có thay đổi chưa lưu. Lưu ra tệp trước khi đóng?", "Soạn thư viện",
                MessageButtons.YesNoCancel, MessageInfo.Question);
            // Cancel, or dismissing the box, keeps the window open.
            if (r == MessageResult.Cancel || r == MessageResult.None)
            {
                e.Cancel = true;
                return;
            }
            // Yes saves to the current path in non-quiet mode. A failed or canceled save cancels
            // the close. No closes without saving.
            if (r == MessageResult.Yes && !SaveTo(_doc.FilePath, false))
            {
                e.Cancel = true;
            }
            else
            {
                _doc.Changed -= OnDocChanged;
                StopTimers();
            }
        }

        #endregion
    }
}
