/*
 * Pairs a client ID and an admin login with a log stored as rows of strings.
 */
using System.Collections.Generic;

namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    public class ClientLog
    {
        public int ClientID { get; set; }
        public string AdmLogin { get; set; }
        public List<List<string>> Log { get; set; }

    }
}
