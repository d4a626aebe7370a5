/*
 * Keeps a TextBox scrolled to its end through an attached property. Setting the property true
 * attaches a helper object that calls ScrollToEnd on every text change, and setting it false
 * detaches it. A weak table maps each text box to its helper. The helper pauses scrolling while
 * the box is unloaded and resumes it when the box is loaded again.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Peldenor.Cake.Desktop
{
    public static class AutoScrollTextBox
    {
        public static readonly DependencyProperty AlwaysScrollToEnd =
            DependencyProperty.RegisterAttached("AlwaysScrollToEnd", typeof(bool), typeof(AutoScrollTextBox), new FrameworkPropertyMetadata(AlwaysScrollToEnd_Changed));

        /// <summary>
        /// One capture per text box. An entry does not keep its text box alive; setting the
        /// property to false drops it.
        /// </summary>
        static ConditionalWeakTable<TextBox, CaptureTextBox> associations = new ConditionalWeakTable<TextBox, CaptureTextBox>();

        public static bool GetAlwaysScrollToEnd(TextBox target)
        {
            return (bool)target.GetValue(AlwaysScrollToEnd);
        }

        public static void SetAlwaysScrollToEnd(TextBox target, bool value)
        {
            target.SetValue(AlwaysScrollToEnd, value);
        }

        /// <summary>
        /// Three cases: turning the property on for a box without a helper creates one, turning it
        /// off for a box with one unhooks and removes it, and turning it on when a helper already
        /// exists does nothing, so a box never gets two helpers. A null new value counts as off.
        /// </summary>
        private static void AlwaysScrollToEnd_Changed(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            var enabled = (e.NewValue != null) && (bool)e.NewValue;
            var textBox = dp as TextBox;

            if (textBox != null)
            {
                CaptureTextBox capture;

                if (associations.TryGetValue(textBox, out capture))
                {
                    if (!enabled)
                    {
                        capture.Cleanup();
                        associations.Remove(textBox);
                    }
                }
                else if (enabled)
                {
                    capture = new CaptureTextBox(textBox);
                    associations.Add(textBox, capture);
                }
            }
        }

        /// <summary>
        /// Holds its text box and the three handlers; Cleanup must run before the helper is
        /// dropped, or the text box's events keep calling into it.
        /// </summary>
        private class CaptureTextBox
        {
            public CaptureTextBox(TextBox textBox)
            {
                TextBox = textBox;
                TextBox.TextChanged += TextBox_TextChanged;
                TextBox.Loaded += TextBox_Loaded;
                TextBox.Unloaded += TextBox_Unloaded;
            }

            private TextBox TextBox { get; set; }

            public void Cleanup()
            {
                TextBox.TextChanged -= TextBox_TextChanged;
                TextBox.Loaded -= TextBox_Loaded;
                TextBox.Unloaded -= TextBox_Unloaded;
            }

            private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
            {
                TextBox.ScrollToEnd();
            }

            /// <summary>
            /// Loading again, e.g. on returning to its tab, lets the text box scroll itself again.
            /// </summary>
            private void TextBox_Loaded(object sender, RoutedEventArgs e)
            {
                // Removing before adding keeps exactly one TextChanged handler, even when Loaded
                // fires more than once without an Unloaded in between.
                TextBox.TextChanged -= TextBox_TextChanged;
                TextBox.TextChanged += TextBox_TextChanged;
            }

            /// <summary>
            /// Unloading detaches the text handler so the text box no longer scrolls itself.
            /// </summary>
            private void TextBox_Unloaded(object sender, RoutedEventArgs e)
            {
                TextBox.TextChanged -= TextBox_TextChanged;
            }
        }
    }
}
