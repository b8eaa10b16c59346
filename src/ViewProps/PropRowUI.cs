/*
 * Builds WPF rows for a view-property panel. Each row is a bordered two-column grid: the row's
 * name sits on the left and an editor chosen by the row's Kind sits on the right. Editors bind
 * one-way to the row object through the grid's DataContext, so shown values, enabled state and
 * options follow the row. User edits go back only through the commit callback; the combo's
 * selected item is the one two-way binding. The applying callback lets the combo and color
 * handlers ignore changes raised while the panel is being rebuilt.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GalvoFen.ViewProps;

/// <summary>Tạo từng dòng cho bảng thuộc tính khung nhìn. Mọi sửa gửi qua <c>commit</c>.</summary>
internal static class PropRowUI {
    /// <summary>Một khung dòng: cột tên + cột điều khiển theo <see cref="ViewPropRow.Kind"/>; nền trong suốt. <paramref name="commit"/> gửi (dòng, giá trị mới); <paramref name="applying"/> cho biết đang dựng lại giao diện (không commit từ thay đổi chọn do đó sinh ra).</summary>
    public static FrameworkElement MakeRow(FrameworkElement host,ViewPropRow row,Func<bool>applying,Func<ViewPropRow,object?,Task>commit){
        // Every B(...) binding in MakeEditor resolves against this DataContext, because the editor
        // is a child of this grid.
        var g=new Grid{MinHeight=28,DataContext=row};
        g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        // With a 205 px wide row, the name column gets 100 px and the editor column gets 105 px.
        g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.05,GridUnitType.Star)});
        // The name style must exist because FindResource throws when it is missing, while the
        // foreground brush below is optional.
        var name=new TextBlock{Text=row.Name,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,4,0),Style=(Style)host.FindResource("BeltarixTextBlockGrayLeft")};
        if(host.TryFindResource("PnlText2Brush")is Brush pt2)name.Foreground=pt2;
        // The tooltip is the name alone, or the name followed by the tip on a second line when the
        // tip is not empty.
        name.ToolTip=row.Tip.Length>0?row.Name+"\n"+row.Tip:row.Name;
        g.Children.Add(name);
        var ed=MakeEditor(host,row,applying,commit);
        Grid.SetColumn(ed,1);
        g.Children.Add(ed);
        // The bottom-only 1 px border draws the separator between rows. The transparent background
        // makes the whole row area hit-testable, so a right-click anywhere on it reaches the
        // context menu.
        var b=new Border{BorderBrush=(Brush)(host.TryFindResource("PnlLineBrush")??host.FindResource("BeltarixBoderBrush")),BorderThickness=new Thickness(0,0,0,1),Background=Brushes.Transparent,Child=g};
        // The menu starts empty and is filled on first opening; the Count==0 check makes sure the
        // two items are added only once.
        if(row.Kind is "info" or "val"){
            b.ContextMenu=new ContextMenu();
            b.ContextMenuOpening+=(_,_)=>{if(b.ContextMenu?.Items!=null&&b.ContextMenu.Items.Count==0)FillCopyMenu(b.ContextMenu,host,row);};
        }
        return b;
    }

    /// <summary>Mục «chép giá trị» (không kèm đơn vị) và «chép tên: giá trị» (kèm đơn vị).</summary>
    static void FillCopyMenu(ContextMenu cm,FrameworkElement host,ViewPropRow row){
        if(host.TryFindResource("BeltarixContextMenu")is Style cms)cm.Style=cms;
        // Only "val" rows get a unit suffix. For Name "Width", Text "120" and Unit "mm", the first
        // item copies "120" and the second copies "Width: 120 mm".
        string unit()=>row.Kind=="val"&&row.Unit.Length>0?" "+row.Unit:"";
        // The text is read at click time, so it reflects the row's current Text, and clipboard
        // failures are swallowed.
        MenuItem mi(string header,Func<string>text){var m=new MenuItem{Header=header};if(host.TryFindResource("BeltarixMenuItem")is Style mis)m.Style=mis;m.Click+=(_,_)=>{try{Clipboard.SetText(text());}catch(Exception){}};return m;}
        cm.Items.Add(mi("Sao chép giá trị",()=>row.Text));
        cm.Items.Add(mi("Sao chép tên và giá trị",()=>row.Name+": "+row.Text+unit()));
    }

    static readonly DependencyProperty ToggleButtonIsChecked=ToggleButton.IsCheckedProperty;

    /// <summary>
    /// Paths are relative to the row set as DataContext, and the mode defaults to OneWay.
    /// </summary>
    static Binding B(string path,BindingMode mode=BindingMode.OneWay)=>new(path){Mode=mode};

    /// <summary>Điều khiển sửa theo loại: combo/lw (ComboBox) • bool (CheckBox) • num/str/mat/txt (ô gõ, ghi khi Enter hoặc khi mất tiêu điểm) • color • btn • val/info (chỉ đọc).</summary>
    public static FrameworkElement MakeEditor(FrameworkElement host,ViewPropRow row,Func<bool>applying,Func<ViewPropRow,object?,Task>commit){
        var pad=new Thickness(2,2,4,2);
        switch(row.Kind){
            case "bool":
                var cb=new CheckBox{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,2,4,2)};
                if(host.TryFindResource("BeltarixCheckBox")is Style cbs)cb.Style=cbs;
                // Check is bound OneWay, so toggling never writes to the row by itself; the new
                // state reaches it only through commit.
                cb.SetBinding(ToggleButtonIsChecked,B("Check"));cb.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                // Click comes from the user, not from binding updates to IsChecked, and an
                // indeterminate null state is sent as false.
                cb.Click+=(_,_)=>commit(row,cb.IsChecked??false);
                cb.ToolTip=row.Tip.Length>0?row.Tip:null;
                return cb;
            case "num": {
                var dk=new DockPanel{Margin=pad};
                // The unit "1:" is shown as a "1 :" prefix on the left; any other unit is a suffix
                // on the right. Docked children are added before the text box so the text box
                // fills the remaining space.
                if(row.Unit.Length>0&&row.Unit!="1:"){
                    var unit=new TextBlock{Text=row.Unit,Opacity=.65,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,0,0),Style=(Style)host.FindResource("BeltarixTextBlockGrayLeft")};
                    DockPanel.SetDock(unit,Dock.Right);dk.Children.Add(unit);
                }if(row.Unit=="1:"){
                    var unit=new TextBlock{Text="1 :",Opacity=.65,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,4,0),Style=(Style)host.FindResource("BeltarixTextBlockGrayLeft")};
                    DockPanel.SetDock(unit,Dock.Left);dk.Children.Add(unit);
                }
                var tb=new TextBox{Height=22,VerticalContentAlignment=VerticalAlignment.Center};
                // Because Text is bound OneWay, the box keeps the typed text until row.Text
                // changes. Push commits only when the two differ, and the returned Task is not
                // awaited.
                void Push(){if(tb.Text!=row.Text)commit(row,tb.Text);}
                if(host.TryFindResource("BeltarixTextBoxBase")is Style tbs)tb.Style=tbs;
                if(row.Hint.Length>0)tb.Tag=row.Hint;
                tb.SetBinding(TextBox.TextProperty,B("Text"));tb.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                tb.ToolTip=row.Tip.Length>0?row.Tip:null;
                // Enter commits. Escape reloads row.Text into the box through UpdateTarget,
                // discarding the typing, so the focus loss that follows finds no difference and
                // commits nothing.
                tb.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;Push();return;}if(e.Key==Key.Escape){e.Handled=true;tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();}};
                // Leaving the box also commits, so tabbing away saves the edit just like Enter
                // does.
                tb.LostKeyboardFocus+=(_,_)=>Push();
                dk.Children.Add(tb);return dk;
            }
            case "str": {
                var tb2=new TextBox{Height=22,Margin=pad,VerticalContentAlignment=VerticalAlignment.Center};
                // Same commit rules as "num", without unit labels.
                void Push(){if(tb2.Text!=row.Text)commit(row,tb2.Text);}
                if(host.TryFindResource("BeltarixTextBoxBase")is Style tb2s)tb2.Style=tb2s;
                if(row.Hint.Length>0)tb2.Tag=row.Hint;
                tb2.SetBinding(TextBox.TextProperty,B("Text"));tb2.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                tb2.ToolTip=row.Tip.Length>0?row.Tip:null;
                tb2.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;Push();return;}if(e.Key==Key.Escape){e.Handled=true;tb2.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();}};
                tb2.LostKeyboardFocus+=(_,_)=>Push();
                return tb2;
            }
            case "mat": {
                var dk2=new DockPanel{Margin=pad,LastChildFill=true};
                var btn=new Button{Content="▾",Width=27,Height=22,Margin=new Thickness(2,0,0,0),ToolTip="Chọn trong vật liệu dự án, thư viện vật liệu"};
                if(host.TryFindResource("BeltarixButton")is Style bts)btn.Style=bts;
                btn.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                DockPanel.SetDock(btn,Dock.Right);
                var tbm=new TextBox{Height=22,VerticalContentAlignment=VerticalAlignment.Center};
                // The comparison uses the untrimmed text, but the value committed is trimmed.
                void Push(){if(tbm.Text!=row.Text)commit(row,tbm.Text.Trim());}
                if(host.TryFindResource("BeltarixTextBoxBase")is Style tbms)tbm.Style=tbms;
                // When the row has no hint, the Tag falls back to a fixed "not assigned" text.
                tbm.Tag=row.Hint.Length>0?row.Hint:"Chưa gán";
                tbm.SetBinding(TextBox.TextProperty,B("Text"));tbm.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                tbm.ToolTip=row.Tip.Length>0?row.Tip:null;
                tbm.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;Push();return;}if(e.Key==Key.Escape){e.Handled=true;tbm.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();}};
                tbm.LostKeyboardFocus+=(_,_)=>Push();
                // Opens the material picker for this row. A null result commits nothing, and a
                // result whose NameOf equals row.Text is skipped. Otherwise the picker's returned
                // value itself is committed, and any exception from the picker is swallowed.
                btn.Click+=(_,_)=>{try{var s=Evnovik.MatPickWIN.Pick(Window.GetWindow(host),"Vật liệu: "+row.Name,row.Text,null,Evnovik.MatUse.Body);if(s!=null&&Evnovik.ProjectMats.NameOf(s)!=row.Text)commit(row,s);}catch(Exception){}};
                dk2.Children.Add(btn);dk2.Children.Add(tbm);
                return dk2;
            }
            case "txt": {
                var tbt=new TextBox{Margin=pad,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=22,MaxHeight=96,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
                void Push(){if(tbt.Text!=row.Text)commit(row,tbt.Text);}
                // After the shared style is applied, Height is set to NaN (auto) so the box grows
                // with wrapped text between 22 and 96 px and then scrolls.
                if(host.TryFindResource("BeltarixTextBoxBase")is Style tbts){tbt.Style=tbts;tbt.Height=Double.NaN;tbt.MinHeight=22;tbt.MaxHeight=96;tbt.AcceptsReturn=true;tbt.TextWrapping=TextWrapping.Wrap;}
                tbt.SetBinding(TextBox.TextProperty,B("Text"));tbt.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                tbt.ToolTip=row.Tip.Length>0?row.Tip:null;
                // With AcceptsReturn, a plain Enter inserts a line break; only Ctrl+Enter commits.
                // Escape reverts the text as in the other text editors.
                tbt.KeyDown+=(_,e)=>{if(e.Key==Key.Enter&&(Keyboard.Modifiers&ModifierKeys.Control)!=0){e.Handled=true;Push();return;}if(e.Key==Key.Escape){e.Handled=true;tbt.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();}};
                tbt.LostKeyboardFocus+=(_,_)=>Push();
                return tbt;
            }
            case "combo" or "lw":
                var cbx=new ComboBox{Height=22,Margin=pad,DisplayMemberPath="Label"};
                // Keys starting with "phase" use the tree-style combo when that style exists.
                if(host.TryFindResource(row.Key.StartsWith("phase",StringComparison.Ordinal)?"BeltarixComboBoxPickTree":"BeltarixComboBoxPick")is Style cbxs)cbx.Style=cbxs;
                cbx.SetBinding(ItemsControl.ItemsSourceProperty,B("Options"));
                // Selected is the only two-way binding, so the row's selection follows the user's
                // choice before SelectionChanged commits it.
                cbx.SetBinding(Selector.SelectedItemProperty,B("Selected",BindingMode.TwoWay));
                cbx.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                cbx.SetBinding(FrameworkElement.ToolTipProperty,B("Display"));
                // Selection changes caused by rebuilding (applying() true) and selections that are
                // not a ViewPropOpt commit nothing; otherwise the option's Value is committed.
                cbx.SelectionChanged+=(_,_)=>{if(applying())return;if(cbx.SelectedItem is not ViewPropOpt o)return;commit(row,o.Value);};
                return cbx;
            case "color":
                // nút chọn màu + nhãn tên màu; chuột phải: "Về màu mặc định" (khi cho phép để trống).
                var pDk=new DockPanel{Margin=pad,LastChildFill=true,Background=Brushes.Transparent};
                var cpc=new ColorPickerButton{Height=24,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,6,0)};
                DockPanel.SetDock(cpc,Dock.Left);
                // The color comes from ColorHex, else the trimmed Text, else "#000000"; unparsable
                // input gives black. For example, an empty ColorHex and Text " #FF0000 " give red.
                // The value is assigned only when it differs from the picker's current color.
                void cpSync(){System.Windows.Media.Color sc;try{sc=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(row.ColorHex.Length>0?row.ColorHex:(row.Text.Trim().Length>0?row.Text.Trim():"#000000"))!;}catch{sc=System.Windows.Media.Colors.Black;}if(cpc.SelectedColor!=sc)cpc.SelectedColor=sc;}
                cpSync();
                // This keeps the picker in step when the row's ColorHex changes after the editor
                // is built.
                row.PropertyChanged+=(_,e)=>{if(e.PropertyName=="ColorHex")cpSync();};
                cpc.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                cpc.ToolTip=(row.Tip.Length>0?row.Tip+"\n":"")+"Bấm để chọn màu"+(row.AllowEmpty?"; chuột phải: Về màu mặc định.":".");
                // The alpha channel is dropped and the hex is lowercase, so R=255, G=128, B=0
                // becomes "#ff8000". The commit is skipped when the row already has Text and the
                // hex equals ColorHex, using a case-sensitive comparison.
                cpc.colorPicker.ColorSelected+=(_,c)=>{try{ if(applying()||!c.HasValue)return;var v=c.Value;var hex="#"+v.R.ToString("x2")+v.G.ToString("x2")+v.B.ToString("x2");if(row.Text.Length>0&&hex==row.ColorHex)return;_=commit(row,hex);}catch(Exception){}};
                var colLbl=new TextBlock{VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis,Style=(Style)host.FindResource("BeltarixTextBlockGrayLeft")};
                colLbl.SetBinding(TextBlock.TextProperty,B("ColorLabel"));colLbl.SetBinding(FrameworkElement.ToolTipProperty,B("ColorLabel"));
                pDk.Children.Add(cpc);pDk.Children.Add(colLbl);
                if(row.AllowEmpty){
                    // Resetting commits an empty string, and only when the row is enabled and
                    // currently has a value.
                    var mi=new MenuItem{Header="Về màu mặc định"};mi.Click+=(_,_)=>{if(row.Enabled&&row.Text.Length>0)commit(row,"");};
                    // The item's enabled state is rechecked each time the menu opens, because
                    // Enabled and Text can change after the menu is built.
                    var cm=new ContextMenu();cm.Items.Add(mi);cm.Opened+=(_,_)=>mi.IsEnabled=row.Enabled&&row.Text.Length>0;
                    pDk.ContextMenu=cm;
                }
                return pDk;
            case "btn":
                var bt=new Button{Height=22,Margin=pad,HorizontalAlignment=HorizontalAlignment.Stretch,Padding=new Thickness(6,0,6,0)};
                if(host.TryFindResource("BeltarixButton")is Style bts2)bt.Style=bts2;
                bt.SetBinding(ContentControl.ContentProperty,B("Text"));bt.SetBinding(UIElement.IsEnabledProperty,B("Enabled"));
                bt.ToolTip=row.Tip.Length>0?row.Tip:null;
                // A button row commits a null value; its caption is the row's bound Text.
                bt.Click+=(_,_)=>commit(row,null);
                return bt;
            case "val":
                var valTb=new TextBlock{TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,3,4,3),Style=(Style)host.FindResource("BeltarixTextBlockGrayLeft")};
                var valRun=new Run();valRun.SetBinding(Run.TextProperty,B("Text"));valTb.Inlines.Add(valRun);
                // The unit is a fixed, muted second run, while the value run stays bound and
                // updates live.
                if(row.Unit.Length>0)valTb.Inlines.Add(new Run(" "+row.Unit){Foreground=(Brush)(host.TryFindResource("PnlMutedBrush")??Brushes.Gray)});
                valTb.SetBinding(FrameworkElement.ToolTipProperty,B("Text"));
                return valTb;
            // Covers "info" and any Kind not matched above, shown as read-only bound text.
            default:
                var info=new TextBlock{TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,3,4,3),Style=(Style)host.FindResource("BeltarixTextBlockGrayLeft")};
                info.SetBinding(TextBlock.TextProperty,B("Text"));info.SetBinding(FrameworkElement.ToolTipProperty,B("Text"));
                return info;
        }
    }
}
