/*
 * A DataGrid that re-runs coercion of CanUserAddRows and CanUserDeleteRows whenever IsEnabled
 * changes, so their effective values are recomputed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvviLio.CustomUIControls
{

    public class DataGridControl : DataGrid
    {
        static DataGridControl()
        {
            IsEnabledProperty.OverrideMetadata(typeof(DataGridControl),
                new FrameworkPropertyMetadata(OnIsEnabledChanged));
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(CanUserAddRowsProperty);
            d.CoerceValue(CanUserDeleteRowsProperty);
            // Makes WPF re-query CanExecute on commands, so command-bound controls catch up with
            // the new enabled state.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
