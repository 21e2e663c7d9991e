// Stands in for the DevExpress WPF grid: the parts GridControl and TreeListControl share, built on
// WPF's DataGrid.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Xpf.Grid
{
    /// <summary>
    /// Shows the rows of ItemsSource in the declared columns through its view.
    /// </summary>
    public abstract class DataControlBase : Decorator
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(DataControlBase), new PropertyMetadata(null, (d, e) => ((DataControlBase)d).OnItemsSource()));

        protected DataControlBase()
        {
            Columns = new ObservableCollection<ColumnBase>();
            Columns.CollectionChanged += (s, e) => SyncColumns();
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public ObservableCollection<ColumnBase> Columns { get; private set; }

        internal DataViewBase ViewBase => Child as DataViewBase;

        /// <summary>
        /// Prefix of a cell binding path; the rows of a tree are nodes.
        /// </summary>
        internal virtual string Prefix => "";

        internal virtual object RowOf(object item) => item;

        internal abstract void OnItemsSource();

        internal abstract void SortChanged(ColumnBase column);

        /// <summary>
        /// A FieldName is looked up here as one public property of the row's own type, so a dotted
        /// path such as "A.B" finds nothing, the cell shows no value and cannot be edited;
        /// DevExpress grids resolve such nested field paths.
        /// </summary>
        internal static PropertyInfo Prop(object row, string field) => row == null || field == null ? null : row.GetType().GetProperty(field);

        internal static object Value(object row, string field) => Prop(row, field)?.GetValue(row);

        protected void SetView(DataViewBase view)
        {
            ViewBase?.Grid.Columns.Clear();
            view.Owner = this;
            Child = view;
            SyncColumns();
            OnItemsSource();
        }

        private void SyncColumns()
        {
            if (ViewBase == null)
            {
                return;
            }

            ViewBase.Grid.Columns.Clear();
            foreach (ColumnBase column in Columns)
            {
                column.Owner = this;
                ViewBase.Grid.Columns.Add(column.Col);
            }
        }
    }

    /// <summary>
    /// Hosts the DataGrid, keeps the focused row and column and raises the editing events.
    /// </summary>
    public abstract class DataViewBase : DockPanel
    {
        internal readonly DataGrid Grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single, ColumnWidth = DataGridLength.Auto };
        internal DataControlBase Owner;
        internal bool Quiet;
        private object lastFocused;

        protected DataViewBase()
        {
            Children.Add(Grid);
            Grid.BeginningEdit += (s, e) => e.Cancel = !((CellColumn)e.Column).IsText(e.Row.Item) || !CanEdit(((CellColumn)e.Column).Column, e.Row.Item);
            Grid.PreviewMouseDown += (s, e) =>
            {
                for (DependencyObject d = e.OriginalSource as DependencyObject; d is Visual && d != Grid; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is DataGridRow || d is GroupItem)
                    {
                        FocusRow((d as DataGridRow)?.Item, (d as GroupItem)?.DataContext as CollectionViewGroup);
                        return;
                    }
                }
            };
            Grid.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource == Grid && !Quiet && Grid.SelectedItem != lastFocused)
                {
                    lastFocused = Grid.SelectedItem;
                    OnFocusedRowChanged();
                }
            };
        }

        public ColumnBase FocusedColumn => (Grid.CurrentCell.Column as CellColumn)?.Column;

        public RowData FocusedRowData => new RowData(Owner.RowOf(Grid.SelectedItem));

        /// <summary>
        /// A click (also a right click) on a row focuses it.
        /// </summary>
        internal virtual void FocusRow(object item, CollectionViewGroup group)
        {
            Grid.SelectedItem = item;
        }

        internal virtual void OnFocusedRowChanged()
        {
        }

        internal virtual bool Editable(ColumnBase column) => true;

        internal abstract bool RaiseShowingEditor();

        internal abstract void RaiseCellValue(bool changed, object oldValue, object value);

        /// <summary>
        /// Focuses the cell and tells whether it may be edited; ShowingEditor can refuse.
        /// </summary>
        internal bool CanEdit(ColumnBase column, object item)
        {
            Grid.CurrentCell = new DataGridCellInfo(item, column.Col);
            Grid.SelectedItem = item;
            PropertyInfo p = DataControlBase.Prop(Owner.RowOf(item), column.FieldName);
            return p != null && p.GetSetMethod() != null && Editable(column) && !RaiseShowingEditor();
        }

        /// <summary>
        /// Writes a changed cell value to the row between CellValueChanging and CellValueChanged.
        /// </summary>
        internal void Post(ColumnBase column, object item, object value)
        {
            object row = Owner.RowOf(item);
            PropertyInfo p = DataControlBase.Prop(row, column.FieldName);
            object old = p.GetValue(row);
            if (!Equals(old, value))
            {
                // CellValueChanging is raised just once here, right before the new value is
                // written to the row; DevExpress raises it while the user is still changing the
                // value in the active editor, before the value is posted.
                RaiseCellValue(false, old, value);
                p.SetValue(row, value);
                RaiseCellValue(true, old, value);
            }
        }
    }

    /// <summary>
    /// A column: FieldName names the row property it shows.
    /// </summary>
    public abstract class ColumnBase : DependencyObject
    {
        internal readonly CellColumn Col;
        internal readonly ContentControl Head = new ContentControl();
        internal DataControlBase Owner;
        private string fieldName;
        private object header;
        private int sortIndex = -1;

        protected ColumnBase()
        {
            Col = new CellColumn(this) { Header = Head };
        }

        public string FieldName
        {
            get { return fieldName; }
            set
            {
                fieldName = value;
                Col.SortMemberPath = value;
                Head.Content = header ?? value;
            }
        }

        public object Header
        {
            get { return header; }
            set
            {
                header = value;
                Head.Content = value ?? fieldName;
            }
        }

        public DataTemplate HeaderTemplate
        {
            get { return Head.ContentTemplate; }
            set { Head.ContentTemplate = value; }
        }

        public bool Visible
        {
            get { return Col.Visibility == Visibility.Visible; }
            set { Col.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public int VisibleIndex
        {
            get { return Col.DisplayIndex; }
            set
            {
                if (Owner != null && value >= 0 && value < Owner.Columns.Count)
                {
                    Col.DisplayIndex = value;
                }
            }
        }

        public double Width
        {
            get { return Col.Width.Value; }
            set { Col.Width = value; }
        }

        public int SortIndex
        {
            get { return sortIndex; }
            set
            {
                sortIndex = value;
                Owner?.SortChanged(this);
            }
        }

        internal void ClearSort()
        {
            sortIndex = -1;
        }
    }

    /// <summary>
    /// The row behind the focused or templated cell.
    /// </summary>
    public class RowData
    {
        internal RowData(object row)
        {
            Row = row;
        }

        public object Row { get; private set; }
    }

    /// <summary>
    /// The DataGrid column of a ColumnBase: a check box for bool values (a click toggles it), text
    /// otherwise (edited in a text box), or the column's CellTemplate over { RowData }.
    /// </summary>
    internal sealed class CellColumn : DataGridColumn
    {
        internal readonly ColumnBase Column;

        internal CellColumn(ColumnBase column)
        {
            Column = column;
        }

        private DataViewBase View => Column.Owner.ViewBase;

        private Binding Bind => new Binding(Column.Owner.Prefix + Column.FieldName) { Mode = BindingMode.OneWay };

        internal bool IsText(object item)
        {
            GridColumn g = Column as GridColumn;
            Type t = DataControlBase.Prop(Column.Owner.RowOf(item), Column.FieldName)?.PropertyType;
            return (g == null || g.CellTemplate == null && g.UnboundType == DevExpress.Data.UnboundColumnType.Bound) && t != typeof(bool) && t != typeof(bool?);
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            GridColumn g = Column as GridColumn;
            if (g != null && g.CellTemplate != null)
            {
                return new ContentPresenter { Content = new { RowData = new RowData(Column.Owner.RowOf(dataItem)) }, ContentTemplate = g.CellTemplate };
            }

            if (g != null && g.UnboundType != DevExpress.Data.UnboundColumnType.Bound)
            {
                ((GridControl)Column.Owner).RaiseUnboundColumnData();
                return new TextBlock();
            }

            if (IsText(dataItem))
            {
                TextBlock text = new TextBlock();
                text.SetBinding(TextBlock.TextProperty, Bind);
                return text;
            }

            CheckBox box = new CheckBox { IsHitTestVisible = false, Focusable = false, HorizontalAlignment = HorizontalAlignment.Center };
            box.SetBinding(ToggleButton.IsCheckedProperty, Bind);
            Border border = new Border { Background = Brushes.Transparent, Child = box };
            border.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                if (View.CanEdit(Column, dataItem))
                {
                    View.Post(Column, dataItem, !Equals(DataControlBase.Value(Column.Owner.RowOf(dataItem), Column.FieldName), true));
                    BindingOperations.GetBindingExpression(box, ToggleButton.IsCheckedProperty).UpdateTarget();
                }
            };
            return border;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            TextBox box = new TextBox();
            box.SetBinding(TextBox.TextProperty, Bind);
            return box;
        }

        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            TextBox box = (TextBox)editingElement;
            box.Focus();
            TextCompositionEventArgs typed = editingEventArgs as TextCompositionEventArgs;
            if (typed != null)
            {
                box.Text = typed.Text;
                box.CaretIndex = box.Text.Length;
            }
            else
            {
                box.SelectAll();
            }

            return null;
        }

        protected override bool CommitCellEdit(FrameworkElement editingElement)
        {
            object item = editingElement.DataContext;
            object value;
            try
            {
                Type t = DataControlBase.Prop(Column.Owner.RowOf(item), Column.FieldName).PropertyType;
                value = TypeDescriptor.GetConverter(t).ConvertFromString(((TextBox)editingElement).Text);
            }
            catch (Exception)
            {
                return false;
            }

            View.Post(Column, item, value);
            return true;
        }
    }
}
