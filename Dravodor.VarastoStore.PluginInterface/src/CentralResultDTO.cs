namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Api request result
    /// </summary>
    public class CentralResultDTO
    {
        /// <summary>
        /// Whether this request was successfull
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Result from request
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Error message if success == false
        /// </summary>
        public string ErrorMessage { get; private set; }


        /// <summary>
        /// Stores the values as given; success, result and message are not checked against each
        /// other, and nothing can change them after construction.
        /// </summary>
        public CentralResultDTO(bool success, object result, string errorMessage)
        {
            Success = success;
            Result = result;
            ErrorMessage = errorMessage;
        }
    }
}
