using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Peldenor.Cake.Desktop
{
    /// <summary>
    /// Attached property: when true, the text box scrolls to the end on every text change.
    /// </summary>
    public static class AutoScrollTextBox
    {
        public static readonly DependencyProperty AlwaysScrollToEnd =
            DependencyProperty.RegisterAttached("AlwaysScrollToEnd", typeof(bool), typeof(AutoScrollTextBox), new FrameworkPropertyMetadata(AlwaysScrollToEnd_Changed));

        /// <summary>
        /// One capture per text box. An entry keeps its text box referenced until the property is
        /// set to false.
        /// </summary>
        static Dictionary<TextBox, CaptureTextBox> associations = new Dictionary<TextBox, CaptureTextBox>();

        public static bool GetAlwaysScrollToEnd(TextBox target)
        {
            return (bool)target.GetValue(AlwaysScrollToEnd);
        }

        public static void SetAlwaysScrollToEnd(TextBox target, bool value)
        {
            target.SetValue(AlwaysScrollToEnd, value);
        }

        private static void AlwaysScrollToEnd_Changed(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            var enabled = (e.NewValue != null) && (bool)e.NewValue;
            var textBox = dp as TextBox;

            if (textBox != null)
            {
                CaptureTextBox capture;

                // Setting true on a box already tracked does nothing. Setting false unhooks its
                // handlers and forgets it.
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

        private class CaptureTextBox
        {
            public CaptureTextBox(TextBox textBox)
            {
                TextBox = textBox;
                TextBox.TextChanged += TextBox_TextChanged;
                TextBox.Unloaded += TextBox_Unloaded;
            }

            private TextBox TextBox { get; set; }

            public void Cleanup()
            {
                TextBox.TextChanged -= TextBox_TextChanged;
                TextBox.Unloaded -= TextBox_Unloaded;
            }

            private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
            {
                TextBox.ScrollToEnd();
            }

            /// <summary>
            /// Unloading detaches the handlers so the text box no longer scrolls itself.
            /// </summary>
            private void TextBox_Unloaded(object sender, RoutedEventArgs e)
            {
                Cleanup();
            }
        }
    }
}
