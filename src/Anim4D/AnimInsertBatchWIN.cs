/*
 * A WPF dialog that applies one animation scene's insert settings to many Gantt tasks at once, or
 * removes that scene's inserts from them. The constructor builds a view model from a normalised
 * copy of an optional template. It fills the scene and level choices, builds the task rows and
 * pre-checks leaves from the preselection. It then hooks the view model's callbacks so that
 * checking rows refreshes the status text and changing scene recounts the existing inserts per
 * task. Apply and delete each load every checked task's inserts from the repository, edit that
 * list and save it back one task at a time. Afterwards they invalidate the animation service's
 * insert cache and recount. ShowFor runs the dialog modally and reports whether anything was
 * written.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#nullable enable
namespace GalvoFen.Anim4D;

public partial class AnimInsertBatchWIN : Window
{
    private const string MsgTitle = "Gán cảnh cho nhiều công tác";
    private readonly TimeLinerVM _tl;
    private readonly AnimInsertBatchVM _vm;
    /// <summary>
    /// Set only when apply added or updated at least one insert, or delete removed at least one.
    /// ShowFor returns it after the dialog closes so the caller knows whether to reload.
    /// </summary>
    private bool _changed;

    public AnimInsertBatchWIN(
      TimeLinerVM tl,
      IEnumerable<GanttTask>? preselect,
      Bim4dAnimInsertEntity? template,
      string? excludeTaskId)
    {
      this.InitializeComponent();
      this._tl = tl;
      // MakeTemplate always returns a new entity, so edits made in the dialog never reach the
      // caller's template object.
      this._vm = new AnimInsertBatchVM(AnimInsertBatchWIN.MakeTemplate(template));
      this.DataContext = (object) this._vm;
      // Scenes and levels are loaded before the rows are built because LoadScenes also sets the
      // view model's SceneId, which RefreshExisting reads to count existing inserts.
      this.LoadScenes(template?.SceneId);
      this.BuildLevelChoices(template?.AnchorLevel);
      this._vm.Build(tl.Project.Tasks, excludeTaskId);
      // The callbacks are attached only after Build. The explicit RefreshExisting and UpdateStatus
      // calls below compute the first counts and message, whether or not the preselection triggers
      // them.
      this._vm.CheckedChanged = new Action(this.UpdateStatus);
      this._vm.SceneChanged = new Action(this.RefreshExisting);
      if (template != null)
        this.TxtFrom.Text = "Thiết lập lấy từ dòng đang chọn của hộp thoại Chèn cảnh. Công tác đang sửa ở đó không nằm trong danh sách chọn.";
      else
        this.TxtFrom.Text = "Chọn cảnh, đặt thiết lập chung, tick các công tác rồi bấm Gán cảnh. Hộp thoại không đóng sau khi gán: gán tiếp cảnh khác được.";
      if (preselect != null)
      {
        // Null tasks and empty ids are dropped. A preselected summary row is expanded to its
        // leaves, so only leaf rows are ever checked here.
        HashSet<string> ids = new HashSet<string>(preselect.Where<GanttTask>((Func<GanttTask, bool>) (t => t != null && !string.IsNullOrEmpty(t.Id))).Select<GanttTask, string>((Func<GanttTask, string>) (t => t.Id)));
        List<AnimBatchTaskRow> leaves = new List<AnimBatchTaskRow>();
        foreach (AnimBatchTaskRow row in this._vm.Rows)
        {
          if (ids.Contains(row.Id))
          {
            if (row.IsLeaf)
              leaves.Add(row);
            else
              leaves.AddRange((IEnumerable<AnimBatchTaskRow>) row.Leaves);
          }
        }
        this._vm.SetChecked(leaves, true);
      }
      this.RefreshExisting();
      this.UpdateStatus();
      // With no scenes, Apply and Delete stay disabled. The warning here replaces the message
      // UpdateStatus just wrote.
      if (this._vm.Scenes.Count == 0)
      {
        this._vm.Status = "Dự án chưa có cảnh nào. Tab 3D View, nút Scene để soạn cảnh trước.";
        this._vm.StatusWarn = true;
        this.BtnApply.IsEnabled = false;
        this.BtnDelete.IsEnabled = false;
      }
      // Focus moves to the search box only once the window has loaded, because controls cannot
      // take focus before then.
      this.Loaded += (RoutedEventHandler) ((_, _) => this.TxtFind.Focus());
    }

    /// <summary>
    /// The owner is used only if it is visible; otherwise the dialog centres on screen. The return
    /// value is _changed, read after ShowDialog returns.
    /// </summary>
    public static bool ShowFor(
      Window? owner,
      TimeLinerVM tl,
      IEnumerable<GanttTask>? preselect,
      Bim4dAnimInsertEntity? template = null,
      string? excludeTaskId = null)
    {
      AnimInsertBatchWIN animInsertBatchWin = new AnimInsertBatchWIN(tl, preselect, template, excludeTaskId);
      if (owner != null && owner.IsVisible)
        animInsertBatchWin.Owner = owner;
      else
        animInsertBatchWin.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      animInsertBatchWin.ShowDialog();
      return animInsertBatchWin._changed;
    }

    /// <summary>
    /// A null template yields defaults with AnchorType 1 and an empty level, and no SceneId, which
    /// LoadScenes picks instead. A given template is copied with null strings turned into "", a
    /// speed of zero or less replaced by 1.0, and the repeat count raised to at least 1. For
    /// example, Speed -2 with RepeatCount 0 becomes Speed 1.0 with RepeatCount 1.
    /// </summary>
    private static Bim4dAnimInsertEntity MakeTemplate(Bim4dAnimInsertEntity? t)
    {
      if (t == null)
        return new Bim4dAnimInsertEntity()
        {
          Mode = 5,
          InsertAt = 0,
          Speed = 1.0,
          RepeatCount = 1,
          CameraMode = 0,
          ContextMode = 0,
          HideTaskElements = false,
          AnchorType = 1,
          AnchorLevel = ""
        };
      return new Bim4dAnimInsertEntity()
      {
        SceneId = t.SceneId ?? "",
        Mode = t.Mode,
        InsertAt = t.InsertAt,
        InsertPercent = t.InsertPercent,
        AnchorType = t.AnchorType,
        AnchorLevel = t.AnchorLevel ?? "",
        OffsetX = t.OffsetX,
        OffsetY = t.OffsetY,
        OffsetZ = t.OffsetZ,
        Speed = t.Speed <= 0.0 ? 1.0 : t.Speed,
        RepeatCount = Math.Max(1, t.RepeatCount),
        RepeatSource = t.RepeatSource ?? "",
        CameraMode = t.CameraMode,
        ContextMode = t.ContextMode,
        HideTaskElements = t.HideTaskElements,
        SettingsJson = t.SettingsJson ?? ""
      };
    }

    /// <summary>
    /// If the repository is missing, no scenes are added and the constructor disables Apply and
    /// Delete. Each scene's label falls back to its Id when the name is blank.
    /// </summary>
    private void LoadScenes(string? prefer)
    {
      AnimationRepository repo = AnimSceneStore.Repo();
      if (repo == null)
        return;
      foreach (Bim4dAnimSceneEntity row in repo.LoadScenes(null))
      {
        this._vm.Scenes.Add(new AnimChoice(row.Id, string.IsNullOrWhiteSpace(row.Name) ? row.Id : row.Name));
        try
        {
          // Each scene's JSON is parsed for its base level and duration. A parse failure records
          // (null, 0) so one bad scene does not stop the rest from loading.
          AnimSceneDoc animSceneDoc = AnimSceneDoc.Parse(row.Json);
          this._vm.SceneInfoById[row.Id] = (animSceneDoc.BaseLevel, animSceneDoc.Duration);
        }
        catch
        {
          this._vm.SceneInfoById[row.Id] = (null, 0.0);
        }
      }
      if (this._vm.Scenes.Count == 0)
        return;
      // The preferred scene is chosen if it exists; otherwise the first scene is used.
      AnimChoice animChoice = this._vm.Scenes.FirstOrDefault<AnimChoice>((Func<AnimChoice, bool>) (c => c.Code == prefer)) ?? this._vm.Scenes[0];
      this._vm.SceneId = animChoice.Code;
      // Only when no scene was preferred and the chosen scene has no base level is the anchor code
      // forced to "0"; in every other case the template's anchor is kept.
      if (!string.IsNullOrEmpty(prefer) || !string.IsNullOrWhiteSpace(this._vm.SceneBaseLevel))
        return;
      this._vm.Tpl.AnchorCode = "0";
    }

    /// <summary>
    /// The first entry, with an empty code, stands for the task's own level. Model levels follow;
    /// if reading them throws, only that first entry remains. A kept level that is not found in the
    /// model is appended with a marker so the template's value stays selectable.
    /// </summary>
    private void BuildLevelChoices(string? keep)
    {
      this._vm.AnchorLevelChoices.Clear();
      this._vm.AnchorLevelChoices.Add(new AnimChoice("", "Tầng của công tác"));
      try
      {
        foreach (AnimLevel level in AnimLevelService.GetLevels())
          this._vm.AnchorLevelChoices.Add(new AnimChoice(level.Name, level.Display));
      }
      catch (Exception)
      {
      }
      string str = keep ?? "";
      if (str.Length <= 0 || this._vm.AnchorLevelChoices.Any<AnimChoice>((Func<AnimChoice, bool>) (c => c.Code == str)))
        return;
      this._vm.AnchorLevelChoices.Add(new AnimChoice(str, $"{str}   (chưa thấy trong mô hình)"));
    }

    /// <summary>
    /// The dictionary maps each task id to its number of inserts of the current scene on this
    /// timeliner. For example, task A with two matching rows maps to 2. Database errors are
    /// swallowed, leaving every count at zero.
    /// </summary>
    private void RefreshExisting()
    {
      Dictionary<string, int> dictionary = new Dictionary<string, int>((IEqualityComparer<string>) StringComparer.Ordinal);
      try
      {
        EstimateDbContext? dataContext = AnimSceneStore.TryGetDb();
        string sceneId = this._vm.SceneId;
        if (dataContext != null && !string.IsNullOrEmpty(sceneId) && !string.IsNullOrEmpty(this._tl.DefinitionId))
        {
          string tlId = this._tl.DefinitionId;
          foreach (string taskId in dataContext.Bim4dAnimInserts.Where<Bim4dAnimInsertEntity>((Expression<Func<Bim4dAnimInsertEntity, bool>>) (x => x.TimeLinerId == tlId && x.SceneId == sceneId)).Select<Bim4dAnimInsertEntity, string>((Expression<Func<Bim4dAnimInsertEntity, string>>) (x => x.TaskId)).ToList<string>())
          {
            int num;
            // A null task id is counted under "".
            dictionary[taskId ?? ""] = dictionary.TryGetValue(taskId ?? "", out num) ? num + 1 : 1;
          }
        }
      }
      catch (Exception)
      {
      }
      int num1 = 0;
      int num2 = 0;
      foreach (AnimBatchTaskRow row in this._vm.Rows)
      {
        // Summary rows keep their count. The totals are the number of leaf tasks with at least one
        // insert and the sum of their inserts.
        if (!row.IsSummary)
        {
          int num3;
          int num4 = dictionary.TryGetValue(row.Id, out num3) ? num3 : 0;
          row.ExistingCount = num4;
          if (num4 > 0)
          {
            ++num1;
            num2 += num4;
          }
        }
      }
      this._vm.SetExistingTotals(num1, num2);
      // UpdateStatus runs last because the message depends on the ExistingCount values just set.
      this.UpdateStatus();
    }

    /// <summary>
    /// Level warnings are counted only when the template anchors by level. StatusWarn is raised
    /// only for level warnings; existing inserts are reported without it.
    /// </summary>
    private void UpdateStatus()
    {
      List<AnimBatchTaskRow> list = this._vm.CheckedLeaves.ToList<AnimBatchTaskRow>();
      if (list.Count == 0)
      {
        this._vm.Status = "Chưa chọn công tác nào. Tick ô đầu dòng, hoặc tick dòng tổng hợp để chọn mọi công tác con.";
        this._vm.StatusWarn = false;
      }
      else
      {
        int num1 = list.Count<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.ExistingCount > 0));
        int num2 = this._vm.Tpl.IsAnchorLevel ? list.Count<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.LevelWarn)) : 0;
        string str1 = $"Đã chọn {list.Count} công tác";
        if (num1 > 0)
        {
          string str2 = str1;
          IEnumerable<AnimChoice> existingChoices = AnimInsertBatchVM.ExistingChoices;
          string existingCode = this._vm.ExistingCode;
          Func<AnimChoice, bool> func = (Func<AnimChoice, bool>) (c => c.Code == existingCode);
          // The label of the current existing-insert choice is shown in lower case inside the
          // message.
          string lower = existingChoices.First<AnimChoice>(func).Label.ToLowerInvariant();
          str1 = $"{str2}, {num1} công tác đã có điểm chèn của cảnh này ({lower})";
        }
        if (num2 > 0)
          str1 += $", {num2} công tác chưa neo được tầng (xem cột Ghi chú)";
        this._vm.Status = str1 + ".";
        this._vm.StatusWarn = num2 > 0;
      }
    }

    /// <summary>
    /// This pushes the focused TextBox's text to its binding source, so a value still being typed
    /// reaches the template before Apply reads it.
    /// </summary>
    private void CommitFocusedText()
    {
      if (!(Keyboard.FocusedElement is TextBox focusedElement))
        return;
      focusedElement.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// Only rows in the filtered view are visited; summary rows expand to their leaves. Rows hidden
    /// by the filter keep their current check state.
    /// </summary>
    private void BtnCheckShown_Click(object sender, RoutedEventArgs e)
    {
      List<AnimBatchTaskRow> leaves = new List<AnimBatchTaskRow>();
      foreach (object item in (IEnumerable) this._vm.View)
      {
        AnimBatchTaskRow? animBatchTaskRow = item as AnimBatchTaskRow;
        if (animBatchTaskRow != null)
        {
          if (animBatchTaskRow.IsLeaf)
            leaves.Add(animBatchTaskRow);
          else
            leaves.AddRange((IEnumerable<AnimBatchTaskRow>) animBatchTaskRow.Leaves);
        }
      }
      this._vm.SetChecked(leaves, true);
    }

    /// <summary>
    /// A selected leaf checks only itself and a summary row checks all its leaves. With no
    /// selection, a warning asks the user to select a row.
    /// </summary>
    private void BtnCheckChildren_Click(object sender, RoutedEventArgs e)
    {
      AnimBatchTaskRow? selectedItem = this.GridTasks.SelectedItem as AnimBatchTaskRow;
      if (selectedItem == null)
      {
        this._vm.Status = "Bấm chọn 1 dòng tổng hợp (công tác cha, chữ đậm) trong bảng rồi bấm lại.";
        this._vm.StatusWarn = true;
      }
      else if (selectedItem.IsLeaf)
      {
        this._vm.SetChecked((IEnumerable<AnimBatchTaskRow>) new AnimBatchTaskRow[1]
        {
          selectedItem
        }, true);
      }
      else
        this._vm.SetChecked((IEnumerable<AnimBatchTaskRow>) selectedItem.Leaves, true);
    }

    private void BtnUncheckAll_Click(object sender, RoutedEventArgs e)
    {
      // Only leaves are passed, matching how every other path checks rows.
      this._vm.SetChecked(this._vm.Rows.Where<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.IsLeaf)).ToList<AnimBatchTaskRow>(), false);
    }

    /// <summary>
    /// The checked set becomes exactly the leaves that already have inserts of this scene. All
    /// other leaves are unchecked first, so nothing that was checked before survives.
    /// </summary>
    private void BtnCheckExisting_Click(object sender, RoutedEventArgs e)
    {
      List<AnimBatchTaskRow> list = this._vm.Rows.Where<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.IsLeaf)).ToList<AnimBatchTaskRow>();
      this._vm.SetChecked(list.Where<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.ExistingCount <= 0)).ToList<AnimBatchTaskRow>(), false);
      this._vm.SetChecked(list.Where<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.ExistingCount > 0)).ToList<AnimBatchTaskRow>(), true);
      if (list.Any<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.ExistingCount > 0)))
        return;
      this._vm.Status = "Cảnh này chưa chèn vào công tác nào của tiến độ.";
      this._vm.StatusWarn = false;
    }

    /// <summary>
    /// A missing repository, timeliner id or scene returns without any message. The confirmation
    /// text describes what will happen to tasks that already hold an insert of this scene, based on
    /// ExistingCode.
    /// </summary>
    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
      this.CommitFocusedText();
      AnimationRepository repo = AnimSceneStore.Repo();
      if (repo == null)
        return;
      string tlId = this._tl.DefinitionId;
      string sceneId = this._vm.SceneId;
      if (string.IsNullOrEmpty(tlId) || string.IsNullOrEmpty(sceneId))
        return;
      List<AnimBatchTaskRow> list = this._vm.CheckedLeaves.ToList<AnimBatchTaskRow>();
      if (list.Count == 0)
      {
        this._vm.Status = "Chưa chọn công tác nào để gán cảnh.";
        this._vm.StatusWarn = true;
      }
      else
      {
        string existingCode = this._vm.ExistingCode;
        int num1 = list.Count<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.ExistingCount > 0));
        int num2 = this._vm.Tpl.IsAnchorLevel ? list.Count<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.LevelWarn)) : 0;
        AnimChoice? animChoice1 = this._vm.Scenes.FirstOrDefault<AnimChoice>((Func<AnimChoice, bool>) (c => c.Code == sceneId));
        string text1 = animChoice1?.Label ?? sceneId;
        string str1 = $"Gán cảnh \"{text1}\" ({AnimInsertRow.ModeChoices.FirstOrDefault<AnimChoice>((Func<AnimChoice, bool>) (c => c.Code == this._vm.Tpl.ModeCode))?.Label}) cho {list.Count} công tác?";
        if (num1 > 0)
        {
          string str2 = str1;
          string str3;
          switch (existingCode)
          {
            case "1":
              str3 = $"\n\n{num1} công tác đã có điểm chèn của cảnh này: thêm 1 điểm chèn mới (cảnh sẽ chạy 2 lần cùng lúc).";
              break;
            case "2":
              str3 = $"\n\n{num1} công tác đã có điểm chèn của cảnh này: bỏ qua, không đổi.";
              break;
            default:
              str3 = $"\n\n{num1} công tác đã có điểm chèn của cảnh này: cập nhật điểm chèn đó theo thiết lập mới.";
              break;
          }
          str1 = str2 + str3;
        }
        if (num2 > 0)
          str1 += $"\n\n{num2} công tác chưa neo được tầng (cột Ghi chú): cảnh đặt theo Dời Z của dòng, chưa cộng dời theo tầng.";
        if (!BTMessage.Confirm(str1, MsgTitle, (Window) this, MessageInfo.Question, false))
          return;
        int num3 = 0;
        int num4 = 0;
        int num5 = 0;
        try
        {
          Bim4dAnimInsertEntity ent = this._vm.Tpl.E;
          foreach (AnimBatchTaskRow animBatchTaskRow in list)
          {
            // The task's inserts are sorted by OrderIndex, and only the first insert of this scene
            // is considered, even when a task holds several.
            List<Bim4dAnimInsertEntity> list1 = repo.LoadInsertsForTask(tlId, animBatchTaskRow.Id).OrderBy<Bim4dAnimInsertEntity, int>((Func<Bim4dAnimInsertEntity, int>) (x => x.OrderIndex)).ToList<Bim4dAnimInsertEntity>();
            Bim4dAnimInsertEntity? bim4dAnimInsertEntity = list1.FirstOrDefault<Bim4dAnimInsertEntity>((Func<Bim4dAnimInsertEntity, bool>) (x => x.SceneId == sceneId));
            // ExistingCode "2" skips tasks that already have the scene, and "0" updates the found
            // insert in place. Any other code, or a task without the scene, gets a new insert.
            if (bim4dAnimInsertEntity != null && existingCode == "2")
            {
              ++num5;
            }
            else
            {
              Bim4dAnimInsertEntity animInsertEntity;
              if (bim4dAnimInsertEntity != null && existingCode == "0")
              {
                animInsertEntity = bim4dAnimInsertEntity;
                ++num4;
              }
              else
              {
                animInsertEntity = new Bim4dAnimInsertEntity()
                {
                  Id = AnimSceneStore.NewInsertId(),
                  TimeLinerId = tlId,
                  TaskId = animBatchTaskRow.Id,
                  OrderIndex = list1.Count == 0 ? 0 : list1.Max<Bim4dAnimInsertEntity>((Func<Bim4dAnimInsertEntity, int>) (x => x.OrderIndex)) + 1
                };
                list1.Add(animInsertEntity);
                ++num3;
              }
              animInsertEntity.SceneId = sceneId;
              animInsertEntity.Mode = ent.Mode;
              animInsertEntity.InsertAt = ent.InsertAt;
              animInsertEntity.InsertPercent = ent.InsertPercent;
              animInsertEntity.Speed = ent.Speed <= 0.0 ? 1.0 : ent.Speed;
              animInsertEntity.RepeatCount = Math.Max(1, ent.RepeatCount);
              animInsertEntity.CameraMode = ent.CameraMode;
              animInsertEntity.ContextMode = ent.ContextMode;
              animInsertEntity.HideTaskElements = ent.HideTaskElements;
              animInsertEntity.AnchorType = ent.AnchorType;
              // With AnchorType 1, each row supplies its own anchor level; any other type uses the
              // template's level for every task.
              animInsertEntity.AnchorLevel = ent.AnchorType != 1 ? ent.AnchorLevel ?? "" : animBatchTaskRow.AnchorLevel ?? "";
              animInsertEntity.OffsetX = ent.OffsetX;
              animInsertEntity.OffsetY = ent.OffsetY;
              // OffsetZ comes from each row, while OffsetX and OffsetY are shared from the
              // template.
              animInsertEntity.OffsetZ = animBatchTaskRow.OffsetZ;
              animInsertEntity.TaskId = animBatchTaskRow.Id;
              animInsertEntity.TimeLinerId = tlId;
              // Saving happens per task, so tasks saved before an exception stay saved. The
              // counters cover only the work that completed.
              repo.SaveInsertsForTask(tlId, animBatchTaskRow.Id, list1);
            }
          }
        }
        catch (Exception ex)
        {
          BTMessage.ShowError("Không gán được cảnh cho một số công tác.\n\n" + ex.Message, ex, MsgTitle, (Window) this);
        }
        finally
        {
          // The cache is invalidated only if something was written. RefreshExisting always runs,
          // so the counts match the database even after a failure.
          if (num3 + num4 > 0)
          {
            this._changed = true;
            AnimationService.Instance.InvalidateInserts();
          }
          this.RefreshExisting();
        }
        // The summary is built even after an error and lists only the non-zero counts; if all are
        // zero, the list part is empty.
        List<string> stringList = new List<string>();
        if (num4 > 0)
          stringList.Add($"cập nhật {num4}");
        if (num3 > 0)
          stringList.Add($"thêm {num3}");
        if (num5 > 0)
          stringList.Add($"bỏ qua {num5}");
        this._vm.Status = $"Đã gán cảnh \"{text1}\": {string.Join(", ", (IEnumerable<string>) stringList)} công tác. Đóng hộp thoại để xem trong 4D, hoặc chọn cảnh khác để gán tiếp.";
        this._vm.StatusWarn = false;
      }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
      AnimationRepository repo = AnimSceneStore.Repo();
      if (repo == null)
        return;
      string tlId = this._tl.DefinitionId;
      string sid = this._vm.SceneId;
      if (string.IsNullOrEmpty(tlId) || string.IsNullOrEmpty(sid))
        return;
      // Only checked leaves whose cached ExistingCount is above zero are touched. The number in
      // the confirmation comes from those cached counts, not from a fresh read.
      List<AnimBatchTaskRow> list = this._vm.CheckedLeaves.Where<AnimBatchTaskRow>((Func<AnimBatchTaskRow, bool>) (r => r.ExistingCount > 0)).ToList<AnimBatchTaskRow>();
      if (list.Count == 0)
      {
        this._vm.Status = "Các công tác đang chọn chưa có điểm chèn của cảnh này. Bấm \"Chọn công tác đã chèn\" để chọn nhanh.";
        this._vm.StatusWarn = true;
      }
      else
      {
        AnimChoice? animChoice = this._vm.Scenes.FirstOrDefault<AnimChoice>((Func<AnimChoice, bool>) (c => c.Code == sid));
        string text = animChoice?.Label ?? sid;
        int num = list.Sum<AnimBatchTaskRow>((Func<AnimBatchTaskRow, int>) (r => r.ExistingCount));
        if (!BTMessage.Confirm($"Xoá {num} điểm chèn của cảnh \"{text}\" ở {list.Count} công tác đang chọn?\n\nĐiểm chèn của cảnh khác giữ nguyên. Cảnh vẫn còn trong dự án.", MsgTitle, (Window) this, MessageInfo.Warning, true))
          return;
        int num1 = 0;
        try
        {
          foreach (AnimBatchTaskRow animBatchTaskRow in list)
          {
            List<Bim4dAnimInsertEntity> list1 = repo.LoadInsertsForTask(tlId, animBatchTaskRow.Id).OrderBy<Bim4dAnimInsertEntity, int>((Func<Bim4dAnimInsertEntity, int>) (x => x.OrderIndex)).ToList<Bim4dAnimInsertEntity>();
            int count = list1.Count;
            // Every insert of this scene is removed, not just the first.
            list1.RemoveAll((Predicate<Bim4dAnimInsertEntity>) (x => x.SceneId == sid));
            if (list1.Count != count)
            {
              // The remaining inserts are renumbered from zero. For example, orders 0, 2 and 5
              // with the scene at 2 become 0 and 1.
              for (int index = 0; index < list1.Count; ++index)
                list1[index].OrderIndex = index;
              // The save happens only when something was removed. num1 adds the number actually
              // removed, which can differ from the cached total shown in the confirmation.
              repo.SaveInsertsForTask(tlId, animBatchTaskRow.Id, list1);
              num1 += count - list1.Count;
            }
          }
        }
        catch (Exception ex)
        {
          BTMessage.ShowError("Không xoá được điểm chèn của một số công tác.\n\n" + ex.Message, ex, MsgTitle, (Window) this);
        }
        finally
        {
          // The same rule as Apply applies here: the cache is invalidated only if something was
          // deleted, and the recount always runs.
          if (num1 > 0)
          {
            this._changed = true;
            AnimationService.Instance.InvalidateInserts();
          }
          this.RefreshExisting();
        }
        this._vm.Status = $"Đã xoá {num1} điểm chèn của cảnh \"{text}\".";
        this._vm.StatusWarn = false;
      }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();

    /// <summary>
    /// Escape closes the dialog unless a TextBox has focus, in which case the key is left to the
    /// text box.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Escape || Keyboard.FocusedElement is TextBox)
        return;
      e.Handled = true;
      this.Close();
    }
}
