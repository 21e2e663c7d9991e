// Stands in for the DevExpress WPF grid: the event arguments and enumerations the license screens use.
using System;
using System.ComponentModel;

namespace DevExpress.Xpf.Grid
{
    /// <summary>
    /// Old and new value of an edited cell.
    /// </summary>
    public class CellValueChangedEventArgs : EventArgs
    {
        internal CellValueChangedEventArgs(object value, object oldValue)
        {
            Value = value;
            OldValue = oldValue;
        }

        public object Value { get; private set; }

        public object OldValue { get; private set; }
    }

    /// <summary>
    /// Raised before a cell is edited; Cancel keeps the cell unchanged.
    /// </summary>
    public class ShowingEditorEventArgs : CancelEventArgs
    {
    }

    public class FocusedRowChangedEventArgs : EventArgs
    {
    }

    public class GridColumnDataEventArgs : EventArgs
    {
    }

    public enum FixedStyle
    {
        None,
        Left
    }
}

namespace DevExpress.Xpf.Grid.TreeList
{
    public class TreeListCellValueChangedEventArgs : CellValueChangedEventArgs
    {
        internal TreeListCellValueChangedEventArgs(object value, object oldValue) : base(value, oldValue)
        {
        }
    }

    public class TreeListShowingEditorEventArgs : ShowingEditorEventArgs
    {
    }
}

namespace DevExpress.Data
{
    public enum ColumnSortOrder
    {
        None,
        Ascending
    }

    public enum UnboundColumnType
    {
        Bound,
        String
    }
}

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True
    }
}

namespace DevExpress.Xpf.Core
{
    public enum BestFitArea
    {
        All,
        Header
    }

    public enum BestFitMode
    {
        Default,
        Smart
    }
}
