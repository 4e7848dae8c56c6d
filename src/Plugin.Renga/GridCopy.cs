/*
 * Copies a DataGrid's rows to the clipboard as tab-separated text, triggered from an attached
 * context menu or by Ctrl+C. Attach wires both triggers to Copy, which gathers either the selected
 * items or every item of ItemsSource. BuildText then takes the headers of the visible bound
 * columns plus the keys of the extra dictionary. It reads each row's values by reflection, with
 * subst redirecting a column's binding path to another property. Safety.TabText assembles the
 * final text, and Copy reports the outcome through the status callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace IxtaTix
{
    // Copies DataGrid rows as tab-separated text (Ctrl+C and a context menu).
    // Bound properties can be substituted and extra columns can be appended.
    public static class GridCopy
    {
        public static void Attach(DataGrid g, Action<string> status,
            Dictionary<string, string> subst = null, Dictionary<string, string> extra = null)
        {
            // With the built-in clipboard copy disabled, the handlers below are the only copy
            // path.
            g.ClipboardCopyMode = DataGridClipboardCopyMode.None;
            var menu = new ContextMenu();
            var copySelected = new MenuItem { Header = "Копировать выделенные строки" };
            copySelected.Click += (s, e) => Copy(g, false, status, subst, extra);
            var copyAll = new MenuItem { Header = "Копировать всю таблицу" };
            copyAll.Click += (s, e) => Copy(g, true, status, subst, extra);
            menu.Items.Add(copySelected);
            menu.Items.Add(copyAll);
            g.ContextMenu = menu;
            // Ctrl+Shift+C is left alone; setting Handled keeps the grid from processing the key
            // further.
            g.PreviewKeyDown += (s, e) => { if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { Copy(g, false, status, subst, extra); e.Handled = true; } };
        }
        private static string Value(object row, DataGridColumn c, Dictionary<string, string> subst)
        {
            // Columns whose binding is not a plain Binding with a path yield null, which TabText
            // writes as an empty cell.
            if (row == null || !(c is DataGridBoundColumn b) || !(b.Binding is Binding bind) || bind.Path == null) return null;
            var p = bind.Path.Path;
            if (subst != null && subst.TryGetValue(p, out var s)) p = s;
            // A missing property, including a dotted path that GetProperty cannot resolve, gives
            // an empty string.
            return Convert.ToString(row.GetType().GetProperty(p)?.GetValue(row), CultureInfo.CurrentCulture) ?? "";
        }
        public static string BuildText(DataGrid g, IEnumerable<object> rows, Dictionary<string, string> subst, Dictionary<string, string> extra = null)
        {
            // Column order follows the Columns collection, not the on-screen DisplayIndex.
            var cols = g.Columns.Where(c => c.Visibility == Visibility.Visible && c is DataGridBoundColumn).ToList();
            var ex = extra ?? new Dictionary<string, string>();
            // Extra headers and extra values come from the same dictionary, so each key lines up
            // with its property's value.
            return Safety.TabText(cols.Select(c => Convert.ToString(c.Header) ?? "").Concat(ex.Keys),
                rows.Select(r => cols.Select(c => Value(r, c, subst)).Concat(ex.Values.Select(p => (Prop(r, p))))));
        }
        private static string Prop(object row, string name) { return Convert.ToString(row?.GetType().GetProperty(name)?.GetValue(row), CultureInfo.CurrentCulture) ?? ""; }

        private static void Copy(DataGrid g, bool all, Action<string> status, Dictionary<string, string> subst, Dictionary<string, string> extra)
        {
            try
            {
                // Copying everything reads ItemsSource directly, so any sorting or filtering
                // applied to the grid's view is not reflected.
                var rows = (all ? ((g.ItemsSource as System.Collections.IEnumerable) ?? Array.Empty<object>()).Cast<object>().ToList()
                    : g.SelectedItems.Cast<object>().ToList());
                if (rows.Count == 0) { status?.Invoke("Нечего копировать: выберите строки или используйте «Копировать всю таблицу»."); return; }
                // Clipboard failures are caught below and reported as status text instead of
                // propagating.
                System.Windows.Clipboard.SetText(BuildText(g, rows, subst, extra));
                status?.Invoke("Скопировано строк: " + rows.Count + " — вставьте в Excel или письмо");
            }
            catch (Exception ex) { status?.Invoke("Не удалось скопировать: " + ex.Message); }
        }
    }
}
