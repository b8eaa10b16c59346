/*
 * Adds the panels for one workspace group to a DockingManager and then activates that group. Each
 * panel is a new control given its view model from MainVM before AddPanel is called. A null or
 * empty group means "3D", which gets properties, find, set, browser and clash panels, and "PLAN"
 * gets properties and browser. Any other name adds no panels but is still activated.
 */
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Controls;

/// <summary>
/// Khởi tạo tập panel cho từng nhóm workspace trên DockingManager — gán ViewModel cho từng panel rồi AddPanel, tập trung một chỗ.
/// </summary>
public static class WorkspacePanels
{
    public static void PopulateFor(DockingManager dock, string group, MainVM vm)
    {
        if (string.IsNullOrEmpty(group)) group = "3D";

        switch (group)
        {
            case "3D":
                var propUc = new PropertyUC();
                propUc.SetViewModel(vm.propertyVM);
                // The last argument lists groups separated by "|". The properties and browser
                // panels are tagged for both groups and are built under the same ids in either
                // branch.
                dock.AddPanel("property", "Properties", "⚙", propUc, DockPosition.Right, "3D|PLAN");

                var findUc = new FindUC();
                findUc.SetViewModel(vm.findVM);
                dock.AddPanel("find", "Find", "🔍", findUc, DockPosition.Left, "3D");

                var setUc = new SetUC();
                setUc.SetViewModel(vm.setVM);
                dock.AddPanel("set", "Set", "🛠", setUc, DockPosition.Right, "3D");

                var qtoUc3D = new ProjectBrowserUC();
                qtoUc3D.SetViewModel(vm.qtoVM, false);
                dock.AddPanel("qto", "Browser", "🗂", qtoUc3D, DockPosition.Left, "3D|PLAN");

                var clashUc = new ClashPanelUC();
                clashUc.SetViewModel(vm.clashVM, false);
                var clashPanel = dock.AddPanel("clash", "Clash", "⚠", clashUc, DockPosition.Bottom, "3D");
                // Đóng panel Clash thì reset lại Viewer nếu phần Clash đã thay đổi hiển thị.
                clashPanel.CloseRequested += () => vm.clashVM.ResetViewerIfTouched();
                break;

            case "PLAN":
                var propPlan = new PropertyUC();
                propPlan.SetViewModel(vm.propertyVM);
                dock.AddPanel("property", "Properties", "⚙", propPlan, DockPosition.Right, "3D|PLAN");

                var qtoUcPlan = new ProjectBrowserUC();
                qtoUcPlan.SetViewModel(vm.qtoVM, false);
                dock.AddPanel("qto", "Browser", "🗂", qtoUcPlan, DockPosition.Left, "3D|PLAN");
                break;
        }

        dock.SetActiveGroup(group);
    }
}
