/*
 * Holds a status message and an optional numeric status code.
 */
namespace TAInstaller.Model
{
    public class ErrorHandler
    {
        public string StatusMessage { get; set; }
        public int? StatusCode { get; set; }
    }
}
