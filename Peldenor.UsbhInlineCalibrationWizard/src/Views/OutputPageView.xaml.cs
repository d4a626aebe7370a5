using System.Windows.Controls;

namespace Peldenor.UsbhInlineCalibrationWizard.Views
{
	/// <summary>
	/// Interaction logic for OutputPageView.xaml
	/// </summary>
	public partial class OutputPageView : UserControl
	{
		/// <summary>
		/// Code-behind only; the view is defined in its XAML.
		/// </summary>
		public OutputPageView()
		{
			this.InitializeComponent();
		}
	}
}
