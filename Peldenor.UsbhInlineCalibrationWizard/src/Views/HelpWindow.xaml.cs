using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Peldenor.UsbhInlineCalibrationWizard.Views
{
	/// <summary>
	/// Interaction logic for HelpWindow.xaml
	/// </summary>
	public partial class HelpWindow : Window
	{
		/// <summary>
		/// Code-behind only; the window's content and behaviour are defined in its XAML.
		/// </summary>
		public HelpWindow()
		{
			this.InitializeComponent();
		}
	}
}
