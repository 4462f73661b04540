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

        public DRBackupFiles GetCVDRBackupFilesInfo(int companyId, string commcellId, int pageNo, int pageSize) => throw new NotImplementedException();
        public CVDRBackupDownloadItem GetCVDRBackupDownloadInfo(int companyId, int setId, string fileName) => throw new NotImplementedException();
        public CVDRBackupSetupResponse SetupDRBackupUpload(CVDRBackupSetupRequest request) => throw new NotImplementedException();
        public CVDRBackupFinalizeResponse FinalizeDRBackupUpload(CVDRBackupFinaizeRequest request) => throw new NotImplementedException();
        public CVDRBackupAccessRequestResponse SubmitDRBackupRequest(CVDRBackupAccessRequest request) => throw new NotImplementedException();
        public CVDRBackupRequests GetDRBackupRequests(int companyId, string commcellId, int setId, int status, int pageNo, int pageSize) => throw new NotImplementedException();
        public CVDRBackupApprovalResponse ApproveDenyDRBackupRequest(CVDRBackupApproval approval) => throw new NotImplementedException();
    }
}
