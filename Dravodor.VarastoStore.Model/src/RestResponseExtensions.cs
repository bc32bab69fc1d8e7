/*
 * Builds one diagnostic text from a RestSharp response: status description, error message, status
 * code, exception messages including one inner exception, and the body.
 */
using RestSharp;
using System.Text;

namespace Dravodor.VarastoStore.Model
{
    public static class RestResponseExtensions
    {
        /// <summary>
        /// Every member access is null-conditional, so a null response gives only the fixed labels.
        /// The exception and inner exception messages each end with a line break, which puts the
        /// content label on a new line.
        /// </summary>
        public static string GetDetailedErrorMessage(this RestResponse response)
        {
            StringBuilder strError = new StringBuilder();

            strError.Append(response?.StatusDescription);
            strError.Append(" ");
            strError.Append(response?.ErrorMessage);
            strError.Append("; code: ");
            strError.Append(response?.StatusCode);
            strError.Append("; exception: ");

            if (response?.ErrorException != null)
            {
                strError.AppendLine(response?.ErrorException?.Message);
            }

            if (response?.ErrorException?.InnerException != null)
            {
                strError.AppendLine("Inner exception: ");
                strError.AppendLine(response?.ErrorException.InnerException.Message);
            }

            strError.Append(" content:");
            strError.AppendLine(response?.Content);
            return strError.ToString();
        }
    }
}
