/*
 * Holds the sync service's state: timing values, a running flag, the current SyncToken, the client
 * list and Synchronized/Total counter pairs for the active client and its features.
 * ResetClientStatus and ResetFeatureStatus put those counters back to 0 done and -1 total, and the
 * client-level reset also runs the feature-level one. GenerateSyncStatus reads this state and the
 * clients to build a SyncStatus snapshot, counting only clients whose SyncToken equals the current
 * one. No locking is done here, so concurrent readers and writers see whatever values are set at
 * that moment.
 */
using System;
using System.Collections.Generic;

namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    /// <summary>
    /// Armazena as configurações do serviço.
    /// </summary>
    public class ConfigurationData
    {
        public int WaitIntervalInMinutes { get; set; }
        public DateTime? SyncStart { get; set; }
        public DateTime? LastStep { get; set; }
        public DateTime? LastSync { get; set; }

        /// <summary>
        /// Armazena se o serviço está no processo de sincronização.
        /// </summary>
        public bool IsSynchronizing { get; set; }

        /// <summary>
        /// Armazena o token do sincronismo atual, comparado com o SyncToken de cada cliente.
        /// </summary>
        public int SyncToken { get; set; }

        /// <summary>
        /// Armazena as informações dos clientes do serviço.
        /// </summary>
        public List<ClientData> Clients { get { return _clients; } }
        /// <summary>
        /// Created once with the object; the Clients property has no setter, so callers change this
        /// same list in place and it is never null.
        /// </summary>
        private List<ClientData> _clients = new List<ClientData>();

        /// <summary>
        /// Each feature kind has a Synchronized/Total pair; after a reset Total is -1, which keeps
        /// it distinct from a real count of 0.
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

        /// <summary>
        /// Limpa as informações do Norrevan Sync.
        /// </summary>
        public void ResetClientStatus()
        {
            // Clears the client-level pair first, then delegates so the feature-level pairs are
            // cleared too.
            this.ActiveClientFeaturesSynchronized = 0;
            this.ActiveClientFeaturesTotal = -1;

            this.ResetFeatureStatus();
        }

        /// <summary>
        /// Limpa as informações do Norrevan Sync.
        /// </summary>
        public void ResetFeatureStatus()
        {
            // Touches only the six feature-level pairs, so the client-level counters survive a
            // per-feature reset.
            this.ActiveFeatureDataSynchronized = 0;
            this.ActiveFeatureDataTotal = -1;

            this.ActiveFeatureFilesSynchronized = 0;
            this.ActiveFeatureFilesTotal = -1;

            this.ActiveFeaturePhotosSynchronized = 0;
            this.ActiveFeaturePhotosTotal = -1;

            this.ActiveFeatureLinksSynchronized = 0;
            this.ActiveFeatureLinksTotal = -1;

            this.ActiveFeatureFileFoldersSynchronized = 0;
            this.ActiveFeatureFileFoldersTotal = -1;

            this.ActiveFeaturePhotoFoldersSynchronized = 0;
            this.ActiveFeaturePhotoFoldersTotal = -1;
        }

        public SyncStatus GenerateSyncStatus()
        {
            SyncStatus syncStatus = new SyncStatus();

            syncStatus.CurrentStatus = this.IsSynchronizing ? CurrentSyncStatus.Running : CurrentSyncStatus.Inactive;
            syncStatus.Details = "";
            // Counts every client regardless of token, so ClientsSynchronized, which only counts
            // matching tokens, can never exceed it.
            syncStatus.ClientsTotal = this._clients.Count;
            syncStatus.ClientsSynchronized = 0;
            syncStatus.ActiveClientID = 0;

            foreach (ClientData client in this.Clients)
            {
                // Clients holding an older token are skipped entirely: they count neither as
                // synchronized nor as active.
                if (client.SyncToken == this.SyncToken)
                {
                    if (client.IsSynchronizing)
                    {
                        // If several matching clients are synchronizing, the last one in list
                        // order wins.
                        syncStatus.ActiveClientID = client.ClientID;
                    }
                    else
                    {
                        syncStatus.ClientsSynchronized++;

                        // Each message is prefixed with a newline, e.g. messages "A" then "B"
                        // build "\nA\nB".
                        syncStatus.Details += "\n" + client.LastSyncMessage;
                    }
                }
            }

            if (syncStatus.Details.Length > 0)
            {
                // Drops the single leading newline, so "\nA\nB" becomes "A\nB"; an empty Details
                // is left as is.
                syncStatus.Details = syncStatus.Details.Substring(1);
            }

            // Counters are copied unchanged, so a -1 total set by a reset reaches the snapshot as
            // -1.
            syncStatus.ActiveClientFeaturesSynchronized = this.ActiveClientFeaturesSynchronized;
            syncStatus.ActiveClientFeaturesTotal = this.ActiveClientFeaturesTotal;

            syncStatus.ActiveFeatureDataSynchronized = this.ActiveFeatureDataSynchronized;
            syncStatus.ActiveFeatureDataTotal = this.ActiveFeatureDataTotal;

            syncStatus.ActiveFeatureFilesSynchronized = this.ActiveFeatureFilesSynchronized;
            syncStatus.ActiveFeatureFilesTotal = this.ActiveFeatureFilesTotal;

            syncStatus.ActiveFeaturePhotosSynchronized = this.ActiveFeaturePhotosSynchronized;
            syncStatus.ActiveFeaturePhotosTotal = this.ActiveFeaturePhotosTotal;

            syncStatus.ActiveFeatureLinksSynchronized = this.ActiveFeatureLinksSynchronized;
            syncStatus.ActiveFeatureLinksTotal = this.ActiveFeatureLinksTotal;

            syncStatus.ActiveFeatureFileFoldersSynchronized = this.ActiveFeatureFileFoldersSynchronized;
            syncStatus.ActiveFeatureFileFoldersTotal = this.ActiveFeatureFileFoldersTotal;

            syncStatus.ActiveFeaturePhotoFoldersSynchronized = this.ActiveFeaturePhotoFoldersSynchronized;
            syncStatus.ActiveFeaturePhotoFoldersTotal = this.ActiveFeaturePhotoFoldersTotal;

            return syncStatus;
        }
    }
}
