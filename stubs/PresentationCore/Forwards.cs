// Stand-in for WPF's PresentationCore (not on Linux), for the net10.0 tests only: forwards
// System.Windows.Input.ICommand, which MvvmLight's net40 RelayCommand implements, to where .NET
// keeps it now. Nothing else of WPF is here.
[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(System.Windows.Input.ICommand))]
