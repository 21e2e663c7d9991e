using System.Collections.ObjectModel;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.XMLDataProvider
{
    /// <summary>
    /// Row of the Products tab: one product of the selected installation set. All rows live in
    /// the shared static Table.
    /// </summary>
    public class ProductViewModel
    {
        private static readonly ObservableCollection<ProductViewModel> table = new ObservableCollection<ProductViewModel>();

        private ProductViewModel(IProduct product)
        {
            this.DisplayName = product.DisplayName;
            this.Version = product.Version;
        }

        public static ObservableCollection<ProductViewModel> Table
        {
            get { return table; }
        }

        public string DisplayName { get; private set; }

        public string Version { get; private set; }

        /// <summary>
        /// Fills the table with the products of the installation set.
        /// </summary>
        internal static void ReInit(InstallationSetInfo installationSetInfo)
        {
            Clear();
            foreach (IProduct product in installationSetInfo.InstallationSet.Products)
            {
                table.Add(new ProductViewModel(product));
            }
        }

        internal static void Clear()
        {
            table.Clear();
        }
    }
}
