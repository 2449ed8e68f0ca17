/*
 * Window that lists, as check boxes, each non-core catalogue product whose short name isn't yet in
 * CurrentProducts, each box carrying its ProductInfo in Tag. On Install, every ticked product is
 * recorded in CurrentProducts and in the statistics list. Its download and its install step are
 * then inserted into the manager's pending actions. Cancel closes the window without changes. The
 * manager's Data must hold a bool under CoreInstalled, or the cast throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obvilix.Setup.Actions;

namespace Obvilix.Setup
{
    /// <summary>
    /// Offers the catalogue's loadins that this run doesn't install yet, and adds the ticked ones
    /// to the running queue.
    /// </summary>
    public partial class InstallAdditionalProd : System.Windows.Window
    {
        private ActionManager _Manager;
        private ProductInfoManager _ProductInfoManager;
        private List<KeyValuePair<string, string>> _DeskMetricsData;

        public InstallAdditionalProd(ActionManager manager, ProductInfoManager productInfoManager, List<KeyValuePair<string, string>> deskMetricsData)
        {
            InitializeComponent();
            _Manager = manager;
            _ProductInfoManager = productInfoManager;
            _DeskMetricsData = deskMetricsData;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            additional_title.Text = Localize.GetString("install_additional_products_link");
            tb_select.Text = Localize.GetString("install_additional_products_text");
            btnInstall.Content = Localize.GetString("button_install");
            btnCancel.Content = Localize.GetString("button_cancel");

            foreach (ProductInfo product in _ProductInfoManager.AllProductsInfo.Values)
            {
                if (!product.IsCore && !_ProductInfoManager.CurrentProducts.Contains(product.ShortName))
                    ProductList.Children.Add(new CheckBox { Content = product.Name, Tag = product });
            }
        }

        /// <summary>
        /// Each ticked product is downloaded first in the queue, and its install step follows the
        /// downloads, chosen as SearchProductsAction chooses it.
        /// </summary>
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            // When the core is missing, a single MoveFileAction gathers all the ticked products,
            // so there is one move step however many are chosen.
            MoveFileAction mover = null;
            foreach (CheckBox box in ProductList.Children.OfType<CheckBox>().Where(b => b.IsChecked == true))
            {
                ProductInfo product = (ProductInfo)box.Tag;
                // Recording the short name keeps the product out of the list the next time this
                // window opens.
                _ProductInfoManager.CurrentProducts.Add(product.ShortName);
                _DeskMetricsData.Add(new KeyValuePair<string, string>("Additional Downloads", product.Name));
                _Manager.Insert(0, new DownloadAction(_Manager, product));

                InstallerAction installAction;
                if ((bool)_Manager.Data["CoreInstalled"])
                {
                    installAction = new InstallAction(_Manager, product);
                }
                else if (mover == null)
                {
                    mover = new MoveFileAction(_Manager, product);
                    installAction = mover;
                }
                else
                {
                    mover.AppendFilesToBeMoved(product);
                    continue;
                }
                // Example with the core missing, X then Y ticked and pending [R]. X gives [D_X,
                // M(X), R], and Y gives [D_Y, D_X, M(X,Y), R], so the mover stays after both
                // downloads. With the core installed the result is [D_Y, D_X, I_Y, I_X, R].
                int afterDownloads = _Manager.Pending.TakeWhile(a => a is DownloadAction).Count();
                _Manager.Insert(afterDownloads, installAction);
            }
            this.Close();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
