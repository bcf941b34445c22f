namespace MiroRix.Application.Listings;

/// <summary>
/// Compte rendu d'un import CSV : nombre de fiches importees et erreurs de ligne.
/// </summary>
public record CsvImportResult(int Imported, List<CsvImportRowError> Errors);

/// <summary>
/// Erreur de lecture d'une ligne du CSV (numero de ligne + motif).
/// </summary>
public record CsvImportRowError(int RowNumber, string Reason);
