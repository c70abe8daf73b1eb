// Part of the cloud stand-in (see Cloud.cs): the users' storage service. It keeps each user's folders
// and files (names and sizes only) and answers from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Brimerel.Sysadex.CloudStandIn
{
    public partial class Cloud
    {
        private const string FolderType = "FOLDER";
        private const string FileType = "FILE";
        private const long TotalQuota = 5L * 1024 * 1024 * 1024;
        private readonly List<Asset> _assets = new List<Asset>();
        private DateTime _lastModified;

        private class Asset
        {
            public string Id { get; } = Guid.NewGuid().ToString();
            public string Owner { get; set; }
            public string Type { get; set; }
            public string Name { get; set; }
            // "" at the user's root
            public string Parent { get; set; }
            public long Size { get; set; }
            public string LastModified { get; set; }
        }

        private (string ReplyAction, Func<object> Answer)? StorageRoute(Device device, string[] action, JObject request) => action switch
        {
            ["user", var p, "createfolder"] => ($"user/{p}/createfolder/status", () => CreateFolder(p, request)),
            ["user", var p, "getassetsv2"] => ($"user/{p}/assetsv2", () => _assets
                .Where(a => a.Owner == p && a.Type == FolderType && a.Parent == "").Select(Describe).ToList()),
            ["user", var p, "folder", var f, "getassets"] => ($"user/{p}/folder/{f}/assets", () => FolderAssets(p, f, request)),
            ["user", var p, "file", "getsecureuploadurl"] => ($"user/{p}/file/secureuploadurl", () => Upload(p, request)),
            ["user", var p, "file", var a, "getsecuredownloadurl"] => ($"user/{p}/file/{a}/securedownloadurl", () => new
            {
                secureDownloadUrl = Url(OwnAsset(p, a, FileType))
            }),
            ["user", var p, "getuserstoragequotainfo"] => ($"user/{p}/userstoragequotainfo", () => Quota(device, p)),
            _ => null
        };

        private object CreateFolder(string principalId, JObject request)
        {
            var parent = ParentFolder(principalId, request);
            _assets.Add(new Asset { Owner = principalId, Type = FolderType, Name = (string)request["folderName"], Parent = parent, LastModified = Now() });
            return request;
        }

        /// <summary>
        /// What the folder holds, of the asked types, ordered by lastModified, those after
        /// nextPageKey, at most pageSize.
        /// </summary>
        private object FolderAssets(string principalId, string folderId, JObject request)
        {
            OwnAsset(principalId, folderId, FolderType);
            var types = request["assetTypes"]?.ToObject<string[]>();
            var after = (string)(request["nextPageKey"] as JObject)?["lastModified"];
            var descending = (bool?)request["descending"] ?? false;
            var pageSize = (int?)request["pageSize"] ?? 0;

            var assets = _assets.Where(a => a.Parent == folderId && (types == null || types.Length == 0 || types.Contains(a.Type)));
            if (after != null)
            {
                assets = assets.Where(a => string.CompareOrdinal(a.LastModified, after) * (descending ? -1 : 1) > 0);
            }
            assets = descending
                ? assets.OrderByDescending(a => a.LastModified, StringComparer.Ordinal)
                : assets.OrderBy(a => a.LastModified, StringComparer.Ordinal);
            return assets.Take(pageSize > 0 ? pageSize : int.MaxValue).Select(Describe).ToList();
        }

        private object Upload(string principalId, JObject request)
        {
            var parent = ParentFolder(principalId, request);
            var file = new Asset
            {
                Owner = principalId, Type = FileType, Name = (string)request["fileName"], Parent = parent,
                Size = (long?)request["fileSize"] ?? 0, LastModified = Now()
            };
            _assets.Add(file);
            return new { secureDownloadUrl = Url(file) };
        }

        private object Quota(Device device, string principalId)
        {
            var usage = _assets.Where(a => a.Owner == principalId && a.Type == FileType).Sum(a => a.Size);
            return new
            {
                totalUsage = usage,
                totalQuota = TotalQuota,
                freeStorageQuota = (TotalQuota - usage).ToString(CultureInfo.InvariantCulture),
                paidStorageQuota = 0,
                applicationUsageDetails = new[] { new { applicationName = device.Type, applicationUsage = usage } }
            };
        }

        /// <summary>
        /// The request's parentAssetId: "" for the user's root, else one of the user's folders.
        /// </summary>
        private string ParentFolder(string principalId, JObject request)
        {
            var parent = (string)request["parentAssetId"] ?? "";
            if (parent != "")
            {
                OwnAsset(principalId, parent, FolderType);
            }
            return parent;
        }

        private Asset OwnAsset(string principalId, string assetId, string type) =>
            _assets.FirstOrDefault(a => a.Id == assetId && a.Owner == principalId && a.Type == type)
                ?? throw new CloudError("NOT_FOUND", principalId + " has no " + type.ToLowerInvariant() + " " + assetId);

        private object Describe(Asset asset) => new
        {
            assetType = asset.Type,
            rootFolderAssetId = asset.Id,
            rootFolderName = asset.Name,
            rootFolderOwner = asset.Owner,
            rootFolderSize = asset.Type == FileType ? asset.Size : _assets.Where(a => a.Parent == asset.Id && a.Type == FileType).Sum(a => a.Size),
            lastModified = asset.LastModified,
            isShared = false
        };

        /// <summary>
        /// Every link points under the reserved .invalid domain, which never resolves, so no bytes
        /// can be sent or fetched with it. The links a storage service gives out are meant to move
        /// a file's content.
        /// </summary>
        private static string Url(Asset file) =>
            "https://storage.cloud.invalid/" + file.Owner + "/" + file.Id + "/" + Uri.EscapeDataString(file.Name ?? "");

        /// <summary>
        /// The time now, always later than the last one given, so that no two assets tie.
        /// </summary>
        private string Now()
        {
            var now = DateTime.UtcNow;
            _lastModified = now > _lastModified ? now : _lastModified.AddTicks(1);
            return _lastModified.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
