/*
 * Declares async CSV pickers returning a nullable path, one to open a file and one to save under a
 * suggested name.
 */
namespace MiroRix.Desktop.Services;

public interface IFilePickerService
{
    Task<string?> PickCsvToOpenAsync();
    Task<string?> PickCsvToSaveAsync(string suggestedFileName);
}
