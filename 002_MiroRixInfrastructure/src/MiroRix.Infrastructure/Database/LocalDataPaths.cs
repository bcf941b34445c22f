/*
 * Builds per-user paths under the local application data folder for the database, its directory
 * and the logs.
 */
namespace MiroRix.Infrastructure.Database;

/// <summary>Emplacements des données locales.</summary>
public static class LocalDataPaths
{
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroRix", "Data");

    public static string LogsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroRix", "Logs");

    public static string DatabaseFile => Path.Combine(DataDirectory, "mirorix.db");

    public static string ConnectionString
    {
        get
        {
            // Reading the connection string creates the data directory, so the database file can
            // be created on first open. Reading DatabaseFile alone creates nothing.
            Directory.CreateDirectory(DataDirectory);
            return $"Data Source={DatabaseFile}";
        }
    }
}
