// Stands in for the DevExpress WPF grid: TreeListControl, TreeListView and TreeListColumn over WPF's
// DataGrid; the rows of ItemsSource form a tree by KeyFieldName and ParentFieldName.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Data;
using DevExpress.Xpf.Grid.TreeList;

namespace DevExpress.Xpf.Grid
{
    /// <summary>
    /// A tree of rows; each node shows a +/- button in its row header, indented by its level.
    /// </summary>
    public class TreeListControl : DataControlBase
    {
        private static readonly IComparer<object> Order = Comparer<object>.Create((a, b) => a is IComparable && b != null && a.GetType() == b.GetType()
            ? ((IComparable)a).CompareTo(b) : string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCulture));

        private Dictionary<object, TreeListNode> nodes = new Dictionary<object, TreeListNode>();
        private INotifyCollectionChanged watched;
        private string sortField;
        private bool sortDescending;

        public TreeListControl()
        {
            View = new TreeListView();
            Loaded += (s, e) => RefreshData();
        }

        public TreeListView View
        {
            get { return (TreeListView)Child; }
            set { SetView(value); }
        }

        internal override string Prefix => "Content.";

        /// <summary>
        /// Builds the tree again from ItemsSource; expanded nodes and the focused node are kept.
        /// </summary>
        public void RefreshData()
        {
            Dictionary<object, TreeListNode> old = nodes;
            Dictionary<object, TreeListNode> byKey = new Dictionary<object, TreeListNode>();
            List<TreeListNode> roots = new List<TreeListNode>();
            nodes = new Dictionary<object, TreeListNode>();
            foreach (object row in ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                TreeListNode node;
                if (!old.TryGetValue(row, out node))
                {
                    node = new TreeListNode(row);
                }

                node.Children.Clear();
                nodes[row] = node;
                object key = Value(row, View.KeyFieldName);
                if (key != null && !byKey.ContainsKey(key))
                {
                    byKey[key] = node;
                }
            }

            foreach (TreeListNode node in nodes.Values)
            {
                TreeListNode parent;
                object key = Value(node.Content, View.ParentFieldName);
                if (key != null && byKey.TryGetValue(key, out parent) && parent != node)
                {
                    parent.Children.Add(node);
                }
                else
                {
                    roots.Add(node);
                }
            }

            List<TreeListNode> rows = new List<TreeListNode>();
            AddRows(roots, 0, rows);
            DataGrid grid = View.Grid;
            TreeListNode focused = View.FocusedNode;
            DataGridColumn column = grid.CurrentCell.Column;
            View.Quiet = true;
            grid.ItemsSource = rows;
            if (focused != null && rows.Contains(focused))
            {
                grid.SelectedItem = focused;
                if (column != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(focused, column);
                }
            }

            View.Quiet = false;
            foreach (ColumnBase c in Columns)
            {
                c.Col.SortDirection = c.FieldName != sortField ? (ListSortDirection?)null : sortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
        }

        public void SortBy(string fieldName)
        {
            sortField = fieldName;
            sortDescending = false;
            RefreshData();
        }

        internal override object RowOf(object item) => (item as TreeListNode)?.Content;

        internal override void OnItemsSource()
        {
            if (watched != null)
            {
                watched.CollectionChanged -= OnCollectionChanged;
            }

            watched = ItemsSource as INotifyCollectionChanged;
            if (watched != null)
            {
                watched.CollectionChanged += OnCollectionChanged;
            }

            RefreshData();
        }

        internal override void SortChanged(ColumnBase column)
        {
            if (column.SortIndex >= 0)
            {
                SortBy(column.FieldName);
            }
        }

        /// <summary>
        /// A click on a column header sorts by it, a second click reverses the order.
        /// </summary>
        internal void SortByHeader(ColumnBase column)
        {
            sortDescending = sortField == column.FieldName && !sortDescending;
            sortField = column.FieldName;
            RefreshData();
        }

        internal void SetAllExpanded(bool expanded)
        {
            foreach (TreeListNode node in nodes.Values)
            {
                node.IsExpanded = expanded;
            }

            RefreshData();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshData();
        }

        private void AddRows(IEnumerable<TreeListNode> level, int depth, List<TreeListNode> rows)
        {
            if (sortField != null)
            {
                level = sortDescending ? level.OrderByDescending(n => Value(n.Content, sortField), Order) : level.OrderBy(n => Value(n.Content, sortField), Order);
            }

            foreach (TreeListNode node in level)
            {
                node.Level = depth;
                rows.Add(node);
                if (node.IsExpanded)
                {
                    AddRows(node.Children, depth + 1, rows);
                }
            }
        }
    }

    /// <summary>
    /// The view of a TreeListControl.
    /// </summary>
    public class TreeListView : DataViewBase
    {
        public TreeListView()
        {
            Grid.Sorting += (s, e) =>
            {
                e.Handled = true;
                Tree.SortByHeader(((CellColumn)e.Column).Column);
            };
            Grid.LoadingRow += (s, e) =>
            {
                TreeListNode node = (TreeListNode)e.Row.Item;
                Button button = new Button
                {
                    Content = node.IsExpanded ? "-" : "+",
                    Width = 16,
                    Margin = new Thickness(node.Level * 12, 0, 0, 0),
                    Visibility = node.Children.Count > 0 ? Visibility.Visible : Visibility.Hidden
                };
                button.Click += (o, a) =>
                {
                    node.IsExpanded = !node.IsExpanded;
                    Tree.RefreshData();
                };
                e.Row.Header = button;
            };
        }

        public event EventHandler<TreeListCellValueChangedEventArgs> CellValueChanging;

        public event EventHandler<TreeListCellValueChangedEventArgs> CellValueChanged;

        public event EventHandler<TreeListShowingEditorEventArgs> ShowingEditor;

        public event EventHandler<FocusedRowChangedEventArgs> FocusedRowChanged;

        public string KeyFieldName { get; set; }

        public string ParentFieldName { get; set; }

        public TreeListNode FocusedNode => Grid.SelectedItem as TreeListNode;

        private TreeListControl Tree => (TreeListControl)Owner;

        public void ExpandAllNodes()
        {
            Tree.SetAllExpanded(true);
        }

        public void CollapseAllNodes()
        {
            Tree.SetAllExpanded(false);
        }

        internal override void OnFocusedRowChanged()
        {
            FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs());
        }

        internal override bool RaiseShowingEditor()
        {
            TreeListShowingEditorEventArgs e = new TreeListShowingEditorEventArgs();
            ShowingEditor?.Invoke(this, e);
            return e.Cancel;
        }

        internal override void RaiseCellValue(bool changed, object oldValue, object value)
        {
            (changed ? CellValueChanged : CellValueChanging)?.Invoke(this, new TreeListCellValueChangedEventArgs(value, oldValue));
        }
    }

    /// <summary>
    /// A column of a TreeListControl.
    /// </summary>
    public class TreeListColumn : ColumnBase
    {
        private FixedStyle fixedStyle;

        /// <summary>
        /// SortOrder is only stored in this stub and never sorts the tree; sorting comes only from
        /// SortIndex, SortBy or a header click. In DevExpress, setting a column's SortOrder sorts
        /// the nodes by that column.
        /// </summary>
        public ColumnSortOrder SortOrder { get; set; }

        /// <summary>
        /// Left keeps the column in view while the others scroll; fixed columns come first.
        /// </summary>
        public FixedStyle Fixed
        {
            get { return fixedStyle; }
            set
            {
                fixedStyle = value;
                if (Owner != null)
                {
                    Owner.ViewBase.Grid.FrozenColumnCount = Owner.Columns.OfType<TreeListColumn>().Count(c => c.Fixed == FixedStyle.Left);
                }
            }
        }
    }

    /// <summary>
    /// A row of the tree.
    /// </summary>
    public class TreeListNode
    {
        internal readonly List<TreeListNode> Children = new List<TreeListNode>();
        internal int Level;
        internal bool IsExpanded;

        internal TreeListNode(object content)
        {
            Content = content;
        }

        public object Content { get; private set; }
    }
}
