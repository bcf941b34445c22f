/*
 * Code-behind for an Avalonia user control whose only behaviour is loading its markup-defined
 * content when constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MiroRix.Desktop.Controls;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Models;

namespace MiroRix.Desktop.Views;

public partial class BulkEditorView : UserControl
{
    public BulkEditorView()
    {
        // Loads the paired XAML markup; controls named in that markup are only available after
        // this call.
        InitializeComponent();
    }
}
