/*
 * Attached properties that turn a TextBlock into a single hyperlink. Setting Href, Command or Text
 * rebuilds the TextBlock's content as one Hyperlink whose text, tooltip, command and target are
 * bound back to these properties on the same TextBlock. Because the link reads them through
 * bindings, later changes to any of them, Title included, reach the link without another rebuild.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace Peldenor.UsbhInlineCalibrationWizard
{
    public static class HyperlinkTextBlock
    {
        public static readonly DependencyProperty HrefProperty =
            DependencyProperty.RegisterAttached("Href", typeof(string), typeof(HyperlinkTextBlock),
                new FrameworkPropertyMetadata(string.Empty, HyperlinkTextBlockProperty_Changed));
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(HyperlinkTextBlock),
                new FrameworkPropertyMetadata(HyperlinkTextBlockProperty_Changed));
        /// <summary>
        /// Title has no change callback, so it only reaches the link once one of the other three
        /// has been set and the bindings exist.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.RegisterAttached("Title", typeof(string), typeof(HyperlinkTextBlock));
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(HyperlinkTextBlock),
                new FrameworkPropertyMetadata(HyperlinkTextBlockProperty_Changed));

        /// <summary>
        /// Because of the cast, these properties can only be attached to a TextBlock; any other
        /// element throws here.
        /// </summary>
        private static void HyperlinkTextBlockProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SetupHyperlink((TextBlock)d);
        }

        public static void SetHref(TextBlock target, string href)
        { target.SetValue(HrefProperty, href); }
        public static string GetHref(TextBlock target)
        { return (string)target.GetValue(HrefProperty); }
        public static void SetText(TextBlock target, string text)
        { target.SetValue(TextProperty, text); }
        public static string GetText(TextBlock target)
        { return (string)target.GetValue(TextProperty); }
        public static void SetCommand(TextBlock target, ICommand command)
        { target.SetValue(CommandProperty, command); }
        public static ICommand GetCommand(TextBlock target)
        { return (ICommand)target.GetValue(CommandProperty); }
        public static void SetTitle(TextBlock target, string title)
        { target.SetValue(TitleProperty, title); }
        public static string GetTitle(TextBlock target)
        { return (string)target.GetValue(TitleProperty); }

        /// <summary>
        /// Runs on every change of Href, Command or Text, so it must be repeatable: an existing
        /// first Hyperlink that holds a Run is reused and rebound instead of a new one being
        /// stacked up.
        /// </summary>
        private static void SetupHyperlink(TextBlock target)
        {
            var link = target.Inlines.FirstInline as Hyperlink;
            var run = (link != null) ? link.Inlines.FirstInline as Run : null;
            if (link == null || run == null)
            {
                run = new Run();
                link = new Hyperlink(run);
            }
            run.SetBinding(Run.TextProperty, new Binding { Path = new PropertyPath(TextProperty), Source = target });
            link.SetBinding(FrameworkContentElement.ToolTipProperty, new Binding { Path = new PropertyPath(TitleProperty), Source = target });
            link.SetBinding(Hyperlink.CommandProperty, new Binding { Path = new PropertyPath(CommandProperty), Source = target });
            link.SetBinding(Hyperlink.NavigateUriProperty, new Binding { Path = new PropertyPath(HrefProperty), Source = target });
            // Clearing first drops any other inlines the TextBlock had, which leaves the link as
            // its only content.
            target.Inlines.Clear();
            target.Inlines.Add(link);
        }
    }
}
