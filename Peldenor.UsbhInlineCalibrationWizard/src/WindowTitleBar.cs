using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Generic;


namespace Peldenor.UsbhInlineCalibrationWizard
{
    /// <summary>
    /// Maintains the mapping of windows to hookers
    /// </summary>
    public static class WindowTitleBar
    {
        #region WindowHook helper class

        /// <summary>
        /// Helper class for hooking a window's message loop
        /// </summary>
        private class WindowHook
        {
            #region member variables
            private readonly Window window;
            /// <summary>
            /// Null until the window has a Win32 handle; every native call is skipped while it
            /// stays null.
            /// </summary>
            private HwndSource hwndSource;
            private ICommand closeCommand;
            private ICommand windowHelpCommand;
            #endregion

            #region constructors
            public WindowHook(Window window)
            {
                // A window that is not shown yet has no HwndSource, so the hook may have to wait
                // for Loaded.
                this.window = window;

                // get the hwnd if possible
                this.hwndSource =
                    PresentationSource.FromVisual(window) as
                    HwndSource;

                // hook the message loop so we intercept a close command
                if (this.hwndSource != null)
                    this.hwndSource.
                        AddHook(this.HWndSource_Hook);
                else
                {
                    // we didn't have an hwnd so register for
                    // a load event, it'll be available then
                    this.window.Loaded +=
                        (s, e) =>
                        {
                            // Commands set before load could not change the buttons, so their
                            // state is applied here once the handle exists.
                            this.hwndSource =
                                PresentationSource.FromVisual(window) as
                                HwndSource;

                            if (this.hwndSource != null)
                            {
                                this.UpdateCloseButtonFromCommand();
                                this.UpdateHelpButtonFromCommand();
                                // Hook wnd proc
                                this.hwndSource.AddHook(this.HWndSource_Hook);
                            }
                        };
                }

                // a closed window lets go of its commands and of its place in the map
                this.window.Closed +=
                    (s, e) =>
                    {
                        this.hwndSource = null;
                        this.CloseCommand = null;
                        this.WindowHelpCommand = null;
                        associations.Remove(this.window);
                    };
            }
            #endregion

            #region public properties

            public ICommand CloseCommand
            {
                get
                {
                    return this.closeCommand;
                }
                set
                {
                    // The handler is moved from the old command to the new one, so a replaced
                    // command stops driving the close button.
                    if (this.CloseCommand != value)
                    {
                        if (this.CloseCommand != null)
                            this.CloseCommand.
                                CanExecuteChanged -=
                                this.CloseCommandCanExecuteChanged;

                        this.closeCommand = value;

                        if (this.CloseCommand != null)
                            this.CloseCommand.
                                CanExecuteChanged +=
                                this.CloseCommandCanExecuteChanged;

                        this.UpdateCloseButtonFromCommand();
                    }
                }
            }

            public ICommand WindowHelpCommand
            {
                get
                {
                    return this.windowHelpCommand;
                }
                set
                {
                    // Same swap as for the close command, but for the help button's
                    // CanExecuteChanged.
                    if (this.WindowHelpCommand != value)
                    {
                        if (this.WindowHelpCommand != null)
                            this.WindowHelpCommand.
                                CanExecuteChanged -=
                                this.WindowHelpCanExecuteChanged;

                        this.windowHelpCommand = value;

                        if (this.WindowHelpCommand != null)
                            this.WindowHelpCommand.
                                CanExecuteChanged +=
                                this.WindowHelpCanExecuteChanged;

                        this.UpdateHelpButtonFromCommand();
                    }
                }
            }
            #endregion

            #region event handlers
            /// handles the event when the CanExecute state of a close command is changed
            public void CloseCommandCanExecuteChanged(object sender,
                                                      EventArgs e)
            {
                this.UpdateCloseButtonFromCommand();
            }

            /// handles the event when the CanExecute state of a help command is changed
            public void WindowHelpCanExecuteChanged(object sender,
                                                    EventArgs e)
            {
                this.UpdateHelpButtonFromCommand();
            }
            #endregion

            #region public methods
            /// Disables the windows close button and system menu item if possible
            public void DisableClose()
            {
                // GetSystemMenu with false returns the window's own menu; greying SC_CLOSE there
                // also disables the caption's close button.
                if (this.hwndSource != null)
                {
                    // get the system menu (a copy is returned) 
                    IntPtr systemMenu =
                        NativeMethods.
                            GetSystemMenu(this.hwndSource.Handle, false);

                    if (systemMenu != IntPtr.Zero)
                        // MF_BYCOMMAND means the SC_CLOSE is a system menu item
                        NativeMethods.EnableMenuItem
                            (systemMenu, NativeMethods.SC_CLOSE,
                             NativeMethods.MF_BYCOMMAND
                             | NativeMethods.MF_GRAYED);
                }
            }

            /// Enables the windows close button and system menu item if possible
            public void EnableClose()
            {
                if (this.hwndSource != null)
                {
                    // get the system menu (a copy is returned) 
                    IntPtr systemMenu =
                        NativeMethods.
                            GetSystemMenu(this.hwndSource.Handle, false);

                    if (systemMenu != IntPtr.Zero)
                        // MF_BYCOMMAND means the SC_CLOSE is a system menu item
                        NativeMethods.EnableMenuItem
                            (systemMenu, NativeMethods.SC_CLOSE,
                             NativeMethods.MF_BYCOMMAND
                             | NativeMethods.MF_ENABLED);
                }
            }

            /// Disables the windows help button if possible
            public void DisableHelp()
            {
                if (this.hwndSource != null)
                {
                    UInt32 style =
                        NativeMethods.
                                    GetWindowLong(this.hwndSource.Handle,
                                                  NativeMethods.GWL_EXSTYLE);

                    // Clears only the context-help bit and leaves every other extended style
                    // unchanged.
                    style &= ~NativeMethods.WS_EX_CONTEXTHELP;

                    NativeMethods.SetWindowLong
                        (this.hwndSource.Handle, NativeMethods.GWL_EXSTYLE,
                         style);
                }
            }

            /// Enables the windows help button if possible
            public void EnableHelp()
            {
                if (this.hwndSource != null)
                {
                    UInt32 style =
                        NativeMethods.
                                    GetWindowLong(this.hwndSource.Handle,
                                                  NativeMethods.GWL_EXSTYLE);

                    // Windows shows the help button only when the window has no minimize or
                    // maximize box.
                    style |= NativeMethods.WS_EX_CONTEXTHELP;

                    NativeMethods.SetWindowLong
                        (this.hwndSource.Handle, NativeMethods.GWL_EXSTYLE,
                         style);
                }
            }

            /// <summary>
            /// Only re-enables close; the hook and its command subscriptions are left in place.
            /// </summary>
            public void Cleanup()
            {
                this.EnableClose();
            }
            #endregion

            #region private methods

            /// changes the menu and close button state to match the CanExecute state of the close commnd
            private void UpdateCloseButtonFromCommand()
            {
                // When no command is set the button is enabled, so by default the window can
                // close.
                if (this.CloseCommand != null &&
                    !this.CloseCommand.CanExecute(null))
                    this.DisableClose();
                else
                    this.EnableClose();
            }

            /// changes the context help button state to match the CanExecute state of the help commnd
            private void UpdateHelpButtonFromCommand()
            {
                // When no command is set there is no help button.
                if (this.WindowHelpCommand == null ||
                    !this.WindowHelpCommand.CanExecute(null))
                    this.DisableHelp();
                else
                    this.EnableHelp();
            }

            /// window hook implementation; handle WM_CLOSE and suppress it if necessary
            private IntPtr HWndSource_Hook(IntPtr hwnd, Int32 msg, 
                                           IntPtr wparam,
                                           IntPtr lparam, ref Boolean handled)
            {
                // Always returns zero; only the handled flag decides whether the window's own
                // processing runs.
                switch (msg)
                {
                    case NativeMethods.WM_CLOSE:
                        {
                            // if the close command can't be executed then handle the message,
                            // otherwise leave it unhandled and let the window close
                            ICommand closeCommand =
                                WindowTitleBar.GetCloseWindowCommand(
                                    this.window);

                            if (closeCommand != null)
                            {
                                // A close command that can execute is run and the message is then
                                // left unhandled, so the window still closes after it.
                                if (!closeCommand.CanExecute(null))
                                    handled = true;
                                else
                                    closeCommand.Execute(null);
                            }

                            break;
                        }

                    case NativeMethods.WM_SYSCOMMAND:
                        {
                            // if a help command is set, execute it when possible and handle the message
                            if (((Int32)wparam & 0xFFF0) ==
                                NativeMethods.SC_CONTEXTHELP)
                            {
                                ICommand helpCommand =
                                    WindowTitleBar.GetWindowHelpCommand(
                                        this.window);

                                if (helpCommand != null)
                                {
                                    if (helpCommand.CanExecute(null))
                                        helpCommand.Execute(null);
                                    // Once a help command is set the message is always swallowed,
                                    // even when it cannot run, so Windows never enters its own
                                    // help mode.
                                    handled = true;
                                }
                            }

                            break;
                        }
                }

                return IntPtr.Zero;
            }
            #endregion
        }
        #endregion

        #region private dictionary of associations
        /// maintains a mapping of windows to their hooks
        private static Dictionary<Window, WindowHook> associations =
            new Dictionary<Window, WindowHook>();

        #endregion

        #region public attached properties

        /// CloseWindowCommand attached dependency property, the associated delegate will be executed
        /// when a close message is intercepted. If it's not set then the window will close, if it is and
        /// the command's CanExecute is false then the message is suppressed
        public static readonly DependencyProperty CloseWindowCommandProperty =
            DependencyProperty.
                RegisterAttached("CloseWindowCommand", typeof(ICommand),
                                 typeof(WindowTitleBar),
                                 new PropertyMetadata
                                     (null,
                                      CloseWindowCommandProperty_Changed));

        public static ICommand GetCloseWindowCommand(Window target)
        {
            // A Window is required here, whereas the change handlers accept any DependencyObject
            // and do nothing for non-windows.
            return (ICommand)target.GetValue(CloseWindowCommandProperty);
        }

        public static void SetCloseWindowCommand(Window target, ICommand value)
        {
            target.SetValue(CloseWindowCommandProperty, value);
        }

        /// WindowHelpCommand attached dependency property, the associated delegate will be executed
        /// when the window help button is pressed and the command's CanExecute is true; whenever
        /// the command is set the message is suppressed
        public static readonly DependencyProperty WindowHelpCommandProperty =
            DependencyProperty.
                RegisterAttached("WindowHelpCommand", typeof(ICommand),
                                 typeof(WindowTitleBar),
                                 new PropertyMetadata
                                     (null,
                                      WindowHelpCommandProperty_Changed));

        public static ICommand GetWindowHelpCommand(Window target)
        {
            return (ICommand)target.GetValue(WindowHelpCommandProperty);
        }

        public static void SetWindowHelpCommand(Window target, ICommand value)
        {
            target.SetValue(WindowHelpCommandProperty, value);
        }

        #endregion

        #region dependency property change handlers
        /// handles changes to the CloseWindowCommandProperty dependency property
        private static void CloseWindowCommandProperty_Changed(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window;

            if (window != null)
            {
                WindowHook hook;

                // Both properties share one hook per window, so the hook is created on whichever
                // is set first and reused for the other.
                if (!associations.TryGetValue(window, out hook))
                {
                    hook = new WindowHook(window);
                    associations.Add(window, hook);
                }

                // A null or non-command value clears the command, and the close button is then
                // enabled again.
                hook.CloseCommand = e.NewValue as ICommand;
            }
        }

        /// handles changes to the WindowHelpCommandProperty dependency property
        private static void WindowHelpCommandProperty_Changed(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window;

            if (window != null)
            {
                WindowHook hook;

                if (!associations.TryGetValue(window, out hook))
                {
                    hook = new WindowHook(window);
                    associations.Add(window, hook);
                }

                hook.WindowHelpCommand = e.NewValue as ICommand;
            }
        }
        #endregion
    }
}
