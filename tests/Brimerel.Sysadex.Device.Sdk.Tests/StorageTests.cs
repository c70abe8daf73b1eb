/*
 * Follows one linked user's storage through folder creation, uploads, paging, download links and
 * quota, with every call carrying the user's principalId. The file sizes declared at upload are
 * what the quota and the folder size must add up to. The error list is expected to stay empty
 * until the last request, which must add exactly one IotError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.Sysadex.Device.Sdk.Model;
using Xunit;
using static Brimerel.Sysadex.Device.Sdk.Tests.CloudFixture;

namespace Brimerel.Sysadex.Device.Sdk.Tests
{
    /// <summary>
    /// A linked user's storage and files, on the user's own client, against the cloud stand-in.
    /// </summary>
    public class StorageTests
    {
        [Fact]
        public async Task FoldersFilesPagesAndQuotaFollowWhatTheUserDid()
        {
            var device = Connect(NewDeviceId());
            var errors = new List<Exception>();
            device.IotError += (_, e) => errors.Add(e);
            var p = (await Link(device, "lu.ma")).Entity.principalId;

            // An empty parentAssetId puts the folder at the top level, where GetAssetsV2 then
            // lists it as the only asset.
            var created = await device.CreateFolder(p, new CreateFolderRequest { folderName = "Runs", parentAssetId = "" });
            Assert.Equal("Runs", created.Entity.folderName);
            var folder = Assert.Single((await device.GetAssetsV2(p)).Entity);
            Assert.Equal(("FOLDER", "Runs", p), (folder.assetType, folder.rootFolderName, folder.rootFolderOwner));

            foreach (var (name, size) in new[] { ("a.raw", 100), ("b.raw", 250) })
            {
                // Only the declared fileSize counts toward usage here, since the test sends no
                // file bytes. The returned URL must end with the file name.
                var upload = await device.GetSecureUploadUrl(p, new FileUploadRequest { fileName = name, fileSize = size, fileUploadRequestId = name, parentAssetId = folder.rootFolderAssetId });
                Assert.EndsWith("/" + name, upload.Entity.secureDownloadUrl);
            }
            // Uploads of 100 and 250 give 350, for both the user's total usage and the folder's
            // size.
            Assert.Equal(350, (await device.GetUserStorageQuota(p)).Entity.totalUsage);
            Assert.Equal(350, (await device.GetAssetsV2(p)).Entity[0].rootFolderSize);

            // Pages hold one item ordered by lastModified. The next page starts after the
            // lastModified of the item already seen, so a.raw, uploaded first, comes first.
            var paged = new AssetRequestPaged { pageSize = 1, assetTypes = new[] { "FILE" }, orderBy = "lastModified" };
            var first = Assert.Single((await device.GetAssetsByFolderAssetId(p, folder.rootFolderAssetId, paged)).Entity);
            paged.nextPageKey = new NextPageKey { lastModified = first.lastModified };
            var second = Assert.Single((await device.GetAssetsByFolderAssetId(p, folder.rootFolderAssetId, paged)).Entity);
            Assert.Equal(("a.raw", "b.raw"), (first.rootFolderName, second.rootFolderName));

            var download = await device.GetSecureDownloadUrl(p, second.rootFolderAssetId);
            Assert.EndsWith(second.rootFolderAssetId + "/b.raw", download.Entity.secureDownloadUrl);
            Assert.Empty(errors);

            // A folder has no download URL, so this request returns an Error status and adds the
            // run's only IotError.
            var missing = await device.GetSecureDownloadUrl(p, folder.rootFolderAssetId);
            Assert.Equal(IotMsgStatus.Error, missing.Status);
            Assert.Single(errors);
            device.DisconnectClient();
        }
    }
}
