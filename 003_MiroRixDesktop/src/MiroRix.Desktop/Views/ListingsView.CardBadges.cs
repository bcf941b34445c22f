/*
 * Builds listing-card badges in code instead of markup: StockBadges and SeoScoreBadges each return
 * a horizontal StackPanel filled with Border badges made by CreateBadge. Each badge gets a themed
 * background brush, a visibility bound to a boolean path on the data context, and a label that is
 * either localized text or a binding. ApplyValue lets every value be either bound or set directly.
 */
#pragma warning disable CS0169, CS0219, CS8618, CS0649, CS8633, CS8603, CA2255
namespace MiroRix.Desktop.Views
{
    /// <summary>
    /// ListingsView
    /// </summary>
    public partial class ListingsView : global::Avalonia.Controls.UserControl
    {
        private partial class ListingTemplates
        {
            /// <summary>
            /// Both stock badges are always added, and the bindings alone decide which shows, so
            /// the view model should keep the two flags mutually exclusive.
            /// </summary>
            public static global::System.Object StockBadges(global::System.IServiceProvider param)
            {
                global::Avalonia.Controls.StackPanel badges = new global::Avalonia.Controls.StackPanel();
                badges.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                badges.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                badges.Children.Add(CreateBadge(param, "ListingSuccessBadgeBrush", "ShowStockBadgeOk", new global::MiroRix.Desktop.Localization.LocExtension("mbac44c6502ca0381").ProvideValue(param)));
                badges.Children.Add(CreateBadge(param, "DangerBgBrush", "ShowStockBadgeOut", new global::MiroRix.Desktop.Localization.LocExtension("m45ab2e3f28dc2a99").ProvideValue(param)));
                return badges;
            }
            /// <summary>
            /// All three score badges bind the same ScoreDisplay text and differ only in brush and
            /// visibility flag. The panel's tooltip therefore covers whichever badge is visible.
            /// </summary>
            public static global::System.Object SeoScoreBadges(global::System.IServiceProvider param)
            {
                global::Avalonia.Controls.StackPanel badges = new global::Avalonia.Controls.StackPanel();
                badges.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                badges.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                ApplyValue(badges, global::Avalonia.Controls.ToolTip.TipProperty, new global::MiroRix.Desktop.Localization.LocExtension("m89213f8698f248bd").ProvideValue(param));
                badges.Children.Add(CreateBadge(param, "ListingSuccessBadgeBrush", "IsScoreGood", new global::Avalonia.Data.Binding("ScoreDisplay")));
                badges.Children.Add(CreateBadge(param, "WarningBgBrush", "IsScoreWarning", new global::Avalonia.Data.Binding("ScoreDisplay")));
                badges.Children.Add(CreateBadge(param, "DangerBgBrush", "IsScoreBad", new global::Avalonia.Data.Binding("ScoreDisplay")));
                return badges;
            }
            /// <summary>
            /// The brush is looked up through param at build time, so brushKey must exist in
            /// resources reachable from that provider. The visibility path is resolved against the
            /// data context the card inherits.
            /// </summary>
            private static global::Avalonia.Controls.Border CreateBadge(global::System.IServiceProvider param, global::System.String brushKey, global::System.String visibilityPath, global::System.Object text)
            {
                global::Avalonia.Controls.Border badge = new global::Avalonia.Controls.Border();
                badge.Classes.Add("badge");
                ApplyValue(badge, global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(brushKey).ProvideValue(param));
                badge.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding(visibilityPath));
                global::Avalonia.Controls.TextBlock label = new global::Avalonia.Controls.TextBlock();
                badge.Child = label;
                ApplyValue(label, global::Avalonia.Controls.TextBlock.TextProperty, text);
                // The foreground stays black for every background brush.
                label.Foreground = global::Avalonia.Media.Brushes.Black;
                return badge;
            }
            /// <summary>
            /// A markup extension's ProvideValue may return either a binding or a final value, so
            /// this accepts both: a Binding such as ScoreDisplay is bound and tracks changes, while
            /// a resolved string or brush is set once.
            /// </summary>
            private static void ApplyValue(global::Avalonia.AvaloniaObject target, global::Avalonia.AvaloniaProperty property, global::System.Object value)
            {
                if (value is global::Avalonia.Data.BindingBase binding)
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
