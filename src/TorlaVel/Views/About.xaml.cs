/*
 * Shows the version text by using an AboutViewModel as the window's data context.
 */
using System.Windows;

namespace TorlaVel
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            DataContext = new AboutViewModel();
        }
    }
}
