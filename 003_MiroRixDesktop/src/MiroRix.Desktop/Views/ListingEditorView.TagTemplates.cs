/*
 * Builds in code the controls that show tags in the listing editor: a wrapping panel that holds
 * the items and a rounded chip for each tag. Inside a chip the DataContext is the tag itself, so
 * view-model values and commands are reached through ViewModelBinding, which reads the DataContext
 * of the nearest enclosing UserControl. The chip's background comes from a converter fed three
 * bound values, so it is recomputed when any of them changes. Only TagChip uses the service
 * provider, and only to resolve its localized tooltip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MiroRix.Desktop.Converters;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views
{
    public partial class ListingEditorView : UserControl
    {
        private partial class EditorTemplates
        {
            public static object TagPanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object TagChip(IServiceProvider serviceProvider)
            {
                // A corner radius far larger than any chip height makes both ends fully round,
                // whatever the text length.
                var border = new Border
                {
                    CornerRadius = new CornerRadius(999, 999, 999, 999),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 6, 6)
                };

                var background = new MultiBinding
                {
                    Converter = TagFocusBrushConverter.Instance
                };
                // An empty Binding passes the tag item itself as the first converter input, and
                // the converter reads its inputs by position, so this order must match
                // TagFocusBrushConverter.
                background.Bindings.Add(new Binding());
                background.Bindings.Add(ViewModelBinding("TagOccurrences"));
                background.Bindings.Add(ViewModelBinding("FocusKeyword"));
                border.Bind(Border.BackgroundProperty, background);

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                border.Child = content;

                var label = new TextBlock
                {
                    FontSize = 10,
                    Foreground = new ImmutableSolidColorBrush(0xFF000000),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The label binds to the tag's Length, so the item must expose that property;
                // UiTextConverter turns the value, together with the given parameter, into the
                // shown text.
                label.Bind(TextBlock.TextProperty, new Binding("Length")
                {
                    Converter = UiTextConverter.Instance,
                    ConverterParameter = "m6661070ad76d9c52"
                });
                content.Children.Add(label);

                var focusButton = new Button
                {
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFF000000),
                    FontWeight = FontWeight.Bold,
                    Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0)
                };
                focusButton.Bind(ContentControl.ContentProperty, new Binding());
                var tip = new LocExtension("ma66994b531923731").ProvideValue(serviceProvider);
                // The extension may return either a binding or a plain value, so it is bound in
                // the first case and set directly otherwise.
                if (tip is BindingBase tipBinding)
                    focusButton.Bind(ToolTip.TipProperty, tipBinding);
                else
                    ToolTip.SetTip(focusButton, tip);
                focusButton.Bind(Button.CommandProperty, ViewModelBinding("SetFocusCommand"));
                // Passing the tag itself as the parameter tells the shared command which chip was
                // clicked.
                focusButton.Bind(Button.CommandParameterProperty, new Binding());
                content.Children.Add(focusButton);

                var removeButton = new Button
                {
                    Content = "✕",
                    FontSize = 9,
                    Padding = new Thickness(0, 0, 0, 0),
                    Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Foreground = new ImmutableSolidColorBrush(0xFF000000)
                };
                removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveTagCommand"));
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                content.Children.Add(removeButton);

                return border;
            }

            private static Binding ViewModelBinding(string path)
            {
                // Inside a chip the DataContext is the tag, so for example "RemoveTagCommand"
                // becomes "DataContext.RemoveTagCommand" on the nearest UserControl ancestor.
                return new Binding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }
        }
    }
}
