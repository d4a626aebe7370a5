/*
 * Sets up the MvvmLight container: the service locator is pointed at SimpleIoc's default instance,
 * the design-time or runtime IUsbhInlineService is registered depending on whether the designer is
 * running, and the wizard view model is registered so InlineWizardVM can resolve it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using Peldenor.UsbhInlineCalibrationWizard.Services;

namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
    #region ViewModelLocator
    public class ViewModelLocator
    {
        #region Constructors
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            if (ViewModelBase.IsInDesignModeStatic)
            {
                SimpleIoc.Default.Register<IUsbhInlineService, Peldenor.UsbhInlineCalibrationWizard.Services.Design.UsbhInlineService>();
            }
            else
            {
                SimpleIoc.Default.Register<IUsbhInlineService, UsbhInlineService>();
            }

            SimpleIoc.Default.Register<InlineWizardViewModel>();
        }
        #endregion

        #region Properties
        public InlineWizardViewModel InlineWizardVM
        {
            get
            {
                // SimpleIoc returns one cached instance for the default key, so every binding
                // shares the same wizard.
                return ServiceLocator.Current.GetInstance<InlineWizardViewModel>();
            }
        }
        #endregion
    }
    #endregion
}
