/*
 * A storage quota report with per-application usage, plus request and response shapes for secure
 * download links, file uploads and folder creation.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class UserStorageQuotaInfoResponse
    {
        public ApplicationUsageDetail[] applicationUsageDetails { get; set; }

        /// <summary>
        /// Free quota is a string while paid quota is an int and both totals are long, so they need
        /// conversion before any arithmetic.
        /// </summary>
        public string freeStorageQuota { get; set; }

        public int paidStorageQuota { get; set; }

        public long totalUsage { get; set; }

        public long totalQuota { get; set; }
    }

    public class ApplicationUsageDetail
    {
        public string applicationName { get; set; }

        public long applicationUsage { get; set; }
    }

    public class SecureDownloadUrlResponse
    {
        public string secureDownloadUrl { get; set; }
    }

    public class FileUploadRequest
    {
        public string fileName { get; set; }

        public int fileSize { get; set; }

        public string fileUploadRequestId { get; set; }

        public string parentAssetId { get; set; }
    }

    public class CreateFolderRequest
    {
        public string folderName { get; set; }

        public string parentAssetId { get; set; }
    }

    /// <summary>
    /// Adds nothing, so it reports back the same folderName and parentAssetId fields as the
    /// request.
    /// </summary>
    public class CreateFolderResponse : CreateFolderRequest
    {

    }
}
