/*
 * Detects when this plan view tab control has left the editor tab list without the normal unload
 * path, and marks it closed. It also declares the records that describe create commands, their
 * submenu items and the categories that group them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Controls;
using GalvoFen.Panels;
using GalvoFen.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan
{
    /// <summary>
    /// 평면 뷰 탭.
    /// </summary>
    public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
    {
        /// <summary>
        /// The tick stops the timer first, so it runs once per start. A control that is unloaded
        /// but not closed gets MarkClosed if no editor tab holds it, and also when MainVM.Instance
        /// is null, since a null result is not true.
        /// </summary>
        private void CloseCheck_Tick(object _s, EventArgs _e)
        {
            _closeCheck.Stop();
            if (IsLoaded || IsClosed) return;                       // 표준 언로드/닫힘 경로가 처리
            if (MainVM.Instance?.EditorTabs.Any(t => t.CustomContent == this) != true)
                MarkClosed();                                       // 평면 그룹이 탭만 제거·UC 파괴
        }
        /// <summary>
        /// Same ownership test the tick uses inline.
        /// </summary>
        private bool IsOwnTab(EditorTab t) => t.CustomContent == this;

        /// <summary>
        /// Run, When and Subs default to null.
        /// </summary>
        private sealed record CreateCmd(
            string Key,
            string Name,
            string Short,
            string Tip,
            string Geo,
            string Cmd,
            object Arg,
            Action<PlanViewTabUC> Run = null,
            Func<PlanViewDef, bool> When = null,
            bool SepBefore = false,
            bool Draw = false,
            Func<PlanViewTabUC, IReadOnlyList<CreateSub>> Subs = null,
            bool Small = false,
            bool QuickFirst = false,
            bool Manage = false);

        /// <summary>
        /// Items nests CreateSub values, so submenus can form a tree.
        /// </summary>
        private sealed record CreateSub(
            string Name,
            string Tip = null,
            Func<Task<string>> Run = null,
            bool On = false,
            bool Head = false,
            IReadOnlyList<CreateSub> Items = null,
            bool Pick = false,
            bool Def = false);

        /// <summary>
        /// One category groups its commands in Items; Tab defaults to null.
        /// </summary>
        private sealed record CreateCat(
            string Key,
            string Label,
            string Head,
            string Tip,
            string Geo,
            CreateCmd[] Items,
            string Tab = null);
    }
}
