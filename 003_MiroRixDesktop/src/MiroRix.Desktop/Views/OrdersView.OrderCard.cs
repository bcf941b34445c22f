/*
 * Builds, in code, the visual tree for one order card: a bordered panel with a header, a preview
 * picture, customer lines and action buttons, all bound by path to the card's data context.
 * OrderCard takes the owning OrdersView from the service provider's IRootObjectProvider, so both
 * buttons call that view's handlers. Status badges come from CreateBadge, and each one is shown
 * only while its own bound flag is true. Several badges can therefore be visible at once.
 * Localized texts go through SetLocalized, which applies the LocExtension result either as a
 * binding or as a fixed value.
 */
using System;
using AsyncImageLoader;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views;

public partial class OrdersView : UserControl
{
    private partial class OrderTemplates
    {
        /// <summary>
        /// Each call builds a new card. Its bindings name no source, so they resolve against
        /// whatever DataContext the card inherits from where it is placed.
        /// </summary>
        public static object OrderCard(IServiceProvider serviceProvider)
        {
            // The null-forgiving operator only silences the compiler. If the service is missing,
            // reading RootObject throws a NullReferenceException, and if the root is not an
            // OrdersView, the cast throws an InvalidCastException.
            var view = (OrdersView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            // With a width of 224 plus a right margin of 9, each card takes 233 units of
            // horizontal space. The bottom margin of 9 separates rows of cards.
            var card = new Border
            {
                Width = 224.0,
                Padding = new Thickness(10.0),
                Margin = new Thickness(0.0, 0.0, 9.0, 9.0)
            };
            card.Classes.Add("moduleCard");
            // Opacity applies to the card and all of its children together, so one CardOpacity
            // value fades the whole card.
            card.Bind(Visual.OpacityProperty, new Binding("CardOpacity"));

            var content = new StackPanel { Spacing = 7.0 };
            card.Child = content;

            // Header: selection, order number and date, status badges and total
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 5.0
            };
            content.Children.Add(header);

            var selectCheckBox = new CheckBox { VerticalAlignment = VerticalAlignment.Top };
            // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to
            // IsSelected.
            selectCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            header.Children.Add(selectCheckBox);

            var titlePanel = new StackPanel { Spacing = 2.0 };
            Grid.SetColumn(titlePanel, 1);
            header.Children.Add(titlePanel);

            var orderNumberText = new TextBlock
            {
                FontSize = 15.0,
                FontWeight = FontWeight.Bold
            };
            // StringFormat prefixes the id, so a RemoteId of 1234 shows as "#1234".
            orderNumberText.Bind(TextBlock.TextProperty, new Binding("RemoteId") { StringFormat = "#{0}" });
            titlePanel.Children.Add(orderNumberText);

            var createdAtText = new TextBlock
            {
                FontSize = 10.0,
                Foreground = new ImmutableSolidColorBrush(0xFF64736Au)
            };
            createdAtText.Bind(TextBlock.TextProperty, new Binding("CreatedDisplay"));
            titlePanel.Children.Add(createdAtText);

            var statusPanel = new StackPanel
            {
                Spacing = 4.0,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(statusPanel, 2);
            header.Children.Add(statusPanel);

            var prepareText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF422B00u),
                FontSize = 10.0
            };
            // This text uses a dark foreground for contrast, while the other badge texts keep the
            // inherited foreground.
            SetLocalized(prepareText, TextBlock.TextProperty, "orders_status_prepare", serviceProvider);
            statusPanel.Children.Add(CreateBadge(0xFFE6A700u, "IsToPrepare", prepareText));

            var shippedText = new TextBlock
            {
                Text = "✓  Expédiée",
                FontSize = 10.0
            };
            statusPanel.Children.Add(CreateBadge(0xFFDDF4E7u, "IsShipped", shippedText));

            // The text is read once from UiText.Get while the card is built and joined to the
            // symbol. It does not go through SetLocalized, so it gets no binding.
            var cancelledText = new TextBlock
            {
                Text = "⊗  " + UiText.Get("orders_status_cancelled"),
                FontSize = 10.0
            };
            statusPanel.Children.Add(CreateBadge(0xFFFBE4E4u, "IsCanceled", cancelledText));

            var refundedText = new TextBlock { FontSize = 10.0 };
            SetLocalized(refundedText, TextBlock.TextProperty, "orders_status_refunded", serviceProvider);
            statusPanel.Children.Add(CreateBadge(0xFFE9EDF0u, "IsRefunded", refundedText));

            var paymentPendingText = new TextBlock { FontSize = 10.0 };
            SetLocalized(paymentPendingText, TextBlock.TextProperty, "orders_status_payment_pending", serviceProvider);
            statusPanel.Children.Add(CreateBadge(0xFFE9EDF0u, "IsPaymentPending", paymentPendingText));

            var totalText = new TextBlock
            {
                FontSize = 13.0,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The total sits in the status column under the badges and is right-aligned there.
            totalText.Bind(TextBlock.TextProperty, new Binding("TotalDisplay"));
            statusPanel.Children.Add(totalText);

            // Preview picture with placeholder and customer initial
            var previewGrid = new Grid { Height = 176.0 };
            content.Children.Add(previewGrid);

            var imageFrame = new Border
            {
                CornerRadius = new CornerRadius(8.0),
                ClipToBounds = true,
                Background = new ImmutableSolidColorBrush(0xFFF2F3F2u)
            };
            previewGrid.Children.Add(imageFrame);

            var previewImage = new Image { Stretch = Stretch.UniformToFill };
            // The source is set through AsyncImageLoader's attached property rather than
            // Image.Source, and the loader fetches the picture from MainImage.
            previewImage.Bind(ImageLoader.SourceProperty, new Binding("MainImage"));
            previewImage.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
            imageFrame.Child = previewImage;

            var placeholderText = new TextBlock
            {
                Text = "📦",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 30.0,
                Opacity = 0.5
            };
            // The "!" in the path negates HasImage. The picture and the placeholder therefore swap
            // visibility, and only one of them shows at a time.
            placeholderText.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
            previewGrid.Children.Add(placeholderText);

            // A corner radius of 17 is half the 34-unit size, which makes the badge a circle in
            // the top-right corner of the preview.
            var initialBadge = new Border
            {
                Width = 34.0,
                Height = 34.0,
                CornerRadius = new CornerRadius(17.0),
                Background = new ImmutableSolidColorBrush(0xFFE31837u),
                BorderBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                BorderThickness = new Thickness(2.0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8.0)
            };
            previewGrid.Children.Add(initialBadge);

            var initialText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                FontSize = 13.0,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initialText.Bind(TextBlock.TextProperty, new Binding("CustomerInitial"));
            initialBadge.Child = initialText;

            // Customer
            var customerNameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            customerNameText.Bind(TextBlock.TextProperty, new Binding("CustomerDisplay"));
            // The name is trimmed with an ellipsis, so the tooltip gives the full CustomerDisplay
            // value.
            customerNameText.Bind(ToolTip.TipProperty, new Binding("CustomerDisplay"));
            content.Children.Add(customerNameText);

            var customerEmailText = new TextBlock
            {
                FontSize = 10.0,
                Foreground = new ImmutableSolidColorBrush(0xFF52616Bu),
                TextWrapping = TextWrapping.Wrap
            };
            customerEmailText.Bind(TextBlock.TextProperty, new Binding("Receipt.BuyerEmail"));
            // The converter hides the email line when BuyerEmail is null or empty, so no blank
            // wrapped line is left.
            customerEmailText.Bind(Visual.IsVisibleProperty, new Binding("Receipt.BuyerEmail") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
            content.Children.Add(customerEmailText);

            // Actions
            var actionsPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            content.Children.Add(actionsPanel);

            var detailsButton = new Button { Margin = new Thickness(0.0, 0.0, 6.0, 0.0) };
            SetLocalized(detailsButton, ContentControl.ContentProperty, "orders_details", serviceProvider);
            // Both handlers are subscribed on every card that is built. They are the view's
            // methods, so the card itself holds no action logic.
            detailsButton.Click += view.OpenOrderDetailsForOrder;
            actionsPanel.Children.Add(detailsButton);

            var trackingButton = new Button();
            SetLocalized(trackingButton, ContentControl.ContentProperty, "orders_add_tracking", serviceProvider);
            trackingButton.Click += view.OpenShipmentDialogForOrder;
            // The tracking button shows only while CanShip is true. The details button has no
            // visibility binding.
            trackingButton.Bind(Visual.IsVisibleProperty, new Binding("CanShip"));
            actionsPanel.Children.Add(trackingButton);

            return card;
        }

        /// <summary>
        /// The background uint is passed to ImmutableSolidColorBrush as a packed ARGB value. The
        /// "badge" class lets styles set the shared padding and shape. visibilityPath names a
        /// boolean on the data context that shows or hides the badge.
        /// </summary>
        private static Border CreateBadge(uint background, string visibilityPath, Control child)
        {
            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(background),
                Child = child
            };
            badge.Classes.Add("badge");
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return badge;
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // The extension gets the same service provider as the template. If it yields a
            // binding, the target is bound and can update later; any other value is set once as a
            // fixed local value.
            object value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
