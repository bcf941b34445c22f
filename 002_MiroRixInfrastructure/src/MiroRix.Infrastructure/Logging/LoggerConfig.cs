using MiroRix.Infrastructure.Database;
using Serilog;

namespace MiroRix.Infrastructure.Logging;

/// <summary>Journal de l'application : un fichier par jour dans le dossier des journaux locaux.</summary>
public static class LoggerConfig
{
    public static ILogger CreateLogger() => new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.File(Path.Combine(LocalDataPaths.LogsDirectory, "mirorix-.log"),
            rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
        .CreateLogger();
}
