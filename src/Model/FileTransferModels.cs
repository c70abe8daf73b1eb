/*
 * Data shapes for listing stored assets: a response item that describes a root folder, and a paged
 * request whose continuation key is a lastModified value rather than a page number.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class AssetResponse
    {
        public string assetType { get; set; }

        public string rootFolderAssetId { get; set; }

        public string rootFolderOwner { get; set; }

        public string lastModified { get; set; }

        public string rootFolderName { get; set; }

        public int rootFolderSize { get; set; }

        public bool isShared { get; set; }
    }
    public class AssetRequestPaged
    {
        public int pageSize { get; set; }
        public string[] assetTypes { get; set; }
        /// <summary>
        /// Carries the lastModified value to continue from, held as a string just as AssetResponse
        /// reports it.
        /// </summary>
        public NextPageKey nextPageKey { get; set; }
        public string orderBy { get; set; }
        public bool descending { get; set; }
    }
    public class NextPageKey
    {
        public string lastModified { get; set; }
    }
}
