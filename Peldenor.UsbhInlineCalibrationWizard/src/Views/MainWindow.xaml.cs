using System.Windows;

namespace Peldenor.UsbhInlineCalibrationWizard.Views
{
	/// <summary>
	///   Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
		: Window
	{
		/// <summary>
		/// Code-behind only; the layout and bindings are defined in its XAML.
		/// </summary>
		public MainWindow()
		{
			this.InitializeComponent();
		}
	}
}
