using System.ComponentModel.DataAnnotations;

namespace GALLANIX.WebServer.Services.DRBackup.Models
{
    /// <summary>
    /// A request for access to a DR backup set; Status is 1 pending, 2 approved, 3 declined
    /// </summary>
    public class CVDRBackupAccessRequest
    {
        /// <summary>
        /// An int key left at 0 is assigned by the database on insert.
        /// </summary>
        [Key]
        public int RequestId { get; set; }
        public int CompanyId { get; set; }
        public string CommcellId { get; set; }
        public int SetId { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// 1 pending, 2 approved, 3 declined. The list uses 0 as "any status", and nothing here
        /// stores 0.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// UTC time of filing.
        /// </summary>
        public DateTime RequestTime { get; set; }
    }

    /// <summary>
    /// The id of a filed access request
    /// </summary>
    public class CVDRBackupAccessRequestResponse
    {
        public int RequestId { get; set; }
    }

    /// <summary>
    /// A page of access requests
    /// </summary>
    public class CVDRBackupRequests
    {
        public int TotalCount { get; set; }
        public List<CVDRBackupAccessRequest> Requests { get; set; }
    }

    /// <summary>
    /// Approval or decline of an access request
    /// </summary>
    public class CVDRBackupApproval
    {
        public int RequestId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// true sets status 2, false sets 3.
        /// </summary>
        public bool Approve { get; set; }
    }

    /// <summary>
    /// The status of an approved or declined access request
    /// </summary>
    public class CVDRBackupApprovalResponse
    {
        public int RequestId { get; set; }
        public int Status { get; set; }
    }
}
