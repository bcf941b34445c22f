/*
 * Avalonia user control whose constructor only loads its paired AXAML markup.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Views {
    public partial class CustomersView : UserControl
    {
        public CustomersView()
        {
            InitializeComponent();
        }
    }
}
