/*
 * Immutable result of a plugin run: a success flag and the last error message, both fixed by the
 * constructor.
 */
namespace Dravodor.VarastoStore.Model.PluginManagement.DTOs
{
    public class PluginExecutionResult
    {
        public bool Success { get; private set; }
        public string LastError { get; private set; }

        public PluginExecutionResult(bool success, string lastError)
        {
            Success = success;
            LastError = lastError;
        }

        
    }
}
