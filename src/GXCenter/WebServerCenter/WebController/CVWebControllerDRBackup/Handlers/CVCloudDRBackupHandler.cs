using Azure.Storage;
using Azure.Storage.Sas;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Services.DRBackup.Models;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Handles the GALLANIX Cloud DR Backup jobs
    /// </summary>
    public class CVCloudDRBackupHandler
    {
        /// <summary>
        /// DRBackupStorage settings read by the start
        /// </summary>
        public static IConfiguration Storage;

        /// <summary>
        /// Url of the container of the DR backup files
        /// </summary>
        private static string ContainerUrl => $"{Storage["StorageUrl"]}/{Storage["ContainerName"]}";

        /// <summary>
        /// Lists the DR backup files of a company and CommCell; 0 or empty means any, page size 0 gives all
        /// </summary>
        public DRBackupFiles GetCVDRBackupFilesInfo(int companyId, string commcellId, int pageNo, int pageSize)
        {
            using CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext();
            // Each filter is skipped when its argument is 0 or empty. Count runs on the filtered
            // query before paging, so TotalCount is every match, not the page size.
            IQueryable<DRBackupFile> files = db.Files.Where(f => (companyId == 0 || f.CompanyId == companyId) && (string.IsNullOrEmpty(commcellId) || f.CommcellId == commcellId));
            // The order covers the whole key (company, set, file name), so pages never overlap.
            // With a.dmp and b.dmp in set 7 and c.dmp in set 8, page 1 of size 1 is b.dmp.
            return new DRBackupFiles { TotalCount = files.Count(), Files = GetPage(files.OrderBy(f => f.CompanyId).ThenBy(f => f.SetId).ThenBy(f => f.FileName), pageNo, pageSize).ToList() };
        }

        /// <summary>
        /// Gives the url and read signature of a recorded DR backup file
        /// </summary>
        public CVDRBackupDownloadItem GetCVDRBackupDownloadInfo(int companyId, int setId, string fileName)
        {
            using CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext();
            // Find takes the key values in the order of the PrimaryKey attribute: company, set,
            // file name.
            DRBackupFile file = db.Files.Find(companyId, setId, fileName)
                ?? throw new HandlerException(StatusCodes.Status404NotFound, $"DR backup file [{fileName}] of set [{setId}] of company [{companyId}] is not found");
            // The signature is a SAS query string for this blob only, with read permission for one
            // hour.
            return new CVDRBackupDownloadItem { FileUrl = $"{ContainerUrl}/{file.BlobPath}", Signature = GetSignature(file.BlobPath, BlobSasPermissions.Read) };
        }

        /// <summary>
        /// Gives the container details and a create and write signature for the upload of a DR backup file
        /// </summary>
        public CVDRBackupSetupResponse SetupDRBackupUpload(CVDRBackupSetupRequest request)
        {
            // The path comes from the item's key fields and never from the caller, so setup and
            // finalize name the same blob.
            string blobPath = GetBlobPath(request.Item);
            return new CVDRBackupSetupResponse
            {
                Item = new CVDRBackupOutputItem
                {
                    ContainerUrl = ContainerUrl,
                    ContainerUsername = Storage["AccountName"],
                    ContainerPassword = string.Empty,
                    ContainerType = "Azure",
                    BlobPath = blobPath,
                    Signature = GetSignature(blobPath, BlobSasPermissions.Create | BlobSasPermissions.Write)
                }
            };
        }

        /// <summary>
        /// Records an uploaded DR backup file; an upload of a recorded file updates its size and time
        /// </summary>
        public CVDRBackupFinalizeResponse FinalizeDRBackupUpload(CVDRBackupFinaizeRequest request)
        {
            DRBackupFile file = request.Item;
            // Any BlobPath the caller sent is replaced by the path made from the key.
            file.BlobPath = GetBlobPath(file);
            file.UploadTime = DateTime.UtcNow;

            using CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext();
            // A key lookup, so a second finalize of the same file updates the row instead of
            // adding a duplicate key.
            DRBackupFile recorded = db.Files.Find(file.CompanyId, file.SetId, file.FileName);
            if (recorded == null)
            {
                db.Files.Add(file);
            }
            else
            {
                // Only size and time change; the CommcellId of the first record stays.
                recorded.SizeInBytes = file.SizeInBytes;
                recorded.UploadTime = file.UploadTime;
            }
            db.SaveChanges();

            return new CVDRBackupFinalizeResponse { Item = new CVDRBackupOutputItem { StorageUrl = Storage["StorageUrl"], ContainerUrl = ContainerUrl, BlobPath = file.BlobPath } };
        }

        /// <summary>
        /// Files a pending access request; the database makes its id
        /// </summary>
        public CVDRBackupAccessRequestResponse SubmitDRBackupRequest(CVDRBackupAccessRequest request)
        {
            // Reset so the database assigns the key. Status is always 1 (pending), whatever the
            // caller sent.
            request.RequestId = 0;
            request.Status = 1;
            request.RequestTime = DateTime.UtcNow;

            using CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext();
            db.Requests.Add(request);
            db.SaveChanges();
            // SaveChanges has filled in the generated RequestId.
            return new CVDRBackupAccessRequestResponse { RequestId = request.RequestId };
        }

        /// <summary>
        /// Lists the access requests; 0 or empty means any, page size 0 gives all
        /// </summary>
        public CVDRBackupRequests GetDRBackupRequests(int companyId, string commcellId, int setId, int status, int pageNo, int pageSize)
        {
            using CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext();
            // A 0 or empty argument skips its filter; status 0 means any status.
            IQueryable<CVDRBackupAccessRequest> requests = db.Requests.Where(r => (companyId == 0 || r.CompanyId == companyId)
                && (string.IsNullOrEmpty(commcellId) || r.CommcellId == commcellId) && (setId == 0 || r.SetId == setId) && (status == 0 || r.Status == status));
            // Ordered by id, so pages follow filing order.
            return new CVDRBackupRequests { TotalCount = requests.Count(), Requests = GetPage(requests.OrderBy(r => r.RequestId), pageNo, pageSize).ToList() };
        }

        /// <summary>
        /// Approves (status 2) or declines (status 3) an access request of a company
        /// </summary>
        public CVDRBackupApprovalResponse ApproveDenyDRBackupRequest(CVDRBackupApproval approval)
        {
            using CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext();
            // Both id and company must match, so a request of another company gives 404 like a
            // missing one.
            CVDRBackupAccessRequest request = db.Requests.FirstOrDefault(r => r.RequestId == approval.RequestId && r.CompanyId == approval.CompanyId)
                ?? throw new HandlerException(StatusCodes.Status404NotFound, $"Access request [{approval.RequestId}] of company [{approval.CompanyId}] is not found");
            request.Status = approval.Approve ? 2 : 3;
            db.SaveChanges();
            return new CVDRBackupApprovalResponse { RequestId = request.RequestId, Status = request.Status };
        }

        /// <summary>
        /// Page pageNo, counted from 0, of pageSize items; page size 0 gives all
        /// </summary>
        private static IQueryable<T> GetPage<T>(IQueryable<T> query, int pageNo, int pageSize)
        {
            // Pages count from 0. Page 2 of size 10 skips 20 rows and takes 10.
            return pageSize == 0 ? query : query.Skip(pageNo * pageSize).Take(pageSize);
        }

        /// <summary>
        /// Path of a DR backup file in the container
        /// </summary>
        private static string GetBlobPath(DRBackupFile file)
        {
            // Company 10, set 7 and "dr.dmp" give "10/SET_7/dr.dmp".
            return $"{file.CompanyId}/SET_{file.SetId}/{file.FileName}";
        }

        /// <summary>
        /// SAS query string for one blob, valid for one hour
        /// </summary>
        private static string GetSignature(string blobPath, BlobSasPermissions permissions)
        {
            // Expiry is one hour after now in UTC. The signature is bound to this container and
            // blob name.
            BlobSasBuilder sas = new BlobSasBuilder(permissions, DateTimeOffset.UtcNow.AddHours(1)) { BlobContainerName = Storage["ContainerName"], BlobName = blobPath };
            // Signed with the account name and key from the settings; both must be present.
            return sas.ToSasQueryParameters(new StorageSharedKeyCredential(Storage["AccountName"], Storage["AccountKey"])).ToString();
        }
    }
}
