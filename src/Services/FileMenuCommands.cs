using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Commands;

namespace GalvoFen.Services
{
    /// <summary>
    /// Project commands of the app menu and the start screen (new, open, save, save as, save a copy,
    /// close) over ProjectFileService, with the save prompt that guards leaving a changed project.
    /// </summary>
    public static class FileMenuCommands
    {
        private const string ProjectFilter = "Dự án GalvoFen (*.inb)|*.inb";
        private const string TemplateFilter = "Mẫu dự án GalvoFen (*.int)|*.int";

        public static ICommand NewCommand { get; } = new RelayCommand(() => { if (ConfirmCloseCurrentProject()) CreateNewProject(); });
        public static ICommand OpenCommand { get; } = new RelayCommand(() =>
        {
            var path = PickProjectFile(Owner);
            if (!string.IsNullOrEmpty(path) && ConfirmCloseCurrentProject()) OpenProjectFile(path);
        });
        // The 3D view is captured first, so the project thumbnail shows the model and not a blank viewer.
        public static ICommand SaveCommand { get; } = new RelayCommand(async () => { await ProjectFileService.Instance.PrepareThumbnailAsync(); Save(); });
        public static ICommand SaveAsCommand { get; } = new RelayCommand(async () => { await ProjectFileService.Instance.PrepareThumbnailAsync(); SaveAs(); });
        public static ICommand SaveACopyCommand { get; } = new RelayCommand(async () => { await ProjectFileService.Instance.PrepareThumbnailAsync(); SaveACopy(); });
        /// <summary>Closing leaves a fresh blank project open, as at start-up: the window always holds one.</summary>
        public static ICommand CloseCommand { get; } = new RelayCommand(() =>
        {
            if (ConfirmCloseCurrentProject()) Run(() => ProjectFileService.Instance.NewProject());
        });

        private static Window? Owner => Application.Current?.MainWindow;

        /// <summary>Asks for a template (or blank) and creates the project; false when the user backs out.</summary>
        public static bool CreateNewProject()
        {
            var pick = NewProjectWIN.ShowFor(Owner);
            return pick != null && CreateNewProject(pick);
        }

        public static bool CreateNewProject(NewProjectChoice pick)
        {
            if (pick == null) return false;
            return Run(() =>
            {
                if (string.IsNullOrEmpty(pick.TemplatePath)) ProjectFileService.Instance.NewProject(pick.AsTemplate);
                else ProjectFileService.Instance.NewProjectFromTemplate(pick.TemplatePath, pick.AsTemplate);
            });
        }

        /// <summary>New project for a model the user is about to add: the default template, no questions.</summary>
        public static bool CreateNewProjectForModel()
        {
            var def = InbTemplates.Default();
            return Run(() =>
            {
                if (string.IsNullOrEmpty(def?.Path)) ProjectFileService.Instance.NewProject();
                else ProjectFileService.Instance.NewProjectFromTemplate(def.Path);
            });
        }

        /// <summary>True when the current project was started from the default template (or blank when that is the default).</summary>
        public static bool IsFromDefaultTemplate()
        {
            var cur = ProjectFileService.Instance.CurrentTemplatePath;
            var def = InbTemplates.Default()?.Path;
            if (string.IsNullOrEmpty(cur) || string.IsNullOrEmpty(def)) return string.IsNullOrEmpty(cur) && string.IsNullOrEmpty(def);
            return string.Equals(Path.GetFullPath(cur), Path.GetFullPath(def), StringComparison.OrdinalIgnoreCase);
        }

        public static bool OpenProjectFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (!File.Exists(path))
            {
                BTMessage.Show(Owner, "Không tìm thấy file:\n" + path, "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
                return false;
            }
            return Run(() => ProjectFileService.Instance.OpenProject(path));
        }

        public static string? PickProjectFile(Window? owner)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = ProjectFilter + "|" + TemplateFilter, Title = "Mở dự án" };
            return dlg.ShowDialog(owner) == true ? dlg.FileName : null;
        }

        /// <summary>
        /// A changed project asks Save / Don't save / Cancel. True means the caller may go on (saved or
        /// discarded), false means stay (cancelled, or the save did not happen).
        /// </summary>
        public static bool ConfirmCloseCurrentProject()
        {
            var ctx = ProjectContext.Current;
            if (ctx == null || !ctx.IsDirty) return true;
            var name = string.IsNullOrEmpty(ctx.SourceInbPath) ? "Dự án chưa đặt tên" : Path.GetFileNameWithoutExtension(ctx.SourceInbPath);
            var r = BTMessage.Show(Owner, "Lưu thay đổi của \"" + name + "\" trước khi đóng?", "GalvoFen",
                MessageButtons.YesNoCancel, MessageInfo.Question);
            if (r == MessageResult.Yes)
            {
                // As the Save command does, the 3D view is captured first; the callers of the prompt
                // go on synchronously, so the dispatcher runs here until the capture is done.
                var frame = new DispatcherFrame();
                ProjectFileService.Instance.PrepareThumbnailAsync()
                    .ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
                return Save();
            }
            return r == MessageResult.No;
        }

        public static bool PromptSaveBeforeExit() => ConfirmCloseCurrentProject();

        private static bool Save()
        {
            var svc = ProjectFileService.Instance;
            var ctx = ProjectContext.Current;
            if (ctx == null) return false;
            if (string.IsNullOrEmpty(ctx.SourceInbPath) || svc.IsUnsavedTemplate) return SaveAs();
            return Run(() => svc.SaveProject());
        }

        private static bool SaveAs()
        {
            if (ProjectContext.Current == null) return false;
            var path = PickSavePath("Lưu dự án thành", ProjectFileService.Instance.IsUnsavedTemplate);
            return path != null && Run(() => ProjectFileService.Instance.SaveProjectAs(path));
        }

        private static void SaveACopy()
        {
            if (ProjectContext.Current == null) return;
            var path = PickSavePath("Lưu bản sao dự án", false);
            if (path != null) Run(() => ProjectFileService.Instance.SaveACopy(path));
        }

        private static string? PickSavePath(string title, bool asTemplate)
        {
            var cur = ProjectContext.Current?.SourceInbPath;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                Filter = asTemplate ? TemplateFilter : ProjectFilter,
                FileName = string.IsNullOrEmpty(cur) ? "Dự án mới" : Path.GetFileNameWithoutExtension(cur),
            };
            return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
        }

        /// <summary>Runs a project operation; a failure is shown and logged and gives false.</summary>
        private static bool Run(Action action)
        {
            try { action(); return true; }
            catch (Exception ex)
            {
                App.WriteErrorLog("FileMenuCommands", ex);
                BTMessage.ShowError("Không thực hiện được thao tác với dự án: " + ex.Message, ex, "GalvoFen", Owner);
                return false;
            }
        }
    }
}
