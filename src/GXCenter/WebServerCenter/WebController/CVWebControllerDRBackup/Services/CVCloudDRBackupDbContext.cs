using Microsoft.EntityFrameworkCore;
using GALLANIX.WebServer.Services.DRBackup.Models;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Database of the GALLANIX Cloud DR Backup
    /// </summary>
    public interface ICVCloudDRbackupDbContext
    {
        /// <summary>
        /// Tells whether the CommServe of a company may upload its DR backup
        /// </summary>
        CVDRBackupStatusInfo GetCVCloudDRBackupStatusInfo(int userId, int companyId, string csGuid);
    }

    /// <summary>
    /// Database of the GALLANIX Cloud DR Backup on SQLite
    /// </summary>
    public class CVCloudDRBackupDbContext : DbContext, ICVCloudDRbackupDbContext
    {
        /// <summary>
        /// Connection string read by the start
        /// </summary>
        public static string ConnectionString;

        /// <summary>
        /// One table per set: registered CommServes, recorded files, access requests.
        /// </summary>
        public DbSet<CVDRBackupCommServe> CommServes { get; set; }
        public DbSet<DRBackupFile> Files { get; set; }
        public DbSet<CVDRBackupAccessRequest> Requests { get; set; }

        /// <summary>
        /// Opens the database of the connection string
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The static is read each time a context is configured, so contexts made before it is
            // set have no connection string.
            optionsBuilder.UseSqlite(ConnectionString);
        }

        /// <summary>
        /// Tells whether the CommServe of a company may upload its DR backup
        /// </summary>
        public CVDRBackupStatusInfo GetCVCloudDRBackupStatusInfo(int userId, int companyId, string csGuid)
        {
            // Company and GUID must both match. userId takes no part in the answer.
            CVDRBackupCommServe commServe = CommServes.FirstOrDefault(c => c.CompanyId == companyId && c.CsGuid == csGuid);
            // No registration gives UploadAllowed false and CommcellId null.
            return new CVDRBackupStatusInfo { CompanyId = companyId, CsGuid = csGuid, CommcellId = commServe?.CommcellId, UploadAllowed = commServe != null };
        }
    }
}
