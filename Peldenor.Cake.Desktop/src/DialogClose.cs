/*
 * Lets a binding close a window: setting this attached property on a Window assigns the value as
 * the window's DialogResult and closes it.
 */
using System.Windows;

namespace Peldenor.Cake.Desktop
{
    public static class DialogClose
    {
        public static readonly DependencyProperty DialogResultProperty =
            DependencyProperty.RegisterAttached("DialogResult", typeof(bool?), typeof(DialogClose),
                                                new PropertyMetadata(DialogResultChanged));

        /// <summary>
        /// Runs only when the value changes, so setting the same value twice, or setting null while
        /// the property still holds its default null, does not close the window. The window must
        /// have been opened with ShowDialog for DialogResult to be set.
        /// </summary>
        static void DialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = d as Window;
            if (window != null)
            {
                window.DialogResult = e.NewValue as bool?;
                window.Close();
            }
        }

        public static void SetDialogResult(Window target, bool? value)
        {
            target.SetValue(DialogResultProperty, value);
        }
    }
}
