/*
 * Holds an error as a single settable string, Message.
 */
namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    internal class DefaultJSONError
    {
        public string Message { get; set; }
    }
}
