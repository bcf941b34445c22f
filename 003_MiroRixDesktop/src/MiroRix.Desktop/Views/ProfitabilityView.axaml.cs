using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Converters;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class ProfitabilityView : UserControl
{
}
