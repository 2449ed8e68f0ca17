/*
 * Plain dialog: Window_Loaded fills its title, text and button from localized strings. Dragging
 * the rectangle moves the window, and the button closes it.
 */
using System.Windows;

namespace Obvilix.Setup
{
    /// <summary>
    /// Says what the anonymous statistics hold.
    /// </summary>
    public partial class Installation_usage_info : System.Windows.Window
    {
        public Installation_usage_info()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            usage_title.Text = Localize.GetString("usage_info_title");
            tb_usage.Text = Localize.GetString("usage_info_text");
            btnClose.Content = Localize.GetString("button_close");
        }

        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove must run while the left button is down, which this handler's event ensures.
            this.DragMove();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
