/*
 * Carries an optional error message and an optional numeric error code.
 */
namespace Dravodor.VarastoStore.Model
{
    class BusinessExceptionDTO
    {
        public string? Message { get; set; }
        public int? ErrorCode { get; set; }
    }
}
