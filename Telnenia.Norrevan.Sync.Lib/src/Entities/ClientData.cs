/*
 * Holds one client's sync record: login credentials, sync start and last sync times (null when
 * unset), the last sync message, an in-progress flag and a token.
 */
using System;

namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    public class ClientData
    {
        public int ClientID { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public DateTime? SyncStart { get; set; }
        public DateTime? LastSync { get; set; }
        public string LastSyncMessage { get; set; }
        public bool IsSynchronizing { get; set; }
        public int SyncToken { get; set; }
    }
}
