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
    using global::Avalonia.Media.Immutable;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using MiroRix.Desktop.Localization;

    public partial class ListingsView : 
        global::Avalonia.Controls.UserControl
    {
        private partial class ListingTemplates
        {
            public static object QualityScoreBadges(IServiceProvider prov)
            {
                var pctx = prov;
                var root = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                SetOrBind(root, ToolTip.TipProperty,
                    new LocExtension("m89213f8698f248bd").ProvideValue(pctx));

                var ideasBadge = new Border();
                root.Children.Add(ideasBadge);
                ideasBadge.Classes.Add("badge");
                SetOrBind(ideasBadge, Border.BackgroundProperty,
                    new StaticResourceExtension("ListingSuccessBadgeBrush").ProvideValue(pctx));
                ideasBadge.Bind(Visual.IsVisibleProperty, new Binding("IsQualityScoreGood"));
                var ideasText = new TextBlock();
                ideasBadge.Child = ideasText;
                ideasText.Bind(TextBlock.TextProperty, new Binding("QualityScoreDisplay"));
                ideasText.Foreground = new ImmutableSolidColorBrush(4278190080);

                var workdeskBadge = new Border();
                root.Children.Add(workdeskBadge);
                workdeskBadge.Classes.Add("badge");
                SetOrBind(workdeskBadge, Border.BackgroundProperty,
                    new StaticResourceExtension("WarningBgBrush").ProvideValue(pctx));
                workdeskBadge.Bind(Visual.IsVisibleProperty, new Binding("IsQualityScoreWarning"));
                var workdeskText = new TextBlock();
                workdeskBadge.Child = workdeskText;
                workdeskText.Bind(TextBlock.TextProperty, new Binding("QualityScoreDisplay"));
                workdeskText.Foreground = new ImmutableSolidColorBrush(4278190080);

                var reviewsBadge = new Border();
                root.Children.Add(reviewsBadge);
                reviewsBadge.Classes.Add("badge");
                SetOrBind(reviewsBadge, Border.BackgroundProperty,
                    new StaticResourceExtension("DangerBgBrush").ProvideValue(pctx));
                reviewsBadge.Bind(Visual.IsVisibleProperty, new Binding("IsQualityScoreBad"));
                var reviewsText = new TextBlock();
                reviewsBadge.Child = reviewsText;
                reviewsText.Bind(TextBlock.TextProperty, new Binding("QualityScoreDisplay"));
                reviewsText.Foreground = new ImmutableSolidColorBrush(4278190080);

                return root;
            }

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
