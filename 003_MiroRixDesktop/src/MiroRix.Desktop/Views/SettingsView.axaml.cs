/*
 * Avalonia user control whose constructor only builds its layout from the paired markup.
 */
#pragma warning disable CSXS00002, CSXS00005
using Avalonia.Controls;

namespace MiroRix.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
