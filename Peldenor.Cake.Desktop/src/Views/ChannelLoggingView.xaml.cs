/*
 * Code-behind for a user control whose constructor only builds the content declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
	/// <summary>
	/// Interaction logic for ChannelLoggingView.xaml
	/// </summary>
	public partial class ChannelLoggingView : UserControl
	{
		public ChannelLoggingView()
		{
			this.InitializeComponent();
		}
	}
}
