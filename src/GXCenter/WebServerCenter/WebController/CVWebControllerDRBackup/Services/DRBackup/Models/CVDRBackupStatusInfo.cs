using System.ComponentModel.DataAnnotations;

namespace GALLANIX.WebServer.Services.DRBackup.Models
{
    /// <summary>
    /// A CommServe registered for Cloud DR Backup
    /// </summary>
    public class CVDRBackupCommServe
    {
        /// <summary>
        /// One row per CommCell. The status lookup goes by company and GUID, not by this key.
        /// </summary>
        [Key]
        public string CommcellId { get; set; }
        public string CsGuid { get; set; }
        public int CompanyId { get; set; }
    }

    /// <summary>
    /// Whether a CommServe of a company may upload its DR backup
    /// </summary>
    public class CVDRBackupStatusInfo
    {
        public int CompanyId { get; set; }
        public string CsGuid { get; set; }
        public string CommcellId { get; set; }
        public bool UploadAllowed { get; set; }
    }
}
