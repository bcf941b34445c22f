using System.Text;

namespace MiroRix.Application.Listings;

/// <summary>
/// Mini-parseur CSV RFC 4180 (guillemets, virgules et retours ligne dans les
/// valeurs), partage par la lecture et l'ecriture des fichiers d'annonces.
/// </summary>
public static class CsvUtils
{
    /// <summary>
    /// Lit un CSV : retourne l'entete et les lignes de donnees (lignes vides
    /// sautees).
    /// </summary>
    public static (List<string> Header, List<List<string>> Rows) Parse(TextReader reader)
    {
        var records = ParseRecords(reader);
        if (records.Count == 0) return (new List<string>(), new List<List<string>>());
        return (records[0], records.Skip(1).ToList());
    }

    private static List<List<string>> ParseRecords(TextReader reader)
    {
        var records = new List<List<string>>();
        var current = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var fieldStarted = false;
        int? peeked = null;

        // A character held back by PeekChar is returned before reading on, so a lookahead is never
        // lost. This one-character lookahead is how a doubled quote is told apart from a closing
        // quote.
        int ReadChar() => peeked is { } c ? (peeked = null, c).c : reader.Read();
        int PeekChar() => peeked ??= reader.Read();

        while (ReadChar() is var got and not -1)
        {
            var ch = (char)got;

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, "" becomes one literal quote. A lone quote ends quoting, and
                    // any characters after it are still added to the same field.
                    if (PeekChar() == '"') { ReadChar(); field.Append('"'); }
                    else inQuotes = false;
                }
                else field.Append(ch);
                continue;
            }

            switch (ch)
            {
                // Outside quotes, CR is dropped, so CRLF and LF both end a record. Inside quotes
                // it is kept as data.
                case '\r':
                    break;
                // A quote opens quoting only at the very start of a field. A quote elsewhere in
                // the field is literal. fieldStarted stops an empty quoted field from being
                // reopened.
                case '"' when field.Length == 0 && !fieldStarted:
                    inQuotes = true;
                    fieldStarted = true;
                    break;
                case ',':
                    current.Add(field.ToString());
                    field.Clear();
                    fieldStarted = false;
                    break;
                case '\n':
                    current.Add(field.ToString());
                    field.Clear();
                    fieldStarted = false;
                    records.Add(current);
                    current = new List<string>();
                    break;
                default:
                    field.Append(ch);
                    fieldStarted = true;
                    break;
            }
        }

        // This saves the last record when the file has no final newline. After a trailing newline
        // both are empty, so no extra record is added.
        if (field.Length > 0 || current.Count > 0)
        {
            current.Add(field.ToString());
            records.Add(current);
        }

        // This drops lines made of one blank field, such as empty lines. A line of only commas is
        // kept.
        return records.Where(r => r.Count > 1 || !string.IsNullOrWhiteSpace(r.FirstOrDefault())).ToList();
    }

    /// <summary>
    /// Quotes et protege une valeur : ajoute une apostrophe aux valeurs
    /// commencant par = + - @ ou une tabulation (injection CSV/Excel) puis quote RFC 4180 si
    /// necessaire. null est ecrit comme une chaine vide.
    /// </summary>
    public static string FormatField(string value)
    {
        value ??= string.Empty;
        // The apostrophe is added before the quoting test, so it ends up inside the quotes.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t')
            value = "'" + value;
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// Joint les champs d'un enregistrement avec échappement RFC 4180
    /// (virgules, guillemets et retours ligne) et protection contre l'injection CSV/Excel.
    /// </summary>
    public static string FormatRecord(IEnumerable<string> fields)
        => string.Join(",", fields.Select(FormatField));
}
