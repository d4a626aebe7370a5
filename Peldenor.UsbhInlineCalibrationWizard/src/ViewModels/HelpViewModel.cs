using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.UsbhInlineCalibrationWizard.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
  /// <summary>
  /// This class contains properties that a View can data bind to.
  /// <para>
  /// See http://www.galasoft.ch/mvvm
  /// </para>
  /// </summary>
  public class HelpViewModel : ViewModelBase
  {
    #region Local vars
    private IUsbhInlineService inlineService;
    private string viewLogFileText;
    private RelayCommand showLogFileCommand;
    #endregion Local vars

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the HelpViewModel class.
    /// </summary>
    internal HelpViewModel()
      : this(null)
    {
      // Only the XAML designer may build this without a service; at run time it throws, so every
      // live caller goes through the other constructor.
      if (this.IsInDesignMode == false)
      {
        throw new InvalidOperationException("Must be in design mode to call this constructor.");
      }
    }

    /// <summary>
    /// Initializes a new instance of the HelpViewModel class.
    /// </summary>
    public HelpViewModel(IUsbhInlineService inlineService)
    {
      this.inlineService = inlineService;

      // Version details are read from the executing assembly's file resources, so they follow
      // whatever the build stamped into this executable.
      FileVersionInfo appVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
      this.AppName = appVersionInfo.ProductName;
      this.AppDescription = appVersionInfo.FileDescription;
      this.AppInfoVersion = appVersionInfo.ProductVersion;
      this.AppFileVersion = appVersionInfo.FileVersion;
      this.AppCopyright = appVersionInfo.LegalCopyright;

      // Each entry's LicenseResourceName must match part of an embedded resource name, or its
      // licence button does nothing.
      this.IncludedDependencies = new List<IncludedDependency>()
      {
        new IncludedDependency()
        {
         Name = "MVVM Light",
         Copyright = "Copyright © Laurent Bugnion",
         WebsiteLink = "https://mvvmlight.codeplex.com/",
         LicenseResourceName = "mvvmlight-mit.txt"
        },
        new IncludedDependency()
        {
         Name = "CommonServiceLocator",
         Copyright = "Copyright © Microsoft",
         WebsiteLink = "http://commonservicelocator.codeplex.com",
         LicenseResourceName = "commonservicelocator-ms-pl.txt"
        },
      };
    }

    #endregion Constructors

    #region Dependency Properties

    /// <summary>
    /// Gets the AppName property.  Refer to the Model object.
    /// </summary>
    public string AppName { get; private set; }

    /// <summary>
    /// Gets the AppDescription property.  Refer to the Model object.
    /// </summary>
    public string AppDescription { get; private set; }

    /// <summary>
    /// Gets the AppInfoVersion property.  Refer to the Model object.
    /// </summary>
    public string AppInfoVersion { get; private set; }

    /// <summary>
    /// Gets the AppFileVersion property.  Refer to the Model object.
    /// </summary>
    public string AppFileVersion { get; private set; }

    /// <summary>
    /// Gets the AppCopyright property.  Refer to the Model object.
    /// </summary>
    public string AppCopyright { get; private set; }

    /// <summary>
    /// Gets the IncludedDependencies property.  Refer to the Model object.
    /// </summary>
    public IEnumerable<IncludedDependency> IncludedDependencies { get; private set; }


    /// <summary>
    /// Sets and gets the ViewLogFileText property.
    /// Changes to that property's value raise the PropertyChanged event. 
    /// </summary>
    public string ViewLogFileText
    {
      get
      {
        return viewLogFileText;
      }

      set
      {
        Set(() => ViewLogFileText, ref viewLogFileText, value);
      }
    }

    #endregion Dependency Properties

    #region Commands

    public RelayCommand ShowLogFileCommand
    {
      get
      {
        // The can-execute check runs every time WPF requeries commands, so the button label is
        // refreshed as a side effect and flips once the log file appears.
        return showLogFileCommand ?? (showLogFileCommand = new RelayCommand(() =>
        {
          // Only reached when can-execute passed, so the service and an existing log path are
          // assumed here.
          Process.Start(inlineService.LogFilePath);
        },
        () =>
        {
          // A null service, as in design mode, simply disables the command instead of throwing.
          bool canExecute = inlineService != null &&
                                          !string.IsNullOrEmpty(inlineService.LogFilePath) &&
                                          File.Exists(inlineService.LogFilePath);
          ViewLogFileText = (canExecute == true) ? "View log file" : "No log file yet";
          return canExecute;
        }));
      }
    }

    #endregion Commands

    /// <summary>
    /// One bundled third-party component shown in the help window, with commands to open its
    /// licence text or its website.
    /// </summary>
    public class IncludedDependency
    {
      #region Dependency Properties

      public string Name { get; set; }
      public string Copyright { get; set; }
      public string WebsiteLink { get; set; }
      public string LicenseResourceName { get; set; }

      #endregion Dependency Properties

      #region Commands

      private RelayCommand showLicenseCommand;
      public RelayCommand ShowLicenseCommand
      {
        get
        {
          return showLicenseCommand ?? (showLicenseCommand = new RelayCommand(() =>
          {
            if (string.IsNullOrWhiteSpace(this.LicenseResourceName) == false)
            {
              //NOTE: you can bypass all this and just open the url...
              // In this case we want to load a text file resource into a txt file and require them to use their own text editor...

              // Export the embedded resource license file
              // Resource name/file: http://stackoverflow.com/a/9776378
              var containingAssembly = Assembly.GetExecutingAssembly();
              var resourceNames = containingAssembly.GetManifestResourceNames();
              // The first resource whose name contains the file name wins, so two resources
              // sharing that text would be ambiguous. With no match the name is null and no file
              // is exported.
              string resourceName = resourceNames.FirstOrDefault(r => r.Contains(this.LicenseResourceName));
              string exportedLicenseFullPath = null;
              // The stream is null when no resource matches; the check below then leaves the
              // export path null and nothing is opened.
              using (Stream s = resourceName == null ? null : containingAssembly.GetManifestResourceStream(resourceName))
              {
                if (s != null)
                {
                  // Write resource to temp file first
                  exportedLicenseFullPath = Path.GetTempFileName();
                  // GetTempFileName has already created an empty file, so this opens that file and
                  // fills it.
                  using (FileStream fs = File.Open(exportedLicenseFullPath, FileMode.OpenOrCreate))
                  {
                    s.CopyTo(fs);
                  }
                }
              }

              // Reached with a path only when the resource was found and copied.
              if (string.IsNullOrEmpty(exportedLicenseFullPath) == false)
              {
                // Show temp file in notepad
                string renamedExportedLicenseFullName = Path.Combine(Path.GetDirectoryName(exportedLicenseFullPath), Path.GetFileNameWithoutExtension(exportedLicenseFullPath) + "_" + this.LicenseResourceName);
                // The temp name keeps the licence file name so the editor shows something
                // readable, and the .txt extension makes the shell open it in a text editor.
                renamedExportedLicenseFullName = Path.ChangeExtension(renamedExportedLicenseFullName, ".txt");
                File.Move(exportedLicenseFullPath, renamedExportedLicenseFullName);
                var proc = Process.Start(renamedExportedLicenseFullName);

                // lame hack to wait for notepad to get over the finicky single-instance thing waiting for the standalone exe filename to be released until next app launch or input idle
                // No process is returned when the shell hands the file to an editor already running.
                if (proc != null)
                  proc.WaitForInputIdle();
                // Deleted once the editor is idle. Deleting it sooner could remove it before the
                // editor has read it.
                File.Delete(renamedExportedLicenseFullName);
              }
            }
          }));
        }
      }

      private RelayCommand showWebsiteCommand;
      public RelayCommand ShowWebsiteCommand
      {
        get
        {
          return showWebsiteCommand ?? (showWebsiteCommand = new RelayCommand(() =>
          {
            if (string.IsNullOrWhiteSpace(this.WebsiteLink) == false)
            {
              // Hands the link to the shell, which opens it in the default browser.
              Process.Start(this.WebsiteLink);
            }
          }));
        }
      }

      #endregion Commands
    }
  }
}
