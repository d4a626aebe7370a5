using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Peldenor.UsbhInlineCalibrationWizard
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Handlers are attached before InitializeComponent so that assemblies needed while the
        /// XAML loads can already be resolved from embedded resources.
        /// </summary>
        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {

        }

        /// <summary>
        /// Runs for exceptions on any thread. It shows the full exception text, and exit code 1
        /// marks an abnormal end when the runtime is terminating.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.ExceptionObject.ToString());
            if (e.IsTerminating) Current.Shutdown(1);
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                Byte[] assemblyData;

                var asmName = new AssemblyName(args.Name);
                // Satellite resource assemblies are not embedded. Returning null lets normal
                // lookup go on.
                if (asmName.Name.EndsWith("resources")) return null;

                // look for the embedded library - find it by its name only, and ignore version information etc.
                string resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r.Contains(asmName.Name));

                // if we can't find the resource, return null
                if (string.IsNullOrEmpty(resource)) return null;

                // get the stream for the embedded library and convert it into a byte array
                using (var stream = assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                }

                return Assembly.Load(assemblyData);
            }
            catch (Exception)
            {
                // Any failure is reported as unresolved, so the normal load error appears instead
                // of one from this handler.
                return null;
            }
        }
    }
}
