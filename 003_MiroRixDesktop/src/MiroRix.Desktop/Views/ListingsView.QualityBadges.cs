/*
 * Builds, in code, a horizontal row of three colored badges that show a quality score, each badge
 * bound to the same display text but visible only while its own flag on the data context is true.
 * The row gets a localized tooltip, and each badge takes its background from a named static
 * resource. SetOrBind applies each markup extension's result either as a binding or as a plain
 * value, so the same call works whichever kind the extension returns.
 */
#pragma warning disable 1591
#pragma warning disable 414

namespace MiroRix.Desktop.Views
{
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using MiroRix.Desktop.Localization;

    public partial class ListingsView : 
        global::Avalonia.Controls.UserControl
    {
        private partial class ListingTemplates
        {
            /// <summary>
            /// Creates a new control tree on every call; prov is the service provider that the
            /// localization and static resource extensions resolve against.
            /// </summary>
            public static object QualityScoreBadges(IServiceProvider prov)
            {
                var root = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The localization extension's result may be a binding or a plain value, so it
                // goes through SetOrBind rather than a direct set.
                SetOrBind(root, ToolTip.TipProperty,
                    new LocExtension("m89213f8698f248bd").ProvideValue(prov));

                var goodBadge = new Border();
                root.Children.Add(goodBadge);
                goodBadge.Classes.Add("badge");
                SetOrBind(goodBadge, Border.BackgroundProperty,
                    new StaticResourceExtension("ListingSuccessBadgeBrush").ProvideValue(prov));
                // Visibility rests only on the bound flags: if two flags are true, two badges show
                // the same score, and if none is, the row is empty.
                goodBadge.Bind(Visual.IsVisibleProperty, new Binding("IsQualityScoreGood"));
                var goodText = new TextBlock();
                goodBadge.Child = goodText;
                goodText.Bind(TextBlock.TextProperty, new Binding("QualityScoreDisplay"));
                // A local value outranks style setters, so styles on the badge class cannot
                // recolor this text.
                goodText.Foreground = Brushes.Black;

                var warningBadge = new Border();
                root.Children.Add(warningBadge);
                warningBadge.Classes.Add("badge");
                SetOrBind(warningBadge, Border.BackgroundProperty,
                    new StaticResourceExtension("WarningBgBrush").ProvideValue(prov));
                warningBadge.Bind(Visual.IsVisibleProperty, new Binding("IsQualityScoreWarning"));
                var warningText = new TextBlock();
                warningBadge.Child = warningText;
                warningText.Bind(TextBlock.TextProperty, new Binding("QualityScoreDisplay"));
                warningText.Foreground = Brushes.Black;

                var badBadge = new Border();
                root.Children.Add(badBadge);
                badBadge.Classes.Add("badge");
                SetOrBind(badBadge, Border.BackgroundProperty,
                    new StaticResourceExtension("DangerBgBrush").ProvideValue(prov));
                badBadge.Bind(Visual.IsVisibleProperty, new Binding("IsQualityScoreBad"));
                var badText = new TextBlock();
                badBadge.Child = badText;
                badText.Bind(TextBlock.TextProperty, new Binding("QualityScoreDisplay"));
                badText.Foreground = Brushes.Black;

                return root;
            }

            /// <summary>
            /// A binding has to be attached with Bind to take effect; any other result, such as a
            /// brush from a static resource, is stored as a local value.
            /// </summary>
            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value)
            {
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 414
