/*
 * Status snapshot filled by ConfigurationData.GenerateSyncStatus: the running state,
 * finished-client messages, client counts, the active client and copied progress counters.
 */
namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    public enum CurrentSyncStatus
    {
        Running,
        Inactive
    }

    public class SyncStatus
    {
        public CurrentSyncStatus CurrentStatus { get; set; }
        /// <summary>
        /// Messages of finished clients joined by newlines with no leading newline; empty when none
        /// have finished.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Counts only clients on the current token, while ClientsTotal counts all clients.
        /// </summary>
        public int ClientsSynchronized { get; set; }
        public int ClientsTotal { get; set; }

        /// <summary>
        /// Remains 0 when no client on the current token is synchronizing.
        /// </summary>
        public int ActiveClientID { get; set; }

        /// <summary>
        /// A Total of -1 comes from a reset and differs from a real count of 0.
        /// </summary>
        public int ActiveClientFeaturesSynchronized { get; set; }
        public int ActiveClientFeaturesTotal { get; set; }

        public int ActiveFeatureDataSynchronized { get; set; }
        public int ActiveFeatureDataTotal { get; set; }

        public int ActiveFeatureFilesSynchronized { get; set; }
        public int ActiveFeatureFilesTotal { get; set; }

        public int ActiveFeaturePhotosSynchronized { get; set; }
        public int ActiveFeaturePhotosTotal { get; set; }

        public int ActiveFeatureLinksSynchronized { get; set; }
        public int ActiveFeatureLinksTotal { get; set; }

        public int ActiveFeatureFileFoldersSynchronized { get; set; }
        public int ActiveFeatureFileFoldersTotal { get; set; }

        public int ActiveFeaturePhotoFoldersSynchronized { get; set; }
        public int ActiveFeaturePhotoFoldersTotal { get; set; }
    }
}
