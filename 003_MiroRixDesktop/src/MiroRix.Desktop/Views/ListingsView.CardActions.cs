/*
 * Builds the listing card's action buttons and the panel that lays out the cards, entirely in
 * code. Each card's DataContext is one listing, so every button takes its command from the view
 * model of the nearest UserControl ancestor through ViewModelCommand. The listing itself is passed
 * as the command parameter. Localized text and tooltips go through SetLocalized, which handles
 * both kinds of value that LocExtension can produce.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views
{
    public partial class ListingsView : UserControl
    {
        private partial class ListingTemplates
        {
            /// <summary>
            /// Returns a horizontal strip of four buttons. Panel order sets the on-screen order,
            /// left to right: online, edit, duplicate, delete.
            /// </summary>
            public static object CardActions(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2d,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var onlineButton = new Button();
                panel.Children.Add(onlineButton);
                onlineButton.Classes.Add("outline");
                SetLocalized(onlineButton, ContentControl.ContentProperty, new LocExtension("listings_view_online").ProvideValue(serviceProvider));
                onlineButton.Padding = new Thickness(7d, 3d, 7d, 3d);
                onlineButton.MinHeight = 28d;
                // The online button is only visible while the listing's CanPublishToEtsy is true.
                // The other three buttons are always shown.
                onlineButton.Bind(Visual.IsVisibleProperty, new Binding("CanPublishToEtsy"));
                onlineButton.Bind(Button.CommandProperty, ViewModelCommand("ViewOnlineListingCommand"));
                // A path-less Binding passes the card's own DataContext (the listing), so the
                // shared view-model command knows which listing to act on. The same pattern
                // repeats for every button below.
                onlineButton.Bind(Button.CommandParameterProperty, new Binding());

                var editButton = new Button();
                panel.Children.Add(editButton);
                AutomationProperties.SetAutomationId(editButton, "EditListingRow");
                editButton.Classes.Add("iconBtn");
                editButton.Content = "✎";
                SetLocalized(editButton, ToolTip.TipProperty, new LocExtension("m42e37604b638b627").ProvideValue(serviceProvider));
                editButton.Bind(Button.CommandProperty, ViewModelCommand("EditListingCommand"));
                editButton.Bind(Button.CommandParameterProperty, new Binding());

                var duplicateButton = new Button();
                panel.Children.Add(duplicateButton);
                duplicateButton.Classes.Add("iconBtn");
                duplicateButton.Content = "⧉";
                SetLocalized(duplicateButton, ToolTip.TipProperty, new LocExtension("m9d726e2b316de2ac").ProvideValue(serviceProvider));
                duplicateButton.Bind(Button.CommandProperty, ViewModelCommand("DuplicateListingCommand"));
                duplicateButton.Bind(Button.CommandParameterProperty, new Binding());

                var deleteButton = new Button();
                panel.Children.Add(deleteButton);
                deleteButton.Classes.Add("iconBtn");
                deleteButton.Content = "🗑";
                SetLocalized(deleteButton, ToolTip.TipProperty, new LocExtension("m5e5d0216ce0b5b9e").ProvideValue(serviceProvider));
                deleteButton.Bind(Button.CommandProperty, ViewModelCommand("DeleteListingCommand"));
                deleteButton.Bind(Button.CommandParameterProperty, new Binding());

                return panel;
            }

            public static object CardsPanel(IServiceProvider serviceProvider)
            {
                var panel = new WrapPanel();
                // Every card gets a fixed 180×410 slot, so cards line up in a grid whatever their
                // content. Template priority lets a local value still override these sizes.
                panel.SetValue(WrapPanel.ItemWidthProperty, 180d, BindingPriority.Template);
                panel.SetValue(WrapPanel.ItemHeightProperty, 410d, BindingPriority.Template);
                return panel;
            }

            private static Binding ViewModelCommand(string commandName)
            {
                // The card's DataContext is the listing, not the view model, so the binding walks
                // up to the nearest UserControl and reads the named command from that control's
                // DataContext.
                return new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }

            private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, object value)
            {
                // ProvideValue may return either a binding or a plain value. A binding is attached
                // so the property keeps following its source; any other value is set once.
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
