/*
 * Dialog telling the user that the core is already installed, with an offer to open its console.
 * Window_Loaded fills every text from localized strings. The console button runs
 * RunCoreConsoleAction synchronously on the UI thread and then closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using Obvilix.Setup.Actions;

namespace Obvilix.Setup
{
    /// <summary>
    /// Shown instead of the setup when the Obvilix Core is already installed.
    /// </summary>
    public partial class CoreUpgradeNotifDlg : System.Windows.Window
    {
        private ActionManager _Manager;
        private Dictionary<string, ProductInfo> _Products;

        public CoreUpgradeNotifDlg(ActionManager manager, Dictionary<string, ProductInfo> products)
        {
            InitializeComponent();
            _Manager = manager;
            _Products = products;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            notify_title.Text = Localize.GetString("upgrade_notify_Title");
            // The products dictionary must contain the key FCC, or loading the window throws
            // KeyNotFoundException.
            tb_notify.Text = Localize.GetString("upgrade_notify_text", _Products["FCC"].Name);
            btnConsole.Content = Localize.GetString("upgrade_notify_launch_console");
            btnClose.Content = Localize.GetString("button_close");
        }

        private void btnConsole_Click(object sender, RoutedEventArgs e)
        {
            new RunCoreConsoleAction(_Manager).Execute();
            this.Close();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging the rectangle with the left button held.
            this.DragMove();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
