using System.Windows.Controls;

namespace Peldenor.UsbhInlineCalibrationWizard.Views
{
	/// <summary>
	/// Interaction logic for ScalePageView.xaml
	/// </summary>
	public partial class ScalePageView : UserControl
	{
		/// <summary>
		/// Code-behind only; the view is defined in its XAML.
		/// </summary>
		public ScalePageView()
		{
			this.InitializeComponent();
		}
	}
}
