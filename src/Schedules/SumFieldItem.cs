/*
 * Holds one checkable field entry whose checked state raises PropertyChanged for bindings, and
 * whose display name is fixed at construction.
 */
using System;
using System.ComponentModel;

namespace GalvoFen.Schedules
{
    public class SumFieldItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public string FieldName { get; }
        public string DisplayName { get; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            // Raises the notification on every set, even when the value is unchanged.
            set { _isChecked = value; Notify(nameof(IsChecked)); }
        }

        public SumFieldItem(string fieldName, string? customDisplayName = null)
        {
            FieldName = fieldName;
            // An empty custom name counts as absent; otherwise a "Qty_" or "Prop_" prefix is
            // stripped, so "Qty_Volume" shows as "Volume" and "Prop_Area" as "Area".
            DisplayName = !string.IsNullOrEmpty(customDisplayName) ? customDisplayName :
                (fieldName.StartsWith("Qty_") ? fieldName.Substring(4) :
                (fieldName.StartsWith("Prop_") ? fieldName.Substring(5) : fieldName));
        }
    }
}
