using System.Xml.Serialization;
using Microsoft.EntityFrameworkCore;

namespace GALLANIX.WebServer.Services.DRBackup.Models
{
    /// <summary>
    /// A DR backup file: the item of the Workflow inputs, a database row and an item of the file list
    /// </summary>
    [PrimaryKey(nameof(CompanyId), nameof(SetId), nameof(FileName))]
    public class DRBackupFile
    {
        /// <summary>
        /// Element names match the lower-case elements of the workflow item.
        /// </summary>
        [XmlElement("companyId")]
        public int CompanyId { get; set; }
        [XmlElement("commcellId")]
        public string CommcellId { get; set; }
        [XmlElement("setId")]
        public int SetId { get; set; }
        [XmlElement("fileName")]
        public string FileName { get; set; }
        [XmlElement("sizeInBytes")]
        public long SizeInBytes { get; set; }
        /// <summary>
        /// Made from the key by the handler on finalize, replacing whatever was sent.
        /// </summary>
        public string BlobPath { get; set; }
        /// <summary>
        /// UTC time of the latest finalize.
        /// </summary>
        public DateTime UploadTime { get; set; }
    }

    /// <summary>
    /// A page of DR backup files
    /// </summary>
    public class DRBackupFiles
    {
        public int TotalCount { get; set; }
        public List<DRBackupFile> Files { get; set; }
    }

    /// <summary>
    /// The Workflow inputs of a DR backup file upload setup
    /// </summary>
    [XmlRoot("inputs")]
    public class CVDRBackupSetupRequest
    {
        /// <summary>
        /// The same item shape serves setup and finalize.
        /// </summary>
        [XmlElement("item")]
        public DRBackupFile Item { get; set; }
    }

    /// <summary>
    /// The Workflow inputs of a DR backup file upload close out
    /// </summary>
    [XmlRoot("inputs")]
    public class CVDRBackupFinaizeRequest : CVDRBackupSetupRequest
    {
    }

    /// <summary>
    /// The item of the Workflow outputs; what is not set is left out
    /// </summary>
    public class CVDRBackupOutputItem
    {
        /// <summary>
        /// Set only by finalize.
        /// </summary>
        [XmlElement("storageUrl")]
        public string StorageUrl { get; set; }
        [XmlElement("containerUrl")]
        public string ContainerUrl { get; set; }
        [XmlElement("containerUsername")]
        public string ContainerUsername { get; set; }
        /// <summary>
        /// Setup sends an empty string, not null, so the element is still written; the test expects
        /// it present and empty.
        /// </summary>
        [XmlElement("containerPassword")]
        public string ContainerPassword { get; set; }
        [XmlElement("containerType")]
        public string ContainerType { get; set; }
        [XmlElement("blobPath")]
        public string BlobPath { get; set; }
        [XmlElement("signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// The Workflow outputs of a DR backup file upload setup
    /// </summary>
    [XmlRoot("outputs")]
    public class CVDRBackupSetupResponse
    {
        [XmlElement("item")]
        public CVDRBackupOutputItem Item { get; set; }
    }

    /// <summary>
    /// The Workflow outputs of a DR backup file upload close out
    /// </summary>
    [XmlRoot("outputs")]
    public class CVDRBackupFinalizeResponse : CVDRBackupSetupResponse
    {
    }

    /// <summary>
    /// Download details of a DR backup file
    /// </summary>
    public class CVDRBackupDownloadItem
    {
        public string FileUrl { get; set; }
        public string Signature { get; set; }
    }
}
