namespace MiroRix.Infrastructure.Social.Database;

/// <summary>
/// Emplacement de la base du module social, sous le répertoire de données utilisateur.
/// </summary>
public static class SocialDataPaths
{
    public const string DatabaseFileName = "socialstudio.db";

    public static string DataDirectory(string appDataRoot) =>
        Path.Combine(appDataRoot, "Data");

    public static string DatabaseFile(string appDataRoot) =>
        Path.Combine(DataDirectory(appDataRoot), DatabaseFileName);

    /// <summary>Chaîne de connexion effective pour une racine de données donnée.</summary>
    public static string ConnectionString(string appDataRoot)
    {
        Directory.CreateDirectory(DataDirectory(appDataRoot));
        // Create the Data folder first, because SQLite creates a missing database file but not its
        // directory. Calling this has that side effect.
        return "Data Source=" + DatabaseFile(appDataRoot);
    }
}
