using System.Windows.Controls;

namespace Obvilix.Setup
{
    /// <summary>
    /// Interaction logic for BusyAnimation.xaml
    /// </summary>
    public partial class BusyAnimation : UserControl
    {
        public BusyAnimation()
        {
            InitializeComponent();
        }
    }
}
