using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace MiroRix.Desktop.Controls;

/// <summary>HTML description editor: the markup is typed in a text box; the toolbar wraps the selection in bold, italic or a bulleted or numbered list.</summary>
public class DescriptionEditor : DockPanel
{
    /// <summary>Binds the description HTML (two-way: every keystroke reaches the source).</summary>
    public static readonly StyledProperty<string?> HtmlProperty = AvaloniaProperty.Register<DescriptionEditor, string?>(nameof(Html), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>Gets or sets the description HTML.</summary>
    public string? Html { get => GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }

    readonly TextBox _source;
    (int Start, int End) _selection;

    /// <summary>Builds the toolbar and the HTML text box.</summary>
    public DescriptionEditor()
    {
        _source = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, MaxHeight = 420, FontFamily = new FontFamily("monospace") };
        _source.Bind(TextBox.TextProperty, new Binding(nameof(Html)) { Source = this, Mode = BindingMode.TwoWay });
        // Un clic d'outil donne d'abord le focus au panneau, et la zone de texte efface alors sa sélection : on garde la dernière qu'elle avait.
        _source.PropertyChanged += (_, e) => { if (_source.IsFocused && (e.Property == TextBox.SelectionStartProperty || e.Property == TextBox.SelectionEndProperty)) _selection = (_source.SelectionStart, _source.SelectionEnd); };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 6) };
        toolbar.Children.Add(Tool("B", "Gras", "<strong>", "</strong>"));
        toolbar.Children.Add(Tool("I", "Italique", "<em>", "</em>"));
        toolbar.Children.Add(Tool("•", "Liste à puces", "<ul>\n<li>", "</li>\n</ul>"));
        toolbar.Children.Add(Tool("1.", "Liste numérotée", "<ol>\n<li>", "</li>\n</ol>"));
        SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);
        Children.Add(_source);
        Focusable = true;
    }

    /// <summary>Returns the HTML as it stands in the editor once pending input is applied.</summary>
    public Task<string> CommitAsync() => Task.FromResult(Html = _source.Text ?? "");

    /// <summary>Passes focus on to the text box.</summary>
    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        if (!_source.IsFocused) _source.Focus();
    }

    Button Tool(string glyph, string tip, string open, string close)
    {
        var button = new Button { Content = glyph, FontWeight = FontWeight.Bold, MinWidth = 30, Focusable = false };
        ToolTip.SetTip(button, EditorLocalization.Translate(tip));
        button.Click += (_, _) => Wrap(open, close);
        return button;
    }

    /// <summary>Wraps the selected text (or inserts an empty pair at the caret) in the given tags.</summary>
    void Wrap(string open, string close)
    {
        var text = _source.Text ?? "";
        int start = System.Math.Min(_selection.Start, _selection.End), end = System.Math.Max(_selection.Start, _selection.End);
        start = System.Math.Clamp(start, 0, text.Length);
        end = System.Math.Clamp(end, start, text.Length);
        var selected = text[start..end];
        // Outils de liste : chaque ligne non vide de la sélection devient son propre élément <li>.
        if (open.EndsWith("<li>")) selected = string.Join("</li>\n<li>", selected.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        _source.Text = text[..start] + open + selected + close + text[end..];
        _source.Focus();
        _source.SelectionStart = _source.SelectionEnd = start + open.Length + selected.Length;
    }
}
