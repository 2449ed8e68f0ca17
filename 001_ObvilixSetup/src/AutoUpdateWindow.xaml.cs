/*
 * Shows the auto-updater's progress window, which is bound to the updater and closes itself once
 * the update has been launched.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Obvilix.Setup.Utilities;

namespace Obvilix.Setup
{
    /// <summary>
    /// Interaction logic for AutoUpdateWindow.xaml
    /// </summary>
    public partial class AutoUpdateWindow : Window
    {
        public AutoUpdateWindow()
        {
            InitializeComponent();
        }

        public AutoUpdateWindow(AutoUpdater updater)
        {
            // DataContext is set before InitializeComponent, so the XAML bindings already resolve
            // against the updater when they load.
            DataContext = updater;
            InitializeComponent();

            Title = Process.GetCurrentProcess().ProcessName;
            btnClose.Content = Localize.GetString("button_close");
            // Dispatcher.Invoke runs Close on the window's UI thread, which allows the updater to
            // raise this event from any thread.
            updater.OnUpdateLaunched += () => Dispatcher.Invoke(new Action(Close));
        }

        private void Rectangle_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            this.DragMove();
        }

        private void Button_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }
    }
}
