/*
 * Wraps one channel alarm for binding, exposing the alarm's stored color text as a WPF color and a
 * command that edits it in a Windows Forms color dialog. Color is parsed from the alarm's text on
 * every read and written back as text on every set, so the alarm model is the only place the color
 * is kept.
 */
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Desktop.Properties;

namespace Peldenor.Cake.Desktop.ViewModels
{
    public partial class ChannelConfigurationViewModel
    {
        public partial class ChannelConfigurationItemViewModel : ViewModelBase
        {
            public class AlarmViewModel : ViewModelBase
            {
                private ChannelAlarm alarm;

                public AlarmViewModel(ChannelAlarm alarm)
                {
                    this.alarm = alarm;
                    this.SelectAlarmColorCommand = new RelayCommand(SelectAlarmColorCommand_Executed);
                }

                public ChannelAlarm Alarm
                {
                    get { return alarm; }
                }

                public Color Color
                {
                    // A named color such as "Red" and a hex form such as "#FFFF0000" both parse
                    // here.
                    get { return (Color)ColorConverter.ConvertFromString(this.Alarm.ColorDescription); }
                    set
                    {
                        // Color.ToString gives the #AARRGGBB form, so red set here is stored as
                        // "#FFFF0000", not as "Red".
                        this.Alarm.ColorDescription = value.ToString();
                        RaisePropertyChanged(() => this.Color);
                    }
                }

                public ICommand SelectAlarmColorCommand { get; private set; }

                private void SelectAlarmColorCommand_Executed()
                {
                    var colDlog = new ColorDialog();
                    // The WPF and Windows Forms color types differ, so the channels are copied one
                    // by one in each direction.
                    colDlog.Color = System.Drawing.Color.FromArgb(this.Color.A, this.Color.R, this.Color.G, this.Color.B);
                    colDlog.FullOpen = true;
                    colDlog.SolidColorOnly = true;
                    colDlog.CustomColors = Settings.Default.AlarmCustomColors;
                    if (colDlog.ShowDialog(System.Windows.Application.Current.MainWindow) == DialogResult.OK)
                    {
                        this.Color = System.Windows.Media.Color.FromArgb(colDlog.Color.A, colDlog.Color.R, colDlog.Color.G, colDlog.Color.B);
                        // The custom colors are kept only when the dialog closes with OK.
                        Settings.Default.AlarmCustomColors = colDlog.CustomColors;
                    }
                }
            }
        }
    }
}
