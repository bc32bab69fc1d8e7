/*
 * Contract for finding, listing and replacing variable placeholders in JSON text, and for
 * reporting whether a variable file was loaded.
 */
namespace Dravodor.AutoUpdater.Model
{
    public interface IParameterConfigurationService
    {
        bool IsVariableFileLoaded { get; }

        bool HasVariableSignatures(string jsonText);

        string GetMissingVariables(string jsonText);

        string ReplaceVariableSignatures(string jsonText);
    }
}
