/*
 * Passes incoming property data and change hints between a JSON message source and the shared
 * property view model. Load pulls the message's "data" object, a header name and the optional
 * "units" and "edit" objects, then hands them to LoadFromJs. Any failure is silently ignored.
 */
using System;
using System.Text.Json;
using System.Windows;
using GalvoFen.ViewModels;

namespace GalvoFen.ViewProps
{
    internal static class PropsBridge
    {
        public static event Action? SelectionHint;
        public static event Action? ViewHint;

        public static void RaiseViewHint()
        {
            // A throwing handler is swallowed, but any handlers after it in the invocation list do
            // not run.
            try { ViewHint?.Invoke(); } catch (Exception) { }
        }

        public static void RaiseHint()
        {
            try { SelectionHint?.Invoke(); } catch (Exception) { }
        }

        public static void Load(JsonElement msg)
        {
            try
            {
                var vm = MainVM.Instance?.propertyVM;
                if (vm == null || !msg.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return;
                var header="Element";
                // A missing Identity or Name, or a non-string Name, leaves the header as
                // "Element".
                try{var h=data.GetProperty("Identity").GetProperty("Name");header=h.GetString()??"Element";}catch{}
                JsonElement? units=msg.TryGetProperty("units",out var un)&&un.ValueKind==JsonValueKind.Object?un:null;
                JsonElement? edit=msg.TryGetProperty("edit",out var ed)&&ed.ValueKind==JsonValueKind.Object?ed:null;
                vm.LoadFromJs(data,header,units,edit);
            }
            catch (Exception) { }
        }
    }
}
