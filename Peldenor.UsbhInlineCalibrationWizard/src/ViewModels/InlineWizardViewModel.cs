/*
 * Runs a four-page wizard in which InlineWizardViewModel keeps an ordered collection of page view
 * models and an index into it, and its Next, Back and Cancel commands move that index. Each move
 * hands the selected sensor and its configuration from the page being left to the page being
 * entered, so values entered earlier reach later pages. Each page derives from
 * WizardPageViewModelBase, which supplies shared bindable state (name, button labels, busy and
 * current-page flags) and the validity check that Next consults. Before entering the program page,
 * the stored sensor configuration is read through the inline service and compared with the edited
 * values, and any difference needs confirmation. On the last page, Next shuts the application down
 * and Cancel restarts at the first page.
 */
using GalaSoft.MvvmLight;
using Peldenor.UsbhInlineCalibrationWizard.Services;
using Peldenor.UsbhInlineCalibrationWizard.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using GalaSoft.MvvmLight.Command;

namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
  public class InlineWizardViewModel : ViewModelBase
  {
    #region Local vars

    /// <summary>
    /// Passed to the welcome, output and program pages and to each help window, and used here to
    /// read the stored configuration. It is not checked for null.
    /// </summary>
    private IUsbhInlineService inlineService;
    /// <summary>
    /// Index into WizardPages. It starts at 0, and because CurrentPage indexes the collection
    /// directly, it must stay between 0 and Count - 1.
    /// </summary>
    private int currentPageIndex;

    private RelayCommand showHelpCommand;
    private RelayCommand cancelCommand;
    private RelayCommand moveNextPageCommand;
    private RelayCommand movePreviousPageCommand;

    #endregion Local vars

    #region Constructors

    public InlineWizardViewModel(IUsbhInlineService inlineService)
    {
      this.inlineService = inlineService;
      // Pages are built in the constructor so CurrentPage can be read as soon as a view binds.
      InitializePages();
    }

    #endregion Constructors

    #region Dependency Properties

    public string BrandTagLine
    {
      get { return Resources.Strings.BrandTagLine; }
    }

    public string Title
    {
      get
      {
        // For example, a current page whose DisplayName is "Scale" yields "Scale - " followed by
        // the application title.
        return (CurrentPage != null) ? 
          string.Format("{0} - " + Resources.Strings.AppTitle, CurrentPage.DisplayName) :
          Resources.Strings.AppTitle;
      }
    }

    public ObservableCollection<WizardPageViewModelBase> WizardPages { get; private set; }

    public int CurrentPageIndex
    {
      get
      {
        return currentPageIndex;
      }

      // Private, so only the navigation commands change the page.
      private set
      {
        if (Set(() => CurrentPageIndex, ref currentPageIndex, value))
        {
          // CurrentPage and Title are computed from the index, so bindings to them are notified
          // only when the index really changes.
          RaisePropertyChanged(() => CurrentPage);
          RaisePropertyChanged(() => Title);
        }
      }
    }

    public WizardPageViewModelBase CurrentPage
    {
      get
      {
        // Indexing throws if the index is outside the collection rather than returning null.
        return WizardPages[currentPageIndex];
      }
    }

    #endregion Dependency Properties

    #region Commands

    public RelayCommand ShowHelpCommand
    {
      get
      {
        // Each execution creates a new help window and view model sharing this service. ShowDialog
        // blocks until the window, owned by the main window, is closed.
        return showHelpCommand ?? (showHelpCommand = new RelayCommand(() =>
          {
            HelpWindow helpWindow = new HelpWindow();
            HelpViewModel viewModel = new HelpViewModel(this.inlineService);
            helpWindow.DataContext = viewModel;
            helpWindow.Owner = Application.Current.MainWindow;
            helpWindow.ShowDialog();
          }));
      }
    }

    public RelayCommand CancelCommand
    {
      get
      {
        // Commands are created once on first access, and their CanExecute delegates gate the bound
        // buttons.
        return cancelCommand ??
          (cancelCommand = new RelayCommand(ExecuteCancelCommand, CanExecuteCancelCommand));
      }
    }

    public RelayCommand MoveNextPageCommand
    {
      get
      {
        return moveNextPageCommand ??
            (moveNextPageCommand = new RelayCommand(ExecuteMoveNextPageCommand, CanExecuteMoveNextPageCommand));
      }
    }

    public RelayCommand MovePreviousPageCommand
    {
      get
      {
        return movePreviousPageCommand ??
            (movePreviousPageCommand = new RelayCommand(ExecuteMovePreviousPageCommand, CanExecuteMovePreviousPageCommand));
      }
    }

    private bool CanExecuteCancelCommand()
    {
      // Cancel is disabled while the current page reports it is busy.
      return CurrentPage == null || CurrentPage.IsBusy == false;
    }

    private void ExecuteCancelCommand()
    {
      if (CanExecuteCancelCommand())
      {
        // With four pages, only index 3 satisfies 3 + 1 >= 4, so on the last page Cancel acts as
        // "set up another sensor".
        if (CurrentPageIndex + 1 >= WizardPages.Count)
        {
          // This is the cancel button wanting us to click "Yes" to another sensor.
          WizardPageViewModelBase lastPage = CurrentPage;
          lastPage.IsCurrentPage = false;

          // Returns to the welcome page and clears its sensor choice so a new sensor must be
          // picked. Its SensorConfiguration is left as it was.
          CurrentPageIndex = 0;
          CurrentPage.SelectedInlineSensor = null;
          CurrentPage.IsCurrentPage = true;
        }
        else
        {
          // This is a regular cancel button command.
          Application.Current.Shutdown();
        }
      }
    }

    private bool CanExecuteMoveNextPageCommand()
    {
      // IsValid returns true in the base class unless a page overrides it, so busy state is often
      // the only gate.
      return CurrentPage != null &&
             CurrentPage.IsValid() &&
             CurrentPage.IsBusy == false;
    }

    private void ExecuteMoveNextPageCommand()
    {
      if (CanExecuteMoveNextPageCommand())
      {
        int oldCurrentIndex = CurrentPageIndex;
        int newCurrentIndex = CurrentPageIndex + 1;
        // From the last page, Next exits the application instead of advancing.
        if (newCurrentIndex >= WizardPages.Count)
        {
          Application.Current.Shutdown();
          return;
        }

        WizardPageViewModelBase oldPage = CurrentPage;
        // The old page is cleared before the index changes so that only one page carries the
        // current flag at a time.
        oldPage.IsCurrentPage = false;
        
        CurrentPageIndex = newCurrentIndex;
        
        // Moving off the Output page to the Program page.
        // We need to ask if they are sure since it's going to destroy what might be existing output information on the device.        
        if (CurrentPage is ProgramPageViewModel)
        {
          List<string> messages = new List<string>();
          messages.Add(Resources.Strings.OverwriteSensorWarning);

          // Check for scale changes
          bool changesFound = false;
          // Reads what is stored for the sensor chosen on the page being left, so that edited
          // scale and output values can be compared with it.
          InlineSensorConfiguration oldSensorConfig = this.inlineService.ReadInlineSensorConfiguration(oldPage.SelectedInlineSensor);
          if (oldPage.SensorConfiguration.UserSensorLowScale != oldSensorConfig.UserSensorLowScale ||
              oldPage.SensorConfiguration.UserSensorHighScale != oldSensorConfig.UserSensorHighScale)
          {
            messages.Add(Resources.Strings.OverwriteRangeData);
            changesFound = true;
          }

          // Check for output changes
          if (oldPage.SensorConfiguration.UserSensorLowOutputCounts != oldSensorConfig.UserSensorLowOutputCounts ||
              oldPage.SensorConfiguration.UserSensorHighOutputCounts != oldSensorConfig.UserSensorHighOutputCounts ||
              oldPage.SensorConfiguration.UserSensorLowOutputScaleValue != oldSensorConfig.UserSensorLowOutputScaleValue ||
              oldPage.SensorConfiguration.UserSensorHighOutputScaleValue != oldSensorConfig.UserSensorHighOutputScaleValue)
          {
            messages.Add(Resources.Strings.OverwriteCalibrationData);
            changesFound = true;
          }

          if (changesFound)
          {
            // Scale or Output changes have been entered, display the warning.
            MessageBoxResult messageResponse = MessageBox.Show(Application.Current.MainWindow, string.Join(Environment.NewLine, messages),
              Resources.Strings.OverwriteSensorCaption,
              MessageBoxButton.OKCancel,
              MessageBoxImage.Exclamation);

            // Any answer other than OK returns to the previous page. newCurrentIndex is reverted
            // too, so the last-page check below tests the page actually shown.
            if (messageResponse != MessageBoxResult.OK)
            {
              // cancel
              CurrentPageIndex = oldCurrentIndex; // revert back to previous page we're currently on.
              newCurrentIndex = oldCurrentIndex;
            }
          }
        }

        // After a declined warning, old and current page are the same, so these assignments leave
        // it unchanged and it is simply marked current again.
        CurrentPage.SelectedInlineSensor = oldPage.SelectedInlineSensor;
        CurrentPage.SensorConfiguration = oldPage.SensorConfiguration;
        // Is this the last page?
        if (newCurrentIndex + 1 >= WizardPages.Count)
        {
          CurrentPage.NextButtonLabel = Resources.Strings.ExitButtonLabel;
          CurrentPage.CancelButtonLabel = Resources.Strings.SetupAnotherSensorButtonLabel;
        }
        CurrentPage.IsCurrentPage = true;
      }
    }

    private bool CanExecuteMovePreviousPageCommand()
    {
      // Back is disabled on the first page and while the page is busy.
      return CurrentPageIndex > 0 && CurrentPage.IsBusy == false;
    }

    private void ExecuteMovePreviousPageCommand()
    {
      if (CanExecuteMovePreviousPageCommand())
      {
        int newCurrentIndex = CurrentPageIndex - 1;

        WizardPageViewModelBase oldPage = CurrentPage;
        if (newCurrentIndex < 0)
        {
          newCurrentIndex = 0;
        }

        // Clearing the flag before the index moves keeps a single current page.
        CurrentPage.IsCurrentPage = false;
        CurrentPageIndex = newCurrentIndex;

        // Going back also carries the selection and configuration, so changes made on a later page
        // stay visible on earlier ones.
        CurrentPage.SelectedInlineSensor = oldPage.SelectedInlineSensor;
        CurrentPage.SensorConfiguration = oldPage.SensorConfiguration;

        CurrentPage.IsCurrentPage = true;
      }
    }

    #endregion Commands

    private void InitializePages()
    {
      // The order of these additions defines the wizard sequence. The scale page is the only one
      // built without the service.
      WizardPages = new ObservableCollection<WizardPageViewModelBase>();
      WizardPages.Add(new WelcomePageViewModel(this.inlineService));
      WizardPages.Add(new ScalePageViewModel());
      WizardPages.Add(new OutputPageViewModel(this.inlineService));
      WizardPages.Add(new ProgramPageViewModel(this.inlineService));
      // currentPageIndex defaults to 0, so the welcome page is marked current first.
      CurrentPage.IsCurrentPage = true;
    }
  }

  /// <summary>
  /// This class contains properties that a View can data bind to.
  /// <para>
  /// See http://www.galasoft.ch/mvvm
  /// </para>
  /// </summary>
  public class WizardPageViewModelBase : ViewModelBase
  {
    /// <summary>
    /// Each page starts with the default button labels, and the wizard replaces two of them when a
    /// page becomes the last one.
    /// </summary>
    public WizardPageViewModelBase()
    {
      this.nextButtonLabel = Resources.Strings.DefaultNextButtonLabel;
      this.backButtonLabel = Resources.Strings.DefaultBackButtonLabel;
      this.cancelButtonLabel = Resources.Strings.DefaultCancelButtonLabel;
    }

    #region Dependency Properties

    private string displayName;
    public string DisplayName
    {
      get
      {
        return displayName;
      }
      set
      {
        Set(() => DisplayName, ref displayName, value);
      }
    }

    private bool isCurrentPage;
    /// <summary>
    /// The wizard sets this flag true on the page being shown and false on the one being left.
    /// </summary>
    public virtual bool IsCurrentPage
    {
      get
      {
        return isCurrentPage;
      }
      set
      {
        Set(() => IsCurrentPage, ref isCurrentPage, value);
      }
    }

    private DetectedSensorInfo selectedInlineSensor;
    /// <summary>
    /// Written by the wizard on every page change, copying the value from the page being left.
    /// </summary>
    public virtual DetectedSensorInfo SelectedInlineSensor
    {
      get
      {
        return selectedInlineSensor;
      }
      set
      {
        Set(() => SelectedInlineSensor, ref selectedInlineSensor, value);
      }
    }

    private InlineSensorConfiguration sensorConfiguration;
    public virtual InlineSensorConfiguration SensorConfiguration
    {
      get
      {
        return sensorConfiguration;
      }
      set
      {
        Set(() => SensorConfiguration, ref sensorConfiguration, value);
      }
    }

    private string backButtonLabel;
    /// <summary>
    /// Gets the BackButtonLabel property.
    /// </summary>
    public string BackButtonLabel
    {
      get
      {
        return backButtonLabel;
      }
      set
      {
        Set(() => BackButtonLabel, ref backButtonLabel, value);
      }
    }

    private string cancelButtonLabel;
    /// <summary>
    /// Gets the CancelButtonLabel property.
    /// </summary>
    public string CancelButtonLabel
    {
      get
      {
        return cancelButtonLabel;
      }
      set
      {
        Set(() => CancelButtonLabel, ref cancelButtonLabel, value);
      }
    }

    private string nextButtonLabel;
    /// <summary>
    /// Gets the NextButtonLabel property.
    /// </summary>
    public string NextButtonLabel
    {
      get
      {
        return nextButtonLabel;
      }
      set
      {
        Set(() => NextButtonLabel, ref nextButtonLabel, value);
      }
    }

    private bool isBusy;
    /// <summary>
    /// While true, this blocks Next, Back and Cancel in the wizard.
    /// </summary>
    public bool IsBusy
    {
      get
      {
        return isBusy;
      }
      set
      {
        Set(() => IsBusy, ref isBusy, value);
      }
    }

    public virtual bool IsValid()
    {
      // The base check accepts any state, so a page that does not override it never blocks Next on
      // validity.
      return true;
    }

    #endregion Dependency Properties
  }
}
