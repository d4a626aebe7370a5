using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Input;
using System.IO;
using System.Reflection;

namespace Peldenor.Cake.Desktop.ViewModels
{
    /// <summary>
    /// Contains the logic for the about dialog.
    /// </summary>
    public class AboutDialogViewModel : ViewModelBase
    {
        private static List<DependencyDetails> dependencies = new List<DependencyDetails>
        { 
            new DependencyDetails
            {
                Name = "Galasoft.MvvmLight",
                Website = "http://mvvmlight.codeplex.com/"
            },
            new DependencyDetails
            {
                Name = "Microsoft Common Service Locator",
                Website = "http://commonservicelocator.codeplex.com/"
            },
            new DependencyDetails
            {
                Name = "JSON.NET",
                Website = "http://james.newtonking.com/json"
            },
            new DependencyDetails
            {
                Name = "EPPlus",
                Website = "http://epplus.codeplex.com/"
            },
            new DependencyDetails
            {
                Name = "OxyPlot",
                Website = "http://oxyplot.codeplex.com/"
            },
            new DependencyDetails
            {
                Name = "Extended WPF Toolkit™ Community Edition",
                Website = "http://wpftoolkit.codeplex.com/"
            }
        };

        /// <summary>
        /// These values are read once per process from the file version resource of the executing
        /// assembly.
        /// </summary>
        private static FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
        private static String productName = fileVersionInfo.ProductName;
        private static String productVersion = fileVersionInfo.ProductVersion;
        private static String legalCopyright = fileVersionInfo.LegalCopyright;

        /// <summary>
        /// The Licenses folder is looked for next to the executing assembly.
        /// </summary>
        private static String licensesDirectory = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Licenses");

        /// <summary>
        /// Creates a new instance of the AboutDialogViewModel class.
        /// </summary>
        public AboutDialogViewModel()
        {
            // The command is enabled only while the Licenses folder exists; Process.Start opens
            // the folder with the shell.
            this.ViewLicensesCommand = new RelayCommand(() => Process.Start(licensesDirectory), () => Directory.Exists(licensesDirectory) );
        }

        /// <summary>
        /// Gets the command used to open the licenses directory.
        /// </summary>
        public ICommand ViewLicensesCommand { get; private set; }

        /// <summary>
        /// Gets the product name.
        /// </summary>
        public String ProductName
        {
            get { return AboutDialogViewModel.productName; }
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        public String ProductVersion
        {
            get { return AboutDialogViewModel.productVersion; }
        }

        /// <summary>
        /// Gets the legal copyright string.
        /// </summary>
        public String LegalCopyright
        {
            get { return AboutDialogViewModel.legalCopyright; }
        }

        /// <summary>
        /// Gets the collection of dependency details.
        /// </summary>
        public IEnumerable<DependencyDetails> Dependencies
        {
            get { return AboutDialogViewModel.dependencies; }
        }

        /// <summary>
        /// Contains the name and URL of a third party dependency.
        /// </summary>
        public class DependencyDetails
        {
            /// <summary>
            /// Creates a new instance of the DependencyDetails class.
            /// </summary>
            public DependencyDetails()
            {
                // The lambda reads Website when the command runs, not when it is created, so
                // setting the website through the object initializer after construction still
                // works.
                this.LaunchWebsiteCommand = new RelayCommand(() => Process.Start(this.Website));
            }

            /// <summary>
            /// Gets or sets the name of the dependency.
            /// </summary>
            public String Name { get; set; }

            /// <summary>
            /// Gets or sets the copyright line of the dependency.
            /// </summary>
            public String CopyrightLine { get; set; }

            /// <summary>
            /// Gets or sets the dependency website.
            /// </summary>
            public String Website { get; set; }

            /// <summary>
            /// Gets the command used to launch the dependency website.
            /// </summary>
            public ICommand LaunchWebsiteCommand { get; private set; }
        }
    }
}
