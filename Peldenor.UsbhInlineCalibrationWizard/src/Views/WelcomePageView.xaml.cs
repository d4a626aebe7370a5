using System.Windows;
using System.Windows.Controls;

namespace Peldenor.UsbhInlineCalibrationWizard.Views
{
    /// <summary>
    /// Interaction logic for WelcomePageView.xaml
    /// </summary>
    public partial class WelcomePageView : UserControl
    {
        #region Constructors

        /// <summary>
        /// Code-behind only; the view binds to WelcomePageViewModel through its XAML.
        /// </summary>
        public WelcomePageView()
        {
            this.InitializeComponent();
        }

        #endregion
    } // end of class
} // end of namespace
