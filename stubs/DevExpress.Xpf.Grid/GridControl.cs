// Stands in for the DevExpress WPF grid: GridControl, TableView and GridColumn over WPF's DataGrid, with
// grouping, sorting, an auto filter row, a column chooser and row handles (data rows from 0, group rows below 0).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Xpf.Core;

namespace DevExpress.Xpf.Grid
{
    /// <summary>
    /// A flat grid; rows can be grouped by columns, groups show as expanders.
    /// </summary>
    public class GridControl : DataControlBase
    {
        internal CollectionViewGroup FocusedGroup;
        private ListCollectionView rows;
        private bool allExpanded;
        private readonly HashSet<object> flipped = new HashSet<object>();

        public GridControl()
        {
            View = new TableView();
            AddHandler(Expander.ExpandedEvent, new RoutedEventHandler((s, e) => OnExpander(e, true)));
            AddHandler(Expander.CollapsedEvent, new RoutedEventHandler((s, e) => OnExpander(e, false)));
        }

        public event EventHandler<GridColumnDataEventArgs> CustomUnboundColumnData;

        public TableView View
        {
            get { return (TableView)Child; }
            set { SetView(value); }
        }

        public int VisibleRowCount => Flat(true).Count;

        private IEnumerable Top => rows == null ? new object[0] : (IEnumerable)rows.Groups ?? rows;

        public void ClearColumnFilter(GridColumn column)
        {
            column.Filter.Text = "";
        }

        public void ClearGrouping()
        {
            foreach (GridColumn column in Columns)
            {
                column.GroupIndex = -1;
            }

            ApplyView();
        }

        public void ClearSorting()
        {
            foreach (ColumnBase column in Columns)
            {
                column.ClearSort();
            }

            ApplyView();
        }

        /// <summary>
        /// sortOrder is ignored here: the grouped column is always sorted ascending. In DevExpress,
        /// the group rows are sorted in the order that is passed.
        /// </summary>
        public void GroupBy(GridColumn column, ColumnSortOrder sortOrder)
        {
            if (!column.IsGrouped)
            {
                column.GroupIndex = Columns.OfType<GridColumn>().Count(c => c.IsGrouped);
                ApplyView();
            }
        }

        public void ExpandAllGroups()
        {
            SetAllExpanded(true);
        }

        public void CollapseAllGroups()
        {
            SetAllExpanded(false);
        }

        /// <summary>
        /// The data row of a handle; for a group row its first data row.
        /// </summary>
        public object GetRow(int rowHandle) => FirstRow(At(rowHandle));

        public int GetRowHandleByVisibleIndex(int visibleIndex) => HandleOf(Flat(true)[visibleIndex]);

        public bool IsGroupRowHandle(int rowHandle) => rowHandle < 0 && rowHandle != int.MinValue;

        public bool IsGroupRowExpanded(int rowHandle) => IsExpanded(At(rowHandle) as CollectionViewGroup);

        public int GetChildRowCount(int rowHandle) => (At(rowHandle) as CollectionViewGroup)?.Items.Count ?? 0;

        public int GetChildRowHandle(int rowHandle, int childIndex) => HandleOf(((CollectionViewGroup)At(rowHandle)).Items[childIndex]);

        public int GetRowLevelByRowHandle(int rowHandle) => Level(At(rowHandle), Top, 0);

        internal override void OnItemsSource()
        {
            rows = ItemsSource == null ? null : new ListCollectionView(ItemsSource as IList ?? ItemsSource.Cast<object>().ToList());
            if (rows != null)
            {
                rows.Filter = o => Columns.OfType<GridColumn>().All(c => c.Passes(o));
            }

            ApplyView();
            View.Grid.ItemsSource = rows;
        }

        internal override void SortChanged(ColumnBase column)
        {
            ApplyView();
        }

        internal void Refilter()
        {
            View.Grid.CommitEdit(DataGridEditingUnit.Row, true);
            rows?.Refresh();
        }

        internal void RaiseUnboundColumnData()
        {
            // The event args carry no row or column, and nothing a handler sets is read back, so
            // an unbound cell stays an empty TextBlock. DevExpress raises this event for each row
            // of an unbound column and shows the value the handler supplies.
            CustomUnboundColumnData?.Invoke(this, new GridColumnDataEventArgs());
        }

        internal object FirstRow(object row)
        {
            for (CollectionViewGroup g = row as CollectionViewGroup; g != null; g = row as CollectionViewGroup)
            {
                row = g.Items.Count > 0 ? g.Items[0] : null;
            }

            return row;
        }

        internal int HandleOf(object row)
        {
            int i = row == null ? -1 : Part(row is CollectionViewGroup).IndexOf(row);
            return i < 0 ? int.MinValue : row is CollectionViewGroup ? -1 - i : i;
        }

        /// <summary>
        /// Groups are collapsed until expanded; the state is kept by group value.
        /// </summary>
        internal bool IsExpanded(CollectionViewGroup group) => group != null && allExpanded != flipped.Contains(group.Name);

        /// <summary>
        /// Groups and sorts the rows by the grouped columns, then sorts them by SortIndex.
        /// </summary>
        private void ApplyView()
        {
            View.Grid.CommitEdit(DataGridEditingUnit.Row, true);
            List<GridColumn> grouped = Columns.OfType<GridColumn>().Where(c => c.IsGrouped).OrderBy(c => c.GroupIndex).ToList();
            List<ColumnBase> sorted = grouped.Concat(Columns.Where(c => c.SortIndex >= 0 && !grouped.Contains(c as GridColumn)).OrderBy(c => c.SortIndex)).ToList();
            if (rows != null)
            {
                using (rows.DeferRefresh())
                {
                    rows.GroupDescriptions.Clear();
                    rows.SortDescriptions.Clear();
                    foreach (GridColumn column in grouped)
                    {
                        rows.GroupDescriptions.Add(new PropertyGroupDescription(column.FieldName));
                    }

                    foreach (ColumnBase column in sorted)
                    {
                        // Every grouped or sorted column is sorted ascending here. In DevExpress,
                        // each column's own sort order sets the direction.
                        rows.SortDescriptions.Add(new SortDescription(column.FieldName, ListSortDirection.Ascending));
                    }
                }
            }

            foreach (ColumnBase column in Columns)
            {
                column.Col.SortDirection = sorted.Contains(column) ? ListSortDirection.Ascending : (ListSortDirection?)null;
            }

            View.GroupPanel.Text = "Grouped by: " + string.Join(", ", grouped.Select(c => c.Head.Content));
        }

        private void SetAllExpanded(bool expanded)
        {
            allExpanded = expanded;
            flipped.Clear();
            Refilter();
        }

        private void OnExpander(RoutedEventArgs e, bool expanded)
        {
            CollectionViewGroup group = (e.OriginalSource as FrameworkElement)?.DataContext as CollectionViewGroup;
            if (group != null && expanded == allExpanded)
            {
                flipped.Remove(group.Name);
            }
            else if (group != null)
            {
                flipped.Add(group.Name);
            }
        }

        private List<object> Flat(bool visibleOnly)
        {
            List<object> list = new List<object>();
            Collect(Top, list, visibleOnly);
            return list;
        }

        private void Collect(IEnumerable items, List<object> list, bool visibleOnly)
        {
            foreach (object item in items)
            {
                list.Add(item);
                CollectionViewGroup g = item as CollectionViewGroup;
                if (g != null && (!visibleOnly || IsExpanded(g)))
                {
                    Collect(g.Items, list, visibleOnly);
                }
            }
        }

        private List<object> Part(bool groups) => Flat(false).Where(o => o is CollectionViewGroup == groups).ToList();

        private object At(int rowHandle)
        {
            List<object> part = Part(rowHandle < 0);
            int i = rowHandle < 0 ? -1 - rowHandle : rowHandle;
            return i < part.Count ? part[i] : null;
        }

        private static int Level(object row, IEnumerable items, int level)
        {
            foreach (object item in items)
            {
                int found = item == row ? level : item is CollectionViewGroup ? Level(row, ((CollectionViewGroup)item).Items, level + 1) : -1;
                if (found >= 0)
                {
                    return found;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// The table view of a GridControl.
    /// </summary>
    public class TableView : DataViewBase
    {
        public static readonly DependencyProperty ShowAutoFilterRowProperty = DependencyProperty.Register("ShowAutoFilterRow",
            typeof(bool), typeof(TableView), new PropertyMetadata(false, (d, e) => ((TableView)d).ShowFilters()));

        public static readonly DependencyProperty ShowGroupPanelProperty = DependencyProperty.Register("ShowGroupPanel",
            typeof(bool), typeof(TableView), new PropertyMetadata(false, (d, e) => ((TableView)d).GroupPanel.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty IsColumnChooserVisibleProperty = DependencyProperty.Register("IsColumnChooserVisible",
            typeof(bool), typeof(TableView), new PropertyMetadata(false, (d, e) => ((TableView)d).ShowColumnChooser()));

        internal readonly TextBlock GroupPanel = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(4) };

        internal readonly WrapPanel ColumnChooser = new WrapPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4) };

        public TableView()
        {
            SetDock(GroupPanel, Dock.Top);
            Children.Insert(0, GroupPanel);
            SetDock(ColumnChooser, Dock.Top);
            Children.Insert(0, ColumnChooser);
            Grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            AllowEditing = true;

            FrameworkElementFactory expander = new FrameworkElementFactory(typeof(Expander));
            expander.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Name"));
            expander.AddHandler(LoadedEvent, new RoutedEventHandler((s, e) => ((Expander)s).IsExpanded = GridOwner.IsExpanded(((Expander)s).DataContext as CollectionViewGroup)));
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            Style style = new Style(typeof(GroupItem));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
            Grid.GroupStyle.Add(new GroupStyle { ContainerStyle = style });
        }

        public event EventHandler<CellValueChangedEventArgs> CellValueChanging;

        public event EventHandler<CellValueChangedEventArgs> CellValueChanged;

        public event EventHandler<ShowingEditorEventArgs> ShowingEditor;

        public bool ShowAutoFilterRow
        {
            get { return (bool)GetValue(ShowAutoFilterRowProperty); }
            set { SetValue(ShowAutoFilterRowProperty, value); }
        }

        public bool ShowGroupPanel
        {
            get { return (bool)GetValue(ShowGroupPanelProperty); }
            set { SetValue(ShowGroupPanelProperty, value); }
        }

        /// <summary>
        /// While true, the columns are listed above the grid, each with a check box that shows or hides it.
        /// </summary>
        public bool IsColumnChooserVisible
        {
            get { return (bool)GetValue(IsColumnChooserVisibleProperty); }
            set { SetValue(IsColumnChooserVisibleProperty, value); }
        }

        public bool AllowEditing { get; set; }

        /// <summary>
        /// Columns without a width share the width of the view.
        /// </summary>
        public bool AutoWidth
        {
            get { return Grid.ColumnWidth.IsStar; }
            set { Grid.ColumnWidth = value ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto; }
        }

        public new GridColumn FocusedColumn => (GridColumn)base.FocusedColumn;

        /// <summary>
        /// The focused data row; on a focused group row its first data row.
        /// </summary>
        public object FocusedRow
        {
            get { return GridOwner.FocusedGroup != null ? GridOwner.FirstRow(GridOwner.FocusedGroup) : Grid.SelectedItem; }
            set
            {
                GridOwner.FocusedGroup = null;
                Grid.SelectedItem = value;
            }
        }

        public int FocusedRowHandle => GridOwner.HandleOf(GridOwner.FocusedGroup ?? Grid.SelectedItem);

        private GridControl GridOwner => (GridControl)Owner;

        public void BestFitColumns()
        {
            foreach (GridColumn column in AutoWidth ? Enumerable.Empty<ColumnBase>() : GridOwner.Columns)
            {
                // AllowBestFit and BestFitMode are ignored here, so every column is resized.
                // DevExpress leaves out a column whose AllowBestFit is False.
                column.Col.Width = column.BestFitArea == BestFitArea.Header ? DataGridLength.SizeToHeader : DataGridLength.Auto;
            }
        }

        public void HideEditor()
        {
            Grid.CancelEdit(DataGridEditingUnit.Cell);
        }

        internal override void FocusRow(object item, CollectionViewGroup group)
        {
            base.FocusRow(item, group);
            GridOwner.FocusedGroup = group;
        }

        internal override void OnFocusedRowChanged()
        {
            if (Grid.SelectedItem != null)
            {
                GridOwner.FocusedGroup = null;
            }
        }

        internal override bool Editable(ColumnBase column) => AllowEditing && ((GridColumn)column).AllowEditing && !((GridColumn)column).ReadOnly;

        internal override bool RaiseShowingEditor()
        {
            ShowingEditorEventArgs e = new ShowingEditorEventArgs();
            ShowingEditor?.Invoke(this, e);
            return e.Cancel;
        }

        internal override void RaiseCellValue(bool changed, object oldValue, object value)
        {
            (changed ? CellValueChanged : CellValueChanging)?.Invoke(this, new CellValueChangedEventArgs(value, oldValue));
        }

        private void ShowColumnChooser()
        {
            ColumnChooser.Children.Clear();
            if (IsColumnChooserVisible)
            {
                foreach (ColumnBase column in Owner?.Columns ?? Enumerable.Empty<ColumnBase>())
                {
                    CheckBox box = new CheckBox { Content = column.Header ?? column.FieldName, IsChecked = column.Visible, Margin = new Thickness(0, 0, 8, 0) };
                    box.Click += (s, e) => column.Visible = box.IsChecked == true;
                    ColumnChooser.Children.Add(box);
                }
            }

            ColumnChooser.Visibility = IsColumnChooserVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowFilters()
        {
            foreach (GridColumn column in Owner?.Columns ?? Enumerable.Empty<ColumnBase>())
            {
                column.Filter.Visibility = ShowAutoFilterRow ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// A column of a GridControl; its header holds the auto filter box.
    /// </summary>
    public class GridColumn : ColumnBase
    {
        internal readonly TextBox Filter = new TextBox { Visibility = Visibility.Collapsed };

        public GridColumn()
        {
            Col.Header = new StackPanel { Children = { Head, Filter } };
            Filter.TextChanged += (s, e) => ((GridControl)Owner)?.Refilter();
            AllowEditing = true;
            GroupIndex = -1;
        }

        public DataTemplate CellTemplate { get; set; }

        public bool AllowEditing { get; set; }

        public bool ReadOnly
        {
            get { return Col.IsReadOnly; }
            set { Col.IsReadOnly = value; }
        }

        public UnboundColumnType UnboundType { get; set; }

        public DefaultBoolean AllowBestFit { get; set; }

        public BestFitArea BestFitArea { get; set; }

        public BestFitMode BestFitMode { get; set; }

        public int GroupIndex { get; internal set; }

        public bool IsGrouped => GroupIndex >= 0;

        /// <summary>
        /// True when the row's value contains the filter text, or no filter is set.
        /// </summary>
        internal bool Passes(object row)
        {
            object value = DataControlBase.Value(row, FieldName);
            return Filter.Text.Length == 0 || value != null && value.ToString().IndexOf(Filter.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
