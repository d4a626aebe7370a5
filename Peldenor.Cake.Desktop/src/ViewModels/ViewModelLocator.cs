/*
 * Sets up the application's dependency container and exposes its view models as properties for
 * XAML bindings. The static constructor points ServiceLocator at SimpleIoc.Default and registers
 * services and view models before any property is read. Each property then resolves its type from
 * that container. Because of this, code elsewhere that calls ServiceLocator.Current.GetInstance,
 * such as the PX409 view model, gets the same instances that the bindings use.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using Peldenor.Cake.Sensors;

namespace Peldenor.Cake.Desktop.ViewModels
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        static ViewModelLocator()
        {
            // This has to come first, because every GetInstance call in the application goes
            // through this provider.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // In the designer, ISensorManager resolves to the Design implementation; at runtime it
            // resolves to UsbSensorManager.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                SimpleIoc.Default.Register<ISensorManager, Design.SensorManager>();
            }
            else
            {
                SimpleIoc.Default.Register<ChannelManager>();
                SimpleIoc.Default.Register<ISensorManager, UsbSensorManager>();
            }
            
            SimpleIoc.Default.Register<ChannelManager>();
            // Registering only records the type; SimpleIoc creates an instance on the first
            // GetInstance and returns that same instance afterwards.
            SimpleIoc.Default.Register<DetectedSensorsViewModel>();
            SimpleIoc.Default.Register<ChannelGridViewModel>();
            SimpleIoc.Default.Register<ChannelLoggingViewModel>();
            SimpleIoc.Default.Register<ChannelConfigurationViewModel>();
            SimpleIoc.Default.Register<AboutDialogViewModel>();
            SimpleIoc.Default.Register<ChannelChartViewModel>();
            SimpleIoc.Default.Register<FirmwareUpdaterViewModel>();
        }

        public DetectedSensorsViewModel DetectedSensorsVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DetectedSensorsViewModel>();
            }
        }

        public ChannelGridViewModel ChannelGridVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ChannelGridViewModel>();
            }
        }

        public ChannelLoggingViewModel ChannelLoggingVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ChannelLoggingViewModel>();
            }
        }

        public ChannelConfigurationViewModel ChannelConfigurationVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ChannelConfigurationViewModel>();
            }
        }

        public AboutDialogViewModel AboutDialogVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<AboutDialogViewModel>();
            }
        }

        public ChannelChartViewModel ChannelChartVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ChannelChartViewModel>();
            }
        }

        public FirmwareUpdaterViewModel FirmwareUpdaterVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<FirmwareUpdaterViewModel>();
            }
        }
    }
}
