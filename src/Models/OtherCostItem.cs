/*
 * Holds one editable line of other costs and computes its amount before and after VAT using one of
 * three methods, raising change notices so a bound view stays current. The pre-VAT amount is
 * decided in a fixed order: an inactive item yields 0, a manual override wins next, and otherwise
 * the method picks basis × rate, the sum of the child rows, or the directly entered amount. Each
 * setter that feeds this chain also announces every derived property that reads it. The child
 * collection is watched so that edits to rows surface as recalculation notices. A rate-lock flag
 * switches which fields and method labels the view offers.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models
{
    /// <summary>
    /// Other cost line item (insurance, audit, fees, site infrastructure...).
    /// </summary>
    public class OtherCostItem : INotifyPropertyChanged
    {
        private string _code = "";
        private string _name = "";
        /// <summary>
        /// Null is stored as an empty string, so readers such as IsConstructionInsurance never see
        /// null. Each assignment raises a notice, even when the value is unchanged.
        /// </summary>
        public string Code { get => _code; set { _code = value ?? ""; OnPropertyChanged(); } }
        public string Name { get => _name; set { _name = value ?? ""; OnPropertyChanged(); } }
        /// <summary>
        /// Category, BasisType, InsuranceConfigJson and Notes are plain properties that raise no
        /// change notice, so a bound view does not refresh when code changes them.
        /// </summary>
        public string Category { get; set; } = "Khác";
        private OtherCostMethod _method = OtherCostMethod.Direct;
        public OtherCostMethod Method
        {
            get => _method;
            set
            {
                // Returning early on an equal value stops the seven notices below from firing on
                // no-op assignments, including the one that the MethodName setter passes through.
                if (_method == value) return;
                _method = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MethodName));
                OnPropertyChanged(nameof(AmountBeforeVat));
                OnPropertyChanged(nameof(EditableBeforeVat));
                OnPropertyChanged(nameof(IsDirectInput));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
            }
        }
        /// <summary>Basis value the rate is applied to.</summary>
        private double _basisValue;
        public double BasisValue
        {
            get => _basisValue;
            set
            {
                // Changes smaller than 0.01 are ignored, so assigning 1,000,000.004 over 1,000,000
                // keeps the old value and raises nothing.
                if (System.Math.Abs(_basisValue - value) < 0.01) return;
                _basisValue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AmountBeforeVat));
                OnPropertyChanged(nameof(EditableBeforeVat));
                OnPropertyChanged(nameof(RateCalcDisplay));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
            }
        }
        public string BasisType { get; set; } = "G_XD";
        private double _rate;
        /// <summary>Rate as a fraction: 0.01 = 1%.</summary>
        private double _vatRate = 0.10;
        private bool _isActive = true;

        /// <summary>Calculation shown as basis value × rate.</summary>
        public string RateCalcDisplay => $"{_basisValue:N0} × {_rate:P3}";

        public double Rate
        {
            get => _rate;
            set
            {
                // The tolerance is tight because the rate is a fraction, so a step from 0.005 to
                // 0.0051 still registers.
                if (System.Math.Abs(_rate - value) < 0.0000001) return;
                _rate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RatePercent));
                OnPropertyChanged(nameof(RateCalcDisplay));
                OnPropertyChanged(nameof(AmountBeforeVat));
                OnPropertyChanged(nameof(EditableBeforeVat));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
            }
        }

        /// <summary>Rate shown as a percentage, e.g. 0.5.</summary>
        public double RatePercent
        {
            // This is a percent view of the same field: setting 0.5 stores a rate of 0.005, and no
            // separate percent value is kept.
            get => _rate * 100.0;
            set => Rate = value / 100.0;
        }

        public ObservableCollection<OtherCostSubItem> SubItems { get; }
        public string InsuranceConfigJson { get; set; } = "";
        public string Notes { get; set; } = "";

        public OtherCostItem()
        {
            SubItems = new ObservableCollection<OtherCostSubItem>();
            // Subscribing here lets every add and removal on the collection drive
            // OnSubItemsChanged for the whole life of the item.
            SubItems.CollectionChanged += OnSubItemsChanged;
        }

        private void OnSubItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (OtherCostSubItem si in e.OldItems) si.PropertyChanged -= OnSubItemPropertyChanged;
            if (e.NewItems != null)
                foreach (OtherCostSubItem si in e.NewItems)
                {
                    // Removing the handler before adding it keeps at most one handler per row for
                    // this item, even if the same row object is added twice.
                    si.PropertyChanged -= OnSubItemPropertyChanged;
                    si.PropertyChanged += OnSubItemPropertyChanged;
                }
            RaiseSubEstimateRecalc();
        }

        private void OnSubItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes to a row's Amount, Quantity or UnitPrice start a recalculation; edits
            // to other row fields raise nothing here.
            if (e.PropertyName == nameof(OtherCostSubItem.Amount) ||
                e.PropertyName == nameof(OtherCostSubItem.Quantity) ||
                e.PropertyName == nameof(OtherCostSubItem.UnitPrice))
                RaiseSubEstimateRecalc();
        }

        /// <summary>
        /// Announces every property that can depend on the child rows. The getters recompute on
        /// each read, so nothing is cached and these notices are all that is needed.
        /// </summary>
        private void RaiseSubEstimateRecalc()
        {
            OnPropertyChanged(nameof(SubEstimateTotal));
            OnPropertyChanged(nameof(AmountBeforeVat));
            OnPropertyChanged(nameof(EditableBeforeVat));
            OnPropertyChanged(nameof(VatAmount));
            OnPropertyChanged(nameof(Amount));
        }

        /// <summary>
        /// Summed on every read from the rows' current Amount values; an empty collection gives 0.
        /// </summary>
        public double SubEstimateTotal
        {
            get
            {
                double sum = 0;
                foreach (var si in SubItems) sum += si.Amount;
                return sum;
            }
        }

        private double _directAmount;
        public double DirectAmount
        {
            get => _directAmount;
            set
            {
                if (System.Math.Abs(_directAmount - value) < 0.01) return;
                // The equality check compares against the unclamped value, and negatives are then
                // stored as 0, so setting -500 stores 0.
                _directAmount = System.Math.Max(0, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(AmountBeforeVat));
                OnPropertyChanged(nameof(EditableBeforeVat));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
            }
        }

        public double VatRate
        {
            get => _vatRate;
            set
            {
                if (System.Math.Abs(_vatRate - value) < 0.000001) return;
                // Negative VAT rates are stored as 0. The rate is a fraction, so 0.10 means 10%.
                _vatRate = System.Math.Max(0, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(VatPercent));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
            }
        }
        public double VatPercent
        {
            get => _vatRate * 100.0;
            set => VatRate = value / 100.0;
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AmountBeforeVat));
                OnPropertyChanged(nameof(EditableBeforeVat));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
            }
        }

        /// <summary>User override: replaces the computed AmountBeforeVat while set.</summary>
        public double? ManualOverride
        {
            get => _manualOverride;
            set
            {
                // Null or negative input clears the override, so -1 behaves like
                // ResetAmountToAuto. Unlike the other setters, this one raises its notices on
                // every assignment.
                _manualOverride = (value.HasValue && value.Value >= 0) ? value : null;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AmountBeforeVat));
                OnPropertyChanged(nameof(EditableBeforeVat));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(Amount));
                OnPropertyChanged(nameof(IsAmountOverridden));
            }
        }
        private double? _manualOverride;

        /// <summary>True when the user has overridden the amount.</summary>
        public bool IsAmountOverridden => _manualOverride.HasValue;

        /// <summary>Clears the override so the amount is computed again.</summary>
        public void ResetAmountToAuto() => ManualOverride = null;

        /// <summary>
        /// Matched case-insensitively against the same code used by the first default registry
        /// entry, so "oc.bhct" also counts.
        /// </summary>
        public bool IsConstructionInsurance =>
            string.Equals(Code, "OC.BHCT", System.StringComparison.OrdinalIgnoreCase);

        public string MethodName
        {
            get => Method switch
            {
                OtherCostMethod.PercentRate => "Tỉ lệ %",
                OtherCostMethod.SubEstimate => "Dự toán riêng",
                OtherCostMethod.Direct => "Nhập trực tiếp",
                _ => "Nhập trực tiếp"
            };
            set
            {
                // An unknown label maps to the current method, so a stray string changes nothing.
                var newMethod = value switch
                {
                    "Tỉ lệ %" => OtherCostMethod.PercentRate,
                    "Dự toán riêng" => OtherCostMethod.SubEstimate,
                    "Nhập trực tiếp" => OtherCostMethod.Direct,
                    _ => Method
                };
                if (newMethod != Method)
                {
                    Method = newMethod;
                    OnPropertyChanged();
                }
            }
        }

        public double AmountBeforeVat
        {
            get
            {
                // An inactive item yields 0 even when an override is set, and the override then
                // beats every method. For example, PercentRate with a BasisValue of 1,000,000 and
                // a Rate of 0.005 gives 5,000.
                if (!_isActive) return 0;
                if (_manualOverride.HasValue) return _manualOverride.Value;
                return Method switch
                {
                    OtherCostMethod.PercentRate => _basisValue * _rate,
                    OtherCostMethod.SubEstimate => SubEstimateTotal,
                    OtherCostMethod.Direct => _directAmount,
                    _ => 0
                };
            }
        }

        /// <summary>
        /// With a VatRate of 0.10, the 5,000 from the example above gives 500.
        /// </summary>
        public double VatAmount => AmountBeforeVat * _vatRate;

        public double EditableBeforeVat
        {
            get => AmountBeforeVat;
            set
            {
                // Writes take effect only under the Direct method. Under the other methods the
                // value is computed, and assignments change nothing and raise no notice.
                if (Method == OtherCostMethod.Direct)
                    DirectAmount = value;
            }
        }

        public bool IsDirectInput => Method == OtherCostMethod.Direct;

        /// <summary>
        /// Equals AmountBeforeVat plus VatAmount, so 5,000 × 1.10 = 5,500.
        /// </summary>
        public double Amount => AmountBeforeVat * (1.0 + _vatRate);

        // --- Locked-row state ---
        private bool _isRateLocked;
        /// <summary>
        /// Locking changes which method labels are offered, so the notices include
        /// AvailableMethodNames as well as the editability flags.
        /// </summary>
        public bool IsRateLocked
        {
            get => _isRateLocked;
            set
            {
                if (_isRateLocked == value) return;
                _isRateLocked = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCodeEditable));
                OnPropertyChanged(nameof(IsMethodEditable));
                OnPropertyChanged(nameof(IsBasisEditable));
                OnPropertyChanged(nameof(AvailableMethodNames));
            }
        }

        public bool IsCodeEditable => !_isRateLocked;
        public bool IsMethodEditable => !_isRateLocked;
        /// <summary>
        /// This is the opposite of the two flags above: the basis is editable only while the row is
        /// locked, which is when code and method are not.
        /// </summary>
        public bool IsBasisEditable => _isRateLocked;

        /// <summary>
        /// A locked row offers only the percent-rate label. An unlocked row offers the sub-estimate
        /// and direct labels but never percent rate. MethodNames lists all three.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> AvailableMethodNames =>
            _isRateLocked ? LockedMethodNames : UserMethodNames;

        public static System.Collections.Generic.IReadOnlyList<string> MethodNames { get; } = new[]
        {
            "Tỉ lệ %",
            "Dự toán riêng",
            "Nhập trực tiếp"
        };

        public static System.Collections.Generic.IReadOnlyList<string> LockedMethodNames { get; } = new[]
        {
            "Tỉ lệ %"
        };

        public static System.Collections.Generic.IReadOnlyList<string> UserMethodNames { get; } = new[]
        {
            "Dự toán riêng",
            "Nhập trực tiếp"
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
