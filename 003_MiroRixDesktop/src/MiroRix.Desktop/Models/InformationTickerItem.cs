/*
 * Immutable ticker entry: its text plus an optional command and command parameter.
 */
using System.Windows.Input;

namespace MiroRix.Desktop.Models;

public sealed record InformationTickerItem(
    string Text,
    ICommand? Command = null,
    object? Parameter = null);
