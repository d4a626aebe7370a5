/*
 * Adds a CanCloseWindow attached property to WPF windows, plus a way to use a WPF window as the
 * owner of a Windows Forms common dialog. Setting the property to false greys the Close item of
 * the window's system menu and swallows WM_CLOSE messages; setting it true re-enables the item.
 * The first change on a window creates a per-window hook, kept in a weak table so the hook does
 * not outlive the window. If the window has no HWND yet, the hook waits for SourceInitialized and
 * then applies the current value. The dialog helper wraps the WPF window's handle so a Forms
 * dialog can use it as its owner.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;

namespace Peldenor.Cake.Desktop
{
	public static class WindowTitleBar
	{
		#region Member Vriables

		/// <summary>
		/// Static map holding one hook per window; an entry does not keep its window alive.
		/// </summary>
		static ConditionalWeakTable<Window, WindowHook> associations = new ConditionalWeakTable<Window, WindowHook>();

		/// <summary>
		/// Defaults to true; the changed callback runs only when the value changes, so a window
		/// never set to false gets no hook.
		/// </summary>
		public static readonly DependencyProperty CanCloseWindowProperty = DependencyProperty.RegisterAttached(
			"CanCloseWindow", typeof(bool), typeof(WindowTitleBar), new PropertyMetadata(true, CanCloseWindowProperty_Changed));

		#endregion Member Variables
        #region Private Nested Classes

        /// <summary>
        /// Per-window bridge to the native window: it owns the HwndSource message hook and toggles
        /// the system menu's Close item.
        /// </summary>
        private class WindowHook
        {
            #region Member Variables

            /// <summary>
            /// Win32 message a window receives when asked to close, for example by the title bar
            /// button or Alt+F4.
            /// </summary>
            private const int WM_CLOSE = 0x0010;

            private Window window;
            private HwndSource hwndSource;

            #endregion Member Variables
            #region Construction

            public WindowHook(Window window)
            {
                this.window = window;
                // Null when the window has no HWND yet; the hook is then made once it has one.
                this.hwndSource = PresentationSource.FromVisual(window) as HwndSource;

                if (hwndSource != null)
                {
                    hwndSource.AddHook(HWndSource_Hook);
                }
                else
                {
                    window.SourceInitialized += Window_SourceInitialized;
                }
            }

            #endregion Construction
            #region Public Methods

            /// <summary>
            /// Greying SC_CLOSE in the system menu also disables the title bar's close button;
            /// before the HWND exists this does nothing, and Window_SourceInitialized applies it
            /// later.
            /// </summary>
            public void DisableClose()
            {
                if (hwndSource != null)
                {
                    IntPtr hSysMenu = NativeMethods.GetSystemMenu(hwndSource.Handle, false);

                    if (hSysMenu != IntPtr.Zero)
                    {
                        NativeMethods.EnableMenuItem(hSysMenu, NativeMethods.SC_CLOSE, NativeMethods.MF_GRAYED);
                    }
                }
            }

            public void EnableClose()
            {
                if (hwndSource != null)
                {
                    IntPtr hSysMenu = NativeMethods.GetSystemMenu(hwndSource.Handle, false);

                    if (hSysMenu != IntPtr.Zero)
                    {
                        NativeMethods.EnableMenuItem(hSysMenu, NativeMethods.SC_CLOSE, NativeMethods.MF_ENABLED);
                    }
                }
            }

            public void Cleanup()
            {
                EnableClose();
            }

            #endregion Public Methods
            #region Private Methods

            /// <summary>
            /// Hooks the new HWND and greys Close if the property was set false before it existed.
            /// </summary>
            private void Window_SourceInitialized(object sender, EventArgs e)
            {
                // Unsubscribing keeps the hook from being added twice if the event were raised
                // again.
                window.SourceInitialized -= Window_SourceInitialized;
                hwndSource = PresentationSource.FromVisual(window) as HwndSource;
                hwndSource.AddHook(HWndSource_Hook);

                // A false value set before the HWND existed reached DisableClose with a null
                // source, so it is applied here.
                if (!GetCanCloseWindow(window))
                {
                    DisableClose();
                }
            }

            /// <summary>
            /// Setting handled to true stops WM_CLOSE from reaching the window's default
            /// processing, so the window stays open; the property is read on each message so the
            /// current value decides.
            /// </summary>
            private IntPtr HWndSource_Hook(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
            {
                if (msg == WM_CLOSE)
                {
                    handled = !GetCanCloseWindow(window);
                }

                return IntPtr.Zero;
            }

            #endregion Private Methods
        }

#endregion Private Nested Classes

		/// <summary>
		/// Standard attached-property getter and setter, needed for XAML to set CanCloseWindow on a
		/// Window.
		/// </summary>
		public static bool GetCanCloseWindow(Window target)
		{
			return (bool)target.GetValue(CanCloseWindowProperty);
		}

		public static void SetCanCloseWindow(Window target, bool value)
		{
			target.SetValue(CanCloseWindowProperty, value);
		}

		private static void CanCloseWindowProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			Window window = d as Window;

			if (window != null)
			{
				WindowHook hook;

				// A hook is made on the first change only; its HWND is read at that point, or
				// when the window gets one.
				if (!associations.TryGetValue(window, out hook))
				{
					hook = new WindowHook(window);

					associations.Add(window, hook);
				}

				// A null new value counts as false, so Close is disabled.
				bool canClose = (e.NewValue != null) && ((bool)e.NewValue);

				if (canClose)
				{
					hook.EnableClose();
				}
				else
				{
					hook.DisableClose();
				}
			}
		}
    }

    public static class WinFormsDialogExtensions
    {
        /// <summary>
        /// Adapts a WPF window to the Windows Forms IWin32Window interface so it can be passed as a
        /// dialog owner.
        /// </summary>
        internal class Wpf32Window : System.Windows.Forms.IWin32Window
        {
            private Window window;
            private WindowInteropHelper helper;

            public Wpf32Window(Window window)
            {
                this.window = window;
                this.helper = new WindowInteropHelper(this.window);
            }

            IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get
                {
                    // The handle is read when the dialog asks for it and is zero if the window has
                    // no HWND yet.
                    return this.helper.Handle;
                }
            }
        }

        /// <summary>
        /// With a null owner the dialog is shown without an owner; otherwise it is modal to the
        /// given WPF window.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowDialog(this System.Windows.Forms.CommonDialog dialog, Window owner)
        {
            if (owner == null)
            {
                return dialog.ShowDialog();
            }
            else
            {
                return dialog.ShowDialog(new Wpf32Window(owner));
            }
        }
    }
}
