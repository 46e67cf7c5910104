/*
 * Snapshot of export progress: a CurrentExportStatus state, the start time, the active client and
 * feature, flags choosing which outputs to produce, and Exported/Total counter pairs per output
 * kind. Its values are read and set from outside and nothing in the type checks them.
 */
using System;

namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    /// <summary>
    /// States listed in declaration order; the enum's numeric values follow that order starting at
    /// 0.
    /// </summary>
    public enum CurrentExportStatus
    {
        WaitingSyncStop,
        WaitingExportStart,
        Exporting,
        Inactive
    }

    public class ExportStatus
    {
        public CurrentExportStatus CurrentStatus { get; set; }

        public DateTime ExportStart { get; set; }
        public int ActiveClientID { get; set; }

        public int ActiveClientFeaturesExported { get; set; }
        public int ActiveClientFeaturesTotal { get; set; }

        public int ActiveClientFeatureID { get; set; }
        public string ActiveClientFeatureName { get; set; }
        /// <summary>
        /// The four flags are independent, so any combination, including none, may be set.
        /// </summary>
        public bool ExportFeatureRowsGeometryAsShapefile { get; set; }
        public bool ExportFeatureRowsGeometryAsKml { get; set; }
        public bool ExportFeatureRowsFiles { get; set; }
        public bool ExportFeatureRowsPhotos { get; set; }
        public bool ExportFeatureRowsLinks { get; set; }

        /// <summary>
        /// Each Exported/Total pair counts rows of the active feature for one output kind.
        /// </summary>
        public int ActiveClientFeatureRowsGeometryExported { get; set; }
        public int ActiveClientFeatureRowsGeometryTotal { get; set; }

        public int ActiveClientFeatureRowsFilesExported { get; set; }
        public int ActiveClientFeatureRowsFilesTotal { get; set; }

        public int ActiveClientFeatureRowsPhotosExported { get; set; }
        public int ActiveClientFeatureRowsPhotosTotal { get; set; }

        public int ActiveClientFeatureRowsLinksExported { get; set; }
        public int ActiveClientFeatureRowsLinksTotal { get; set; }
    }
}
