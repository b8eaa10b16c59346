using System.Windows;
using GalvoFen.ViewModels;

namespace GalvoFen.Panels
{
    public enum TabType { UserControl }

    /// <summary>
    /// One document tab of the editor (MainVM.EditorTabs). Group names the dock-panel set shown
    /// with it ("3D", "PLAN", "4D", "5D", "BOQ"); empty means "3D".
    /// </summary>
    public class EditorTab : BaseViewModel
    {
        private string _title = "";
        public string Title
        {
            get => _title;
            set { if (SetProperty(ref _title, value)) OnPropertyChanged(nameof(DisplayTitle)); }
        }
        public string DisplayTitle => Title;
        public TabType Type { get; set; }
        public UIElement? CustomContent { get; set; }
        private string _group = "";
        public string Group { get => _group; set => SetProperty(ref _group, value ?? ""); }
    }
}
