/*
 * Holds the estimate view model's undo and redo plumbing and the helpers that fill its summary and
 * detail row tables. Each undoable edit is an object with Undo and Redo methods. It restores the
 * item or list it captured, then calls back into the view model to refresh. A history entry stores
 * a step count, and jumping to it first flushes any pending cell edit, then replays that many
 * single undo or redo steps. The row helpers each append one row to a fixed collection, so rows
 * appear in the order they are added.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public partial class EstimateVM : BaseViewModel, IDisposable
{
    /// <summary>
    /// Reads _redoStack from its last element backwards, so the last element gets Steps 1. With
    /// three commands, the oldest gets Steps 3, which means redoing all three to reach it.
    /// </summary>
    public IReadOnlyList<UndoHistoryEntry> BuildRedoOnlyHistoryEntries()
    {
        var redo = new List<UndoHistoryEntry>();
        for (int i = 0; i < _redoStack.Count; i++)
        {
            IEstimateUndoCommand c = _redoStack[^(i + 1)];
            redo.Add(new UndoHistoryEntry { Steps = i + 1, IsRedo = true, Label = c.Description });
        }

        return redo;
    }

    private void JumpHistory(UndoHistoryEntry entry)
    {
        // Runs first so a cell edit still in progress is committed before any step is replayed.
        FlushPendingCellEdit();
        for (int k = 0; k < entry.Steps; k++)
        {
            if (entry.IsRedo)
            {
                // Stops early when the stack runs out, so an entry whose Steps exceeds what is
                // left replays only the remaining commands instead of failing.
                if (_redoStack.Count == 0) break;
                RedoOnce();
            }
            else
            {
                if (_undoStack.Count == 0) break;
                UndoOnce();
            }
        }
    }

    /// <summary>
    /// Created once on first access and then cached. CanUndo decides whether the command is
    /// enabled, and NotifyUndoRedoChanged makes the UI query it again.
    /// </summary>
    public ICommand UndoCommand => _undoCommand ??= new RelayCommand(_ => Undo(), _ => CanUndo);

    public ICommand RedoCommand => _redoCommand ??= new RelayCommand(_ => Redo(), _ => CanRedo);

    /// <summary>Hoàn tác nhiều bước; tham số: <see cref="UndoHistoryEntry"/>.</summary>
    public ICommand JumpToUndoHistoryCommand => _jumpToUndoHistoryCommand
        ??= new RelayCommand(p =>
        {
            // A parameter of any other type, including null, is ignored.
            if (p is UndoHistoryEntry entry)
                JumpHistory(entry);
        });

    /// <summary>
    /// Call after any change to either stack so bindings to CanUndo and CanRedo, and the enabled
    /// state of commands, are refreshed.
    /// </summary>
    private void NotifyUndoRedoChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        CommandManager.InvalidateRequerySuggested();
    }

    private static readonly CultureInfo _viGuide = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Static, so it is shared by every instance. Weak references let instances be listed without
    /// keeping them alive.
    /// </summary>
    private static readonly List<WeakReference<EstimateVM>> _liveInstances = new();

    /// <summary>
    /// This and the other summary-row helpers differ only in the collection they append to.
    /// </summary>
    private void AddSummaryRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
        ConstructionPackageRows.Add(new MucSummaryRow
        {
            Stt = stt,
            Content = content,
            Formula = formula,
            Value = value,
            Symbol = symbol,
            RowStyle = style
        });

    private void AddWorkpieceSummaryRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
        CtSummaryRows.Add(new MucSummaryRow
        {
            Stt = stt,
            Content = content,
            Formula = formula,
            Value = value,
            Symbol = symbol,
            RowStyle = style
        });

    private void AddEquipmentSummaryRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
        EquipmentPackageRows.Add(new MucSummaryRow
        {
            Stt = stt,
            Content = content,
            Formula = formula,
            Value = value,
            Symbol = symbol,
            RowStyle = style
        });

    /// <summary>
    /// Sends all rounding through ReportMoney.R so this view model and the reports apply one
    /// rounding rule.
    /// </summary>
    internal static double RoundMoney(double v) => ReportMoney.R(v);

    private void AddMucDautuSummaryRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
        MucSummaryRows.Add(new MucSummaryRow
        {
            Stt = stt,
            Content = content,
            Formula = formula,
            Value = value,
            Symbol = symbol,
            RowStyle = style
        });

    /// <summary>
    /// Treats a V at or below 1e-9 as zero and returns 0 instead of a division result near
    /// infinity. For example, x = 250 and v = 1000 gives 0.25.
    /// </summary>
    private double Tdt_PercentOfV(double x, double v) =>
        v > 1e-9 ? x / v : 0.0;

    /// <summary>Cột ký hiệu theo % trên V: <c>0.00%</c> nếu V &gt; 0, <c>-</c> nếu V ≈ 0.</summary>
    private void AddDtSummaryRow(string stt, string content, string formula, double value, double percentOfV, SummaryRowStyle style, double v)
    {
        // Uses the same 1e-9 threshold as Tdt_PercentOfV. P2 formats with the current culture, not
        // _viGuide, so 0.25 is shown as 25.00 with that culture's percent style.
        string symbol = v > 1e-9 ? $"{percentOfV:P2}" : "-";
        TotalInvestmentRows.Add(new MucSummaryRow { Stt = stt, Content = content, Formula = formula, Value = value, Symbol = symbol, RowStyle = style });
    }

    private void AddUnitPriceDetailRow(string code, string content, string unit, double consumption, double unitPrice, double amount,
        string sourceDocument, UnitPriceRowKind kind, string techTip, string priceTip) =>
        UnitPriceDetailRows.Add(new UnitPriceDetailRow
        {
            Code = code,
            Content = content,
            Unit = unit,
            Consumption = consumption,
            UnitPrice = unitPrice,
            Amount = amount,
            SourceDocument = sourceDocument,
            RowKind = kind,
            TechnicalTooltip = techTip,
            PriceTooltip = priceTip
        });

    /// <summary>
    /// Pairs a DirectCostMethod value with the text shown for it in a picker.
    /// </summary>
    public sealed class DirectCostMethodOption
    {
        public DirectCostMethod Method { get; init; }
        public string Display { get; init; } = "";
    }

    /// <summary>
    /// Increments the depth on construction and decrements it on the first Dispose only. A counter
    /// lets scopes nest, and the _disposed flag makes a second Dispose harmless.
    /// </summary>
    private sealed class AutoAppendSuppressScope : IDisposable
    {
        private readonly EstimateVM _vm;
        private bool _disposed;

        public AutoAppendSuppressScope(EstimateVM vm)
        {
            _vm = vm;
            _vm._suppressAutoAppendDepth++;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _vm._suppressAutoAppendDepth--;
        }
    }

    private sealed class RemoveItemUndoCommand : IEstimateUndoCommand
    {
        private readonly EstimateVM _vm;
        private readonly ObservableCollection<EstimateItem> _list;
        private readonly EstimateItem _item;
        private readonly int _index;

        public string Description { get; }

        public RemoveItemUndoCommand(EstimateVM vm, ObservableCollection<EstimateItem> list, EstimateItem item, int index)
        {
            _vm = vm;
            _list = list;
            _item = item;
            _index = index;
            Description = "Xóa dòng \"" + item.Name + "\"";
        }

        public void Undo()
        {
            // Clamps the stored index to the current count. If the item was removed at index 5 and
            // the list now holds 3 items, it is inserted at 3, the end, instead of throwing.
            var i = Math.Min(_index, _list.Count);
            _list.Insert(i, _item);
            _vm.SelectedItem = _item;
            _vm.AfterUndoRedoStructureChanged();
        }

        public void Redo()
        {
            // Removes by reference, so this works even if positions have shifted. The original
            // index is still used to choose the next selection.
            _list.Remove(_item);
            _vm.SelectAfterRemoval(_list, _index);
            _vm.AfterUndoRedoStructureChanged();
        }
    }


    /// <summary>
    /// Resources are cloned on capture and again on apply, so the snapshot never shares resource
    /// objects with an item and can be applied repeatedly.
    /// </summary>
    private sealed class ItemNormSnapshot
    {
        public string? NormCode;
        public string Name = "";
        public string Unit = "";
        public DateTime PricingDate;
        public List<ResourceSnapshot> Resources = new();

        public static ItemNormSnapshot Capture(EstimateItem item) =>
            new()
            {
                NormCode = item.NormCode,
                Name = item.Name,
                Unit = item.Unit,
                PricingDate = item.PricingDate,
                Resources = item.Resources.Select(CloneResourceSnapshot).ToList()
            };

        public void ApplyTo(EstimateItem item)
        {
            item.NormCode = NormCode;
            item.Name = Name;
            item.Unit = Unit;
            item.PricingDate = PricingDate;
            item.Resources.Clear();
            foreach (ResourceSnapshot r in Resources)
                item.Resources.Add(CloneResourceSnapshot(r));
            // The cost cache is cleared after the fields and resources are replaced and before
            // change notifications, so listeners read costs computed from the restored data.
            item.InvalidateCostCache();
            item.NotifyComputedChanged();
        }
    }

    /// <summary>
    /// Undo and Redo each apply a whole snapshot, so every field the snapshot covers is restored
    /// together.
    /// </summary>
    private sealed class AssignNormUndoCommand : IEstimateUndoCommand
    {
        private readonly EstimateVM _vm;
        private readonly EstimateItem _item;
        private readonly ItemNormSnapshot _before;
        private readonly ItemNormSnapshot _after;

        public string Description { get; }

        public AssignNormUndoCommand(EstimateVM vm, EstimateItem item, ItemNormSnapshot before, ItemNormSnapshot after, string description)
        {
            _vm = vm;
            _item = item;
            _before = before;
            _after = after;
            Description = description;
        }

        public void Undo()
        {
            _before.ApplyTo(_item);
            _vm.AfterUndoRedoItemChanged(_item);
        }

        public void Redo()
        {
            _after.ApplyTo(_item);
            _vm.AfterUndoRedoItemChanged(_item);
        }
    }

    /// <summary>Edit one item property (STT / name / qty / …) with undo.</summary>
    private sealed class CellEditUndoCommand : IEstimateUndoCommand
    {
        private readonly EstimateVM _vm;
        private readonly EstimateItem _item;
        private readonly Action<EstimateItem, object?> _apply;
        private readonly object? _oldValue;
        private readonly object? _newValue;

        public string Description { get; }

        /// <summary>
        /// One apply delegate serves both directions and receives the old or new value. In the
        /// description, null values render as empty text.
        /// </summary>
        public CellEditUndoCommand(EstimateVM vm, EstimateItem item, string label, Action<EstimateItem, object?> apply, object? oldValue, object? newValue)
        {
            _vm = vm;
            _item = item;
            _apply = apply;
            _oldValue = oldValue;
            _newValue = newValue;
            Description = $"Sửa {label}: \"{oldValue}\" → \"{newValue}\"";
        }

        public void Undo()
        {
            _apply(_item, _oldValue);
            _vm.AfterUndoRedoItemChanged(_item);
        }

        public void Redo()
        {
            _apply(_item, _newValue);
            _vm.AfterUndoRedoItemChanged(_item);
        }
    }

    /// <summary>
    /// Steps is the number of single undo or redo operations JumpHistory replays to reach this
    /// entry.
    /// </summary>
    public sealed class UndoHistoryEntry
    {
        public int Steps { get; init; }
        public bool IsRedo { get; init; }
        public string Label { get; init; } = "";
    }

    private interface IEstimateUndoCommand
    {
        string Description { get; }
        void Undo();
        void Redo();
    }


    private struct PkgCalc
    {
        public double Gxd, Gqlda, Gtv, Gk, Gdp, GqldaPb, GtvPb, GkPb, GdpPb, Ratio, GrandTotal;
    }

    private struct EqPkgCalc
    {
        public double Gtb, Gqlda, Gtv, Gk, Gdp, GqldaPb, GtvPb, GkPb, GdpPb, Ratio, GrandTotal;
    }
}
