/*
 * Code-behind for a top-level window whose constructor only builds the content declared in its
 * XAML; it holds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
	/// <summary>
	/// Interaction logic for FirmwareUpdaterWindow.xaml
	/// </summary>
	public partial class FirmwareUpdaterWindow : Window
	{
		public FirmwareUpdaterWindow()
		{
            this.InitializeComponent();
        }
	}
}
