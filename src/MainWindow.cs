/*
 * Handles the application-menu commands, exposes copies of the hidden-element and selected-element
 * maps, and runs the quick-access toolbar (QAT). The QAT item list is loaded from QuickAccessStore
 * when its border first loads. QatBuild turns the list into buttons in QatPanel. Clicking one
 * finds the owning tab host, locates the real tab button by a locator string, and invokes it
 * through UI automation. Each QAT button's enabled state follows its target button through
 * IsEnabledChanged handlers kept in _qatWatch, which are rebuilt whenever the active editor tab
 * changes. A class-wide right-click handler on every Button offers to add that command, and every
 * add, remove or move saves the list and rebuilds the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.IO.Pipes;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Linq;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using GalvoFen.Views;

namespace GalvoFen
{
    public partial class MainWindow : Window
    {
        // ============================================================
        // App-menu clicks — wrap mọi action trong RunFromAppMenu.
        // ============================================================
        void AppMenuDocs_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(() => OpenExternalUrl("https://www.vendor.example/san-pham/help/app"));

        void AppMenuVideo_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(() => OpenExternalUrl("https://www.vendor.example/tutorial/app"));

        /// <summary>
        /// Opens the help window modally with this window as owner, so it stays on top and blocks
        /// the main window until closed.
        /// </summary>
        void AppMenuSupport_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(() => { var win = new HelpInfoWindow { Owner = this }; win.ShowDialog(); });

        void AppMenuUpdate_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(() => { var wy = new NotifyWindow { Owner = this }; wy.ShowDialog(); });

        /// <summary>
        /// Reuses the license button's click handler, passing this window as sender and a fresh
        /// RoutedEventArgs.
        /// </summary>
        void AppMenuAccount_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(() => ButtonLicenseInfo_Click(this, new RoutedEventArgs()));

        /// <summary>
        /// Close is passed as a method group, so closing goes through the same RunFromAppMenu
        /// wrapper as the other menu actions.
        /// </summary>
        void AppMenuExit_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(Close);

        // ---- Snapshot trạng thái ẩn / chọn đang sống -------------------------------
        internal Dictionary<string, List<int>> LiveHiddenSnapshot()
            => _hiddenByModel.Where(kv => kv.Value.Count > 0)
                             .ToDictionary(kv => kv.Key, kv => kv.Value.ToList());

        /// <summary>
        /// Like the hidden snapshot above, model keys with empty lists are dropped and each list is
        /// copied with ToList. Later changes to _selectedGroups therefore don't show up in a
        /// snapshot already returned.
        /// </summary>
        internal Dictionary<string, List<int>> LiveSelectionSnapshot()
            => _selectedGroups.Where(kv => kv.Value.Count > 0)
                              .ToDictionary(kv => kv.Key, kv => kv.Value.ToList());

        /// <summary>
        /// Any exception from the selection handler is logged and swallowed, so a bad message never
        /// propagates to the caller.
        /// </summary>
        internal void LiveHandleSelection(JsonElement msg)
        {
            try
            {
                HandleElementSelected(msg);
            }
            catch (Exception ex)
            {
                App.WriteErrorLog("MainWindow.LiveHandleSelection", ex);
            }
        }



        /// <summary>
        /// Shows the property panel only when the dock target already has one and it is hidden. A
        /// missing panel or any failure leaves the layout unchanged.
        /// </summary>
        internal void ShowPropertiesPanel()
        {
            try
            {
                var dp = ViewerDockTarget;
                var panel = dp.GetPanel("property");
                if (panel != null && !panel.IsVisible)
                    dp.ShowPanel("property");
            }
            catch (Exception) { /* ignore */ }
        }


        internal void TogglePropertiesPanel()
            => TogglePanel("property");

        void AppMenuHardware_Click(object sender, RoutedEventArgs e)
            => RunFromAppMenu(() => GalvoFen.Helps.HardwareCheckWindow.ShowFor(this, true));

        // ---- QAT ("Tùy chỉnh thanh lệnh nhanh") -----------------------------

        void QatBorder_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the element re-enters the tree, so the _qatReady flag
            // makes the setup run only once.
            if (_qatReady) return;
            _qatReady = true;
            try
            {
                _qat = QuickAccessStore.Load();
                // The class handler covers every Button in the application. Passing true means it
                // also receives already-handled events, but OnAnyButtonRightUp returns early on
                // those.
                if (!_qatClassHooked)
                {
                    _qatClassHooked = true;
                    EventManager.RegisterClassHandler(typeof(Button), UIElement.MouseRightButtonUpEvent,
                        new MouseButtonEventHandler(OnAnyButtonRightUp), true);
                }
                if (_editorPanel != null)
                {
                    // The viewer panel is assumed active at start. Each tab switch updates
                    // _qatActive and re-evaluates which QAT buttons are enabled.
                    _qatActive = _editorPanel.ViewerPanel;
                    _editorPanel.ActiveTabChanged += item =>
                    {
                        _qatActive = item?.Content;
                        QatRefreshState();
                    };
                }
                QatBuild();
            }
            catch (Exception ex)
            {
                try { App.WriteErrorLog("MainWindow.QatBorder_Loaded", ex); } catch { }
            }
        }

        void QatBuild()
        {
            if (QatPanel == null) return;
            // Old IsEnabledChanged subscriptions are released before the buttons are recreated, so
            // handlers for discarded buttons don't linger on tab buttons.
            QatUnwatch();
            QatPanel.Children.Clear();
            _qatButtons.Clear();
            foreach (var it in _qat)
                QatPanel.Children.Add(QatMakeButton(it));

            // The narrow trailing button, drawn with a small triangle path, opens the
            // customization menu listing every QAT entry.
            var more = new Button
            {
                Width = 16,
                Style = TryFindResource("BeltarixButton") as Style,
                Tag = Geometry.Parse("M0,0 L10,0 5,6 Z"),
                ToolTip = "Tùy chỉnh thanh lệnh nhanh (sắp xếp, bỏ lệnh, về mặc định). Thêm lệnh: chuột phải 1 nút trên thanh lệnh của tab."
            };
            more.Click += (_, _) => QatShowMenu(more);
            QatPanel.Children.Add(more);
            QatRefreshState();
        }

        Button QatMakeButton(QuickAccessItem it)
        {
            // An item with a usable icon gets it through Tag. Otherwise the button shows a
            // shortened text label and auto-sizes, because Width NaN means Auto.
            var b = new Button { Width = 30, Style = TryFindResource("BeltarixButton") as Style };
            var icon = QatIcon(it);
            if (icon != null)
            {
                b.Tag = icon;
            }
            else
            {
                b.Content = QatShort(it.Label);
                b.Width = double.NaN;
                b.Padding = new Thickness(4, 0, 4, 0);
                b.FontSize = 11;
            }
            // Tooltips and context menus still appear on disabled buttons, so the user can read
            // why a command is unavailable and can still move or remove it.
            ToolTipService.SetShowOnDisabled(b, true);
            ContextMenuService.SetShowOnDisabled(b, true);
            b.Click += (_, _) => QatRun(it);

            var menu = QatMenu(b);
            QatMenuItem(menu, "Bỏ khỏi thanh lệnh nhanh", () => QatRemove(it));
            // The move entries are disabled at the ends of the list. The flags are computed once
            // here, which is why every move triggers a full rebuild.
            QatMenuItem(menu, "Dời sang trái", () => QatMove(it, -1), _qat.IndexOf(it) > 0);
            QatMenuItem(menu, "Dời sang phải", () => QatMove(it, 1), _qat.IndexOf(it) < _qat.Count - 1);
            b.ContextMenu = menu;
            // The button-to-item map drives QatRefreshState and keeps QatOfferAdd from offering to
            // add a QAT button to itself.
            _qatButtons[b] = it;
            return b;
        }

        /// <summary>
        /// A named Geometry resource is tried first, then raw path data. A parse failure or missing
        /// data returns null, and the caller falls back to a text label. Parsed geometry is frozen
        /// so it can be shared.
        /// </summary>
        Geometry QatIcon(QuickAccessItem it)
        {
            try
            {
                if (!string.IsNullOrEmpty(it.GeoKey) && TryFindResource(it.GeoKey) is Geometry res)
                    return res;
                if (!string.IsNullOrWhiteSpace(it.Geo))
                {
                    var g = Geometry.Parse(it.Geo);
                    if (g.CanFreeze) g.Freeze();
                    return g;
                }
            }
            catch (Exception) { }
            return null;
        }

        static string QatShort(string s)
        {
            s = (s ?? "").Trim();
            // Labels longer than 14 characters keep their first 13, trimmed, plus "...". A
            // 20-character label becomes at most 16 characters, and one of 14 or fewer is
            // unchanged.
            return s.Length > 14 ? s.Substring(0, 13).TrimEnd() + "..." : s;
        }

        ContextMenu QatMenu(UIElement target)
        {
            var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
            if (TryFindResource("BeltarixContextMenu") is Style st)
                menu.Style = st;
            return menu;
        }

        /// <summary>
        /// Exceptions from the action are swallowed, so a failing menu command never reaches the
        /// dispatcher.
        /// </summary>
        static void QatMenuItem(ItemsControl parent, string header, Action act, bool enabled = true)
        {
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            mi.Click += (_, _) =>
            {
                try { act(); } catch (Exception) { }
            };
            parent.Items.Add(mi);
        }

        void QatShowMenu(Button anchor)
        {
            var menu = QatMenu(anchor);
            menu.Items.Add(new MenuItem
            {
                Header = "LỆNH TRÊN THANH LỆNH NHANH",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            });
            for (int i = 0; i < _qat.Count; i++)
            {
                var it = _qat[i];
                // Each entry gets a submenu whose header shows the label and the tab it belongs
                // to, with the same move and remove actions as the button's own context menu.
                var sub = new MenuItem { Header = it.Label + "   (" + QatOwnerText(it.Owner) + ")" };
                QatMenuItem(sub, "Dời sang trái", () => QatMove(it, -1), i > 0);
                QatMenuItem(sub, "Dời sang phải", () => QatMove(it, 1), i < _qat.Count - 1);
                QatMenuItem(sub, "Bỏ khỏi thanh lệnh nhanh", () => QatRemove(it));
                menu.Items.Add(sub);
            }
            if (_qat.Count == 0)
                menu.Items.Add(new MenuItem { Header = "(chưa có lệnh nào)", IsEnabled = false });

            menu.Items.Add(new Separator());
            // Resetting replaces the list with the store defaults, saves it, and rebuilds the
            // toolbar.
            QatMenuItem(menu, "Về mặc định (Site)", () =>
            {
                _qat = QuickAccessStore.Defaults();
                QuickAccessStore.Save(_qat);
                QatBuild();
            });
            menu.Items.Add(new MenuItem { Header = "Thêm lệnh: chuột phải 1 nút trên thanh lệnh của tab", IsEnabled = false });
            menu.IsOpen = true;
        }

        void QatRemove(QuickAccessItem it)
        {
            // Removal matches by Id rather than by reference, so every entry with that Id goes.
            _qat.RemoveAll(x => x.Id == it.Id);
            QuickAccessStore.Save(_qat);
            QatBuild();
        }

        void QatMove(QuickAccessItem it, int d)
        {
            int from = _qat.FindIndex(x => x.Id == it.Id);
            int to = from + d;
            // A move past either end is a no-op. For example, with 3 items, moving index 2 by +1
            // gives to = 3, which fails the bound check.
            if (from < 0 || to < 0 || to >= _qat.Count) return;
            (_qat[from], _qat[to]) = (_qat[to], _qat[from]);
            QuickAccessStore.Save(_qat);
            QatBuild();
        }

        /// <summary>
        /// Maps the stored owner tag to a display name for messages and menus. Unknown tags are
        /// returned as they are.
        /// </summary>
        static string QatOwnerText(string owner) => owner switch
        {
            "3d" => "3D View",
            "plan" => "mặt bằng, mặt cắt",
            "sheet" => "bản vẽ",
            "Persp3DTabUC" => "phối cảnh",
            _ => owner
        };

        /// <summary>
        /// Owner tags are "3d" for the viewer panel and "sheet" or "plan" for plan tabs, chosen by
        /// Def.IsSheet. Any other content uses its runtime type name, and null gives "".
        /// </summary>
        static string QatOwnerOf(object c)
        {
            if (c == null) return "";
            if (c is GalvoFen.Views.IfcViewerPanel) return "3d";
            if (c is GalvoFen.Plan.PlanViewTabUC plan) return plan.Def.IsSheet ? "sheet" : "plan";
            return c.GetType().Name;
        }

        FrameworkElement QatHost(string owner)
        {
            // 3D items always resolve to the viewer panel even when another tab is active. Other
            // owners resolve only while the matching tab is active and, for plan tabs, not closed.
            if (owner == "3d") return _editorPanel?.ViewerPanel;
            if (_qatActive is GalvoFen.Plan.PlanViewTabUC plan && plan.IsClosed) return null;
            if (QatOwnerOf(_qatActive) != owner) return null;
            return _qatActive as FrameworkElement;
        }

        static string QatLocator(Button b)
        {
            // A named button is located by its Name. Otherwise the locator is "c:", then the
            // header of the nearest GroupBox ancestor, "/", and the string content. For example,
            // content "Trim" in group "Edit" gives "c:Edit/Trim". Each walk step tries the logical
            // parent first, then the visual parent.
            if (!string.IsNullOrEmpty(b.Name)) return b.Name;
            string group = "";
            for (var p = LogicalTreeHelper.GetParent(b) ?? VisualTreeHelper.GetParent(b);
                 p != null;
                 p = LogicalTreeHelper.GetParent(p) ?? (p is Visual ? VisualTreeHelper.GetParent(p) : null))
            {
                if (p is GroupBox gb)
                {
                    group = gb.Header as string ?? "";
                    break;
                }
            }
            return "c:" + group + "/" + (b.Content as string);
        }

        static Button QatFind(FrameworkElement host, string loc)
        {
            if (string.IsNullOrEmpty(loc)) return null;
            // Names are tried through FindName unless the locator is a content locator. If that
            // fails, a logical-tree search starts from the tab's header content, or from the host
            // when it has none.
            if (!loc.StartsWith("c:", StringComparison.Ordinal) && host.FindName(loc) is Button named)
                return named;
            return QatWalk((host as IEditorTabHeaderProvider)?.HeaderContent ?? host, loc, 0);
        }

        static Button QatWalk(DependencyObject d, string loc, int depth)
        {
            // The depth cap of 40 bounds the recursion. Only logical children are visited, and the
            // first button whose computed locator matches wins.
            if (depth > 40) return null;
            if (d is Button b && QatLocator(b) == loc) return b;
            foreach (object child in LogicalTreeHelper.GetChildren(d))
            {
                if (child is DependencyObject cd && QatWalk(cd, loc, depth + 1) is Button found)
                    return found;
            }
            return null;
        }

        void QatRun(QuickAccessItem it)
        {
            try
            {
                var host = QatHost(it.Owner);
                if (host == null)
                {
                    QatSay("Lệnh \"" + it.Label + "\" dùng ở tab " + QatOwnerText(it.Owner) + ": mở tab đó rồi bấm lại.");
                    return;
                }
                // Viewer commands may need the 3D tab in front. The tab is shown first, and the
                // invoke is queued at Background priority so it runs after the tab switch has been
                // processed.
                if (it.Owner == "3d" && _qatActive != host && QatNeedsViewer(it, host))
                {
                    _editorPanel?.TryShowViewerTab();
                    Dispatcher.BeginInvoke(new Action(() => QatInvoke(it, host)), DispatcherPriority.Background);
                    return;
                }
                QatInvoke(it, host);
            }
            catch (Exception ex)
            {
                try { App.WriteErrorLog("MainWindow.QatRun", ex); } catch { }
            }
        }

        static bool QatNeedsViewer(QuickAccessItem it, FrameworkElement host)
        {
            // A command needs the viewer if its locator is in QatViewportButtons, or if the target
            // button's Command is data-bound.
            if (QatViewportButtons.Contains(it.Button)) return true;
            var b = QatFind(host, it.Button);
            return b != null && BindingOperations.GetBindingExpressionBase(b, ButtonBase.CommandProperty) != null;
        }

        void QatInvoke(QuickAccessItem it, FrameworkElement host)
        {
            // Hosts that implement IQuickAccessHost can run a command id directly. The button
            // lookup runs only when there is no Cmd or RunQuick returns false.
            if (!string.IsNullOrEmpty(it.Cmd) && host is IQuickAccessHost qh && qh.RunQuick(it.Cmd))
                return;
            var b = QatFind(host, it.Button);
            if (b == null)
            {
                QatSay("Không tìm thấy nút \"" + it.Label + "\" trên thanh lệnh của tab (bản GalvoFen này đã đổi nút?).");
                return;
            }
            if (!b.IsEnabled)
            {
                QatSay("Lệnh \"" + it.Label + "\" đang chưa dùng được ở tab này.");
                return;
            }
            // Invoking through the automation peer raises the button's Click and runs its command
            // as a real click would, without the QAT needing to know what the button does.
            var invoker = new ButtonAutomationPeer(b).GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            invoker?.Invoke();
        }

        void QatSay(string text)
        {
            try
            {
                // Messages go to the status bar only. Without a view model they are silently
                // dropped.
                if (_vm != null) _vm.StatusText = text;
            }
            catch { }
        }

        void QatUnwatch()
        {
            foreach (var (btn, handler) in _qatWatch)
            {
                try { btn.IsEnabledChanged -= handler; } catch { }
            }
            _qatWatch.Clear();
        }

        void QatRefreshState()
        {
            try
            {
                QatUnwatch();
                // For each QAT button, the target is resolved against the current host. The state
                // is applied now and re-applied on every later enabled change of the target until
                // the next unwatch.
                foreach (var (qb, item) in _qatButtons)
                {
                    var host = QatHost(item.Owner);
                    var target = host != null ? QatFind(host, item.Button) : null;
                    QatApply(qb, item, target);
                    if (target != null)
                    {
                        DependencyPropertyChangedEventHandler h = (_, _) => QatApply(qb, item, target);
                        target.IsEnabledChanged += h;
                        _qatWatch.Add((target, h));
                    }
                }
            }
            catch (Exception) { }
        }

        static void QatApply(Button b, QuickAccessItem it, Button target)
        {
            // The QAT button is enabled only when its target exists and is enabled. The tooltip
            // adds the reason otherwise: a wrong tab when there is no target, and temporarily
            // unavailable when the target is disabled.
            bool on = target != null && target.IsEnabled;
            b.IsEnabled = on;
            string tip = it.Label + (string.IsNullOrEmpty(it.Tip) ? "" : "\n" + it.Tip);
            if (!on)
                tip += target == null
                    ? "\n\nDùng ở tab " + QatOwnerText(it.Owner) + "."
                    : "\n\nChưa dùng được lúc này.";
            b.ToolTip = tip;
        }

        // ---- QAT: offer "Thêm vào thanh lệnh nhanh" -------------------------

        static void OnAnyButtonRightUp(object sender, MouseButtonEventArgs e)
        {
            // Events that are already handled are skipped, as are non-buttons and buttons with
            // their own ContextMenu, so existing menus are never overridden. Nothing is offered
            // before the QAT has loaded.
            if (e.Handled || sender is not Button b || b.ContextMenu != null) return;
            var win = Instance;
            if (win == null || !win._qatReady) return;
            try
            {
                win.QatOfferAdd(b, e);
            }
            catch (Exception) { }
        }

        FrameworkElement QatHostOfButton(Button b)
        {
            // Collects the viewer panel and every editor tab content that provides a tab header,
            // indexed by header root. The first provider for each header wins.
            var providers = new List<IEditorTabHeaderProvider>();
            IEditorTabHeaderProvider viewer = _editorPanel?.ViewerPanel;
            if (viewer != null) providers.Add(viewer);
            if (MainVM.Instance != null)
            {
                foreach (var tab in MainVM.Instance.EditorTabs)
                {
                    if (tab.CustomContent is IEditorTabHeaderProvider tp && !providers.Contains(tp))
                        providers.Add(tp);
                }
            }

            var byHeader = new Dictionary<DependencyObject, IEditorTabHeaderProvider>();
            foreach (var prov in providers)
            {
                var header = prov.HeaderContent;
                if (header != null) byHeader.TryAdd(header, prov);
            }
            if (byHeader.Count == 0) return null;

            // Walks up from the clicked button, preferring visual parents for visuals and falling
            // back to logical ones, until it reaches a known header root. A button outside every
            // tab header has no host.
            for (DependencyObject cur = b; cur != null;
                 cur = cur is Visual || cur is Visual3D
                     ? VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur)
                     : LogicalTreeHelper.GetParent(cur))
            {
                if (byHeader.TryGetValue(cur, out var owner))
                    return owner as FrameworkElement;
            }
            return null;
        }

        void QatOfferAdd(Button b, MouseButtonEventArgs e)
        {
            // QAT buttons themselves are never offered for adding.
            if (QatPanel != null && _qatButtons.ContainsKey(b)) return;
            var host = QatHostOfButton(b);
            if (host == null) return;
            // A host may build its own item for the button. Otherwise a generic item is derived
            // from the button's locator, content and tooltip.
            var it = (host as IQuickAccessHost)?.QuickItemFor(b) ?? QatItemFor(b, host);
            if (it == null) return;

            // The right-click is marked handled only once an item exists, so other right-click
            // handling goes ahead for buttons that can't be added.
            e.Handled = true;
            var menu = QatMenu(b);
            menu.Placement = PlacementMode.MousePoint;
            // An item whose Id is already on the toolbar gets a remove entry instead, so
            // duplicates are not added.
            if (_qat.Any(x => x.Id == it.Id))
            {
                menu.Items.Add(new MenuItem { Header = "Đã có trên thanh lệnh nhanh", IsEnabled = false });
                QatMenuItem(menu, "Bỏ khỏi thanh lệnh nhanh", () => QatRemove(it));
            }
            else
            {
                QatMenuItem(menu, "Thêm vào thanh lệnh nhanh", () =>
                {
                    _qat.Add(it);
                    QuickAccessStore.Save(_qat);
                    QatBuild();
                    QatSay("Đã thêm \"" + it.Label + "\" vào thanh lệnh nhanh.");
                });
            }
            menu.IsOpen = true;
        }

        static QuickAccessItem QatItemFor(Button b, FrameworkElement host)
        {
            string loc = QatLocator(b);
            // "c:/" means the button has no Name, no GroupBox and no string content, so it can't
            // be found again later.
            if (loc == "c:/") return null;

            string tip = b.ToolTip as string ?? "";
            string label = b.Content as string ?? "";
            // Icon-only buttons take their label from the tooltip's first line, cut at the first
            // ':' or '(' when it comes after index 3. For example, "Offset: move lines" gives
            // "Offset". Labels over 40 characters keep 39 plus "...", and the button Name is the
            // last fallback.
            if (string.IsNullOrWhiteSpace(label))
            {
                label = tip.Split('\n')[0];
                int cut = label.IndexOfAny(new[] { ':', '(' });
                if (cut > 3) label = label.Substring(0, cut);
                label = label.Trim();
                if (label.Length > 40) label = label.Substring(0, 39).TrimEnd() + "...";
            }
            if (string.IsNullOrWhiteSpace(label)) label = b.Name;

            string geo = null;
            if (b.Tag is Geometry g)
            {
                try
                {
                    // The icon is stored as invariant-culture path text, and only when that text
                    // parses back to a non-empty geometry. Otherwise the item has no Geo and later
                    // shows as text.
                    string s = g.ToString(CultureInfo.InvariantCulture);
                    if (!Geometry.Parse(s).IsEmpty()) geo = s;
                }
                catch
                {
                    geo = null;
                }
            }

            // Tooltips over 300 characters are cut to 299 plus "...", and an empty tooltip is
            // stored as null. Cmd and GeoKey are left unset, so such items always run through the
            // button lookup.
            return new QuickAccessItem
            {
                Owner = QatOwnerOf(host),
                Button = loc,
                Label = label.Trim(),
                Tip = tip.Length > 300 ? tip.Substring(0, 299) + "..." : tip.Length > 0 ? tip : null,
                Geo = geo
            };
        }
    }
}
