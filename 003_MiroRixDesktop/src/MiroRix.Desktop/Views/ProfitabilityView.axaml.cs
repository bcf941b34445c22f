/*
 * Avalonia user control whose constructor only builds its UI from markup.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views;

public partial class ProfitabilityView : UserControl
{
    public ProfitabilityView()
    {
        InitializeComponent();
    }
}
