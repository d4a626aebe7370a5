using System.Windows.Controls;

namespace Peldenor.UsbhInlineCalibrationWizard.Views
{
	/// <summary>
	/// Interaction logic for ProgramPageView.xaml
	/// </summary>
	public partial class ProgramPageView : UserControl
	{
		/// <summary>
		/// Code-behind only; the view is defined in its XAML.
		/// </summary>
		public ProgramPageView()
		{
			this.InitializeComponent();
		}
	}
}
