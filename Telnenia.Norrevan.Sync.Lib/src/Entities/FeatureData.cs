/*
 * Pairs a feature's integer ID with its name; both are settable.
 */
namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    public class FeatureData
    {
        public int FeatureID { get; set; }
        public string Name { get; set; }
    }
}
