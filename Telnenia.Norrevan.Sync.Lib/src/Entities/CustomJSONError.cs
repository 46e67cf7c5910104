/*
 * Holds an error as two settable strings, Campo and Mensagem.
 */
namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    internal class CustomJSONError
    {
        public string Campo { get; set; }
        public string Mensagem { get; set; }
    }
}
