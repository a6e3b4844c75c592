/*
 * Content of the welcome balloon that App shows from the tray icon at startup; it only loads its
 * XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TorlaVel
{
    /// <summary>
    /// Interaction logic for WelcomePopup.xaml
    /// </summary>
    public partial class WelcomePopup : UserControl
    {
        public WelcomePopup()
        {
            InitializeComponent();
        }
    }
}
