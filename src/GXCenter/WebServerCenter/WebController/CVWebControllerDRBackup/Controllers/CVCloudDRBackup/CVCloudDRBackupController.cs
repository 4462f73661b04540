using System;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services.DRBackup.Models;

namespace GALLANIX.WebServer.Controllers.CVCloudDRBackup
{
    /// <summary>
    /// GALLANIX Cloud DR Backup Controller 
    /// </summary>
    public class CVCloudDRBackupController : CVControllerBase
    {
        /// <summary>
        /// LoggedInUserId of the current session
        /// </summary>
        private int LoggedInUserId;
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="provider"></param>
        public CVCloudDRBackupController(IServiceProvider provider) : base(provider)
        {
            // userid starts at 0 and is passed by ref, so LoggedInUserId stays 0 unless
            // GetLoggedInUserInfo assigns it; username and token are filled in the same call but
            // only the id is kept.
            int userid = 0;
            string username = string.Empty;
            string token = string.Empty;
            WebSessionInfo.GetLoggedInUserInfo(ref username, ref userid, ref token);
            // The id is captured once per controller instance, and GetCVDRBackupStatusInfo is the
            // only action that reads it.
            LoggedInUserId = userid;
        }

        /// <summary>
        /// Get GALLANIX Cloud DR Backup Files Details
        /// </summary>
        /// <returns></returns>
        [HttpGet("/cvdrbackup/info")]
        public IActionResult GetCVDRbackupDetails()
        {
            // Nothing in this action assigns this variable, so the 400 and 500 responses below
            // carry a null value.
            DRBackupFiles resultData = null;

            try
            {
                // The second argument of each GetConvertParameter call is the fallback for that
                // query key (0 or an empty string), and the third names the calling action.
                int companyid = GetConvertParameter<int>("companyid", 0, "GetCVDRbackupDetails");
                string commcellId = GetConvertParameter<string>("commcellid", string.Empty, "GetCVDRbackupDetails");
                int pageno = GetConvertParameter<int>("pageno", 0, "GetCVDRbackupDetails");
                int pagesize =  GetConvertParameter<int>("pagesize", 0, "GetCVDRbackupDetails");
                // A new handler is created for each call, and whatever it returns becomes the 200
                // body as is.
                return Ok(new CVCloudDRBackupHandler().GetCVDRBackupFilesInfo(companyid, commcellId, pageno, pagesize));
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(GetCVDRbackupDetails));
                // HandlerException carries its own HTTP status code and XML message, and both are
                // passed straight through to the response.
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                // Convert.ToInt16(HttpStatusCode.BadRequest) yields 400; unlike the other two
                // failure branches, parameter errors are not logged.
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                // Any other exception is logged under the action name and answered with 500.
                Logger.Write(Severity.Error, ex, nameof(GetCVDRbackupDetails));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Get download details of a GALLANIX DR Backup file
        /// </summary>
        /// <param name="companyId">Company Id</param>
        /// <param name="setId">Set Id</param>
        /// <param name="fileName">File name</param>
        /// <returns></returns>
        [HttpGet("/cvdrbackup/download")]
        public IActionResult GetCVDRBackupDownloadDetails(int companyId, int setId, string fileName)
        {
            CVDRBackupDownloadItem resultData = null;

            try
            {
                // The keys here are camelCase (companyId, setId, fileName), unlike the lowercase
                // keys used by GetCVDRbackupDetails, so clients must match each action's spelling.
                int companyid = GetConvertParameter<int>("companyId", 0, "GetCVDRBackupDownloadDetails");
                int setid = GetConvertParameter<int>("setId", 0, "GetCVDRBackupDownloadDetails");
                string filename = GetConvertParameter<string>("fileName", string.Empty, "GetCVDRBackupDownloadDetails");
                // setid falls back to 0 and filename to an empty string before both reach
                // GetCVDRBackupDownloadInfo together with companyid.
                return Ok(new CVCloudDRBackupHandler().GetCVDRBackupDownloadInfo(companyid, setid, filename));
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(GetCVDRBackupDownloadDetails));
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(GetCVDRBackupDownloadDetails));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }
        /// <summary>
        /// Get To Check the Cloud DR Backup Upload is allowed or not
        /// </summary>
        /// <returns>To Check upload success</returns>
        [HttpGet("/cvdrbackup/status")]
        public IActionResult GetCVDRBackupStatusInfo()
        {
            // There is no HandlerException branch here, because this action goes to the db context
            // directly rather than through a handler; every failure other than a parameter error
            // becomes 500.
            CVDRBackupStatusInfo resultData = null;
            try
            {
                int companyid = GetConvertParameter<int>("companyid", 0, "GetCVDRBackupStatusInfo");
                string csguid = GetConvertParameter<string>("csguid", "", "GetCVDRBackupStatusInfo");
                // GetService returns null when ICVCloudDRbackupDbContext is not registered, which
                // would throw here and fall into the 500 branch; the session user id from the
                // constructor is passed along with companyid and csguid.
                resultData = HttpContext.RequestServices.GetService<ICVCloudDRbackupDbContext>().GetCVCloudDRBackupStatusInfo(LoggedInUserId, companyid, csguid);
                return Ok(resultData);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(GetCVDRBackupStatusInfo));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Initiate a GALLANIX DR backup information request
        /// </summary>
        /// <param name="request">New request</param>
        /// <returns>DR Backup request details</returns>
        [HttpPost("/cvdrbackup/requests")]
        public IActionResult CreateCVDRBackupRequest([FromBody] CVDRBackupAccessRequest request)
        {
            CVDRBackupAccessRequestResponse resultData = null;

            try
            {
                // The framework-bound request is handed to SubmitDRBackupRequest without any
                // checks in this action.
                return Ok(new CVCloudDRBackupHandler().SubmitDRBackupRequest(request));
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(CreateCVDRBackupRequest));
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(CreateCVDRBackupRequest));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Retrieve the list of pending requests for a customer
        /// </summary>
        /// <returns>DR Backup request details</returns>
        [HttpGet("/cvdrbackup/requests")]
        public IActionResult GetCVDRBackupRequests()
        {
            CVDRBackupRequests resultData = null;
            try
            {
                // Besides company and commcell, this action filters by setId and status and pages
                // by pageNo and pageSize, with each value falling back to 0 or empty.
                int companyid = GetConvertParameter<int>("companyId", 0, "GetCVDRBackupRequests");
                string commcellId = GetConvertParameter<string>("commcellId", string.Empty, "GetCVDRBackupRequests");
                int setid = GetConvertParameter<int>("setId", 0, "GetCVDRBackupRequests");
                int status = GetConvertParameter<int>("status", 0, "GetCVDRBackupRequests");
                int pageNo = GetConvertParameter<int>("pageNo", 0, "GetCVDRBackupRequests");
                int pageSize = GetConvertParameter<int>("pageSize", 0, "GetCVDRBackupRequests");
                return Ok(new CVCloudDRBackupHandler().GetDRBackupRequests(companyid, commcellId, setid, status, pageNo, pageSize));
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(GetCVDRBackupRequests));
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(GetCVDRBackupRequests));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Approve or decline a access
        /// </summary>
        /// <param name="request">The approval item</param>
        /// <returns>Updated approval</returns>
        [HttpPut("/cvdrbackup/requests")]
        public IActionResult ApproveDenyCVDRBackupRequest([FromBody] CVDRBackupApproval request)
        {
            CVDRBackupApprovalResponse resultData = null;

            try
            {
                // The approval body is passed unchanged to ApproveDenyDRBackupRequest, and its
                // response becomes the 200 body.
                return Ok(new CVCloudDRBackupHandler().ApproveDenyDRBackupRequest(request));
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(ApproveDenyCVDRBackupRequest));
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(ApproveDenyCVDRBackupRequest));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Setup GALLANIX DR Backup File Upload
        /// </summary>
        /// <param name="workflowXml">The format of the Cloud DR Backup Workflow request:
        ///     < inputs >
        ///       < item >
        ///         < companyId > < /companyId >
        ///         < setId >0</setId>
        ///         < fileName > < /fileName >
        ///         < sizeInBytes > < /sizeInBytes >
        ///       < /item >
        ///     </inputs >
        ///  The format of the setup result is:
        ///     < outputs>
        ///         < item>
        ///             < containerUrl > Container Url</containerUrl>
        ///             < containerUsername > Container Username </containerUsername>
        ///             < containerPassword > Container Password </containerPassword>
        ///             < containerType > Azure | AWS </containerType>
        ///             < blobPath > Blob Path </blobPath>
        ///             < signature > The Blob URL Signature </signature>
        ///         </item>
        ///    </outputs>
        /// </param>
        /// <returns></returns>
        [HttpPost("/cvdrbackup/setup")]
        public IActionResult SetupCVDRBackupUpload([FromBody] string workflowXml)
        {
            // The request object is built from the inputs element inside the workflow XML, not
            // from the whole body.
            CVDRBackupSetupRequest request;
            var resultData = string.Empty;

            try
            {
                // For a body such as
                // <req><options><inputs><item>…</item></inputs></options></req>, this returns the
                // whole <inputs>…</inputs> element as a string.
                string inputs = GetCVDRBackupWorkflowInputs(workflowXml);
                // XmlSerializer accepts this only if CVDRBackupSetupRequest's XML root mapping
                // matches the <inputs> element; any mismatch throws, DeserializeXml rethrows it as
                // InvalidOperationException, and this action answers with 400.
                request = DeserializeXml(inputs, typeof(CVDRBackupSetupRequest)) as CVDRBackupSetupRequest;
                CVDRBackupSetupResponse result = new CVCloudDRBackupHandler().SetupDRBackupUpload(request);
                // The response object becomes indented XML with no declaration and no xsi/xsd
                // namespace attributes, and that string is sent as the 200 body.
                resultData = SerializeXml(result);

                return Ok(resultData);
            }
            catch (InvalidOperationException ioe)
            {
                // This branch is listed first, so it catches more than XML problems: malformed
                // XML, missing inputs and serializer mismatches end here as 400, and so would an
                // InvalidOperationException thrown by the handler.
                Logger.Write(Severity.Error, ioe, nameof(SetupCVDRBackupUpload));
                // Every throw that reaches this branch comes before resultData is assigned, so the
                // 400 body is an empty string.
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(SetupCVDRBackupUpload));
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(SetupCVDRBackupUpload));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Close Out GALLANIX DR Backup File Upload
        /// </summary>
        /// <param name="workflowXml">The format of the Cloud DR Backup Workflow request:
        ///     < inputs >
        ///       < item >
        ///         < companyId > < /companyId >
        ///         < setId >0</setId>
        ///         < fileName > < /fileName >
        ///         < sizeInBytes > < /sizeInBytes >
        ///       < /item >
        ///     </inputs >
        ///  The format of the setup result is:
        ///     < outputs>
        ///         < item>
        ///             < storageUrl > Storage Account Url</storageUrl>
        ///             < containerUrl > Container Url</containerUrl>
        ///             < blobPath > Blob Path </blobPath>
        ///         </item>
        ///    </outputs>
        /// </param>
        /// <returns></returns>
        [HttpPost("/cvdrbackup/finalize")]
        public IActionResult FinalizeCVDRBackupUpload([FromBody] string workflowXml)
        {
            CVDRBackupFinaizeRequest request;
            var resultData = string.Empty;

            try
            {
                // This follows the same pipeline as SetupCVDRBackupUpload: extract the inputs,
                // deserialize them, call the handler and serialize the result.
                string inputs = GetCVDRBackupWorkflowInputs(workflowXml);
                // The <inputs> root must match the XML root mapping of CVDRBackupFinaizeRequest,
                // or the deserialization fails and the action returns 400.
                request = DeserializeXml(inputs, typeof(CVDRBackupFinaizeRequest)) as CVDRBackupFinaizeRequest;
                CVDRBackupFinalizeResponse result = new CVCloudDRBackupHandler().FinalizeDRBackupUpload(request);
                // The finalize response is serialized with the same settings as the setup
                // response.
                resultData = SerializeXml(result);

                return Ok(resultData);
            }
            catch (InvalidOperationException ioe)
            {
                Logger.Write(Severity.Error, ioe, nameof(FinalizeCVDRBackupUpload));
                // As in the setup action, resultData is still empty here, so the 400 response has
                // an empty body.
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (HandlerException hex)
            {
                Logger.Write(Severity.Error, hex, nameof(FinalizeCVDRBackupUpload));
                return StatusCode(hex.HttpStatusCode, hex.xmlMessage);
            }
            catch (ParameterException pe)
            {
                return StatusCode(Convert.ToInt16(HttpStatusCode.BadRequest), resultData);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(FinalizeCVDRBackupUpload));
                return StatusCode(Convert.ToInt16(HttpStatusCode.InternalServerError), resultData);
            }
        }

        /// <summary>
        /// Serialize an object to XML format
        /// </summary>
        /// <typeparam name="T">The object type</typeparam>
        /// <param name="value">The object to convert</param>
        /// <returns></returns>
        private string SerializeXml<T>(T value)
        {
            // The compile-time type name is logged, which can differ from the runtime type that is
            // actually serialized below.
            Logger.Write(Severity.Informational, $"Serializing [{typeof(T).FullName}] object to XML");

            try
            {
                // A namespace set holding only the empty qualified name stops XmlSerializer from
                // adding its default xmlns:xsi and xmlns:xsd declarations to the root element.
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
                // The serializer is built from the runtime type of value rather than from T, so a
                // derived object is written with its own members; a null value throws here and is
                // rethrown as InvalidOperationException.
                XmlSerializer serializer = new XmlSerializer(value.GetType());
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // Leaving out the <?xml …?> declaration means the returned string starts directly
                // with the root element.
                settings.OmitXmlDeclaration = true;

                using (StringWriter textWriter = new StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
                    {
                        serializer.Serialize(xmlWriter, value, namespaces);
                        return textWriter.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried over; the original exception is not attached as an
                // inner exception, so callers lose its type and stack.
                throw new InvalidOperationException(ex.Message);
            }
        }

        /// <summary>
        /// Deserializes an object from XML format
        /// </summary>
        /// <param name="input">The XML to convert</param>
        /// <param name="type">The type of the object</param>
        /// <returns>The deserialized object</returns>
        private Object DeserializeXml(string input, Type type)
        {
            // The full input XML is written to the log before parsing, so whatever the request
            // contained shows up at Informational level.
            Logger.Write(Severity.Informational, $"Deserializing XML [{input}] to [{type.FullName}] object");

            try
            {
                // A new XmlSerializer is constructed for the given type on each call.
                XmlSerializer ser = new XmlSerializer(type);

                using (TextReader reader = new StringReader(input))
                {
                    // The result is typed as object, and callers cast it with as, so an object of
                    // another type would become null instead of throwing.
                    return ser.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(ex.Message);
            }
        }

        /// <summary>
        /// Reads the GALLANIX DR Backup inputs from the Workflow request xml
        /// </summary>
        /// <param name="workflowXml">The Workflow request in XML format</param>
        /// <returns>The inputs</returns>
        private string GetCVDRBackupWorkflowInputs(string workflowXml)
        {
            try
            {
                Logger.Write(Severity.Informational, $"Extracting inputs from GALLANIX DR Backup Workflow request [{workflowXml}]");

                // A null workflowXml makes StringReader throw, and text that is not well-formed
                // XML makes Load throw; both end up as InvalidOperationException through the catch
                // below. A successful load always has a root element.
                XDocument doc = XDocument.Load(new StringReader(workflowXml));
                // Only a direct child of the root named options is examined, whatever the root is
                // called, and names are matched with no namespace.
                XElement optionsRoot = doc.Root.Element("options");
                string inputsXml = string.Empty;

                if (optionsRoot != null)
                {
                    XElement inputsRoot = optionsRoot.Element("inputs");
                    if (inputsRoot != null)
                    {
                        // ToString keeps the inputs element itself along with its children, so the
                        // result is a complete fragment rooted at <inputs>.
                        inputsXml = inputsRoot.ToString();
                    }
                }

                // An element's ToString output is never blank, so this check fires only when
                // options or inputs is missing.
                if (string.IsNullOrWhiteSpace(inputsXml))
                {
                    Logger.Write(Severity.Error, $"No inputs found in GALLANIX DR Backup Workflow request [{workflowXml}]");
                    // The catch below catches this exception and rethrows it with the same
                    // message.
                    throw new InvalidOperationException("Workflow inputs are missing or malformed.");
                }

                return inputsXml;
            }
            catch (Exception ex)
            {
                // Every failure in this method, including the missing-inputs case, leaves as
                // InvalidOperationException, which the setup and finalize actions map to 400.
                throw new InvalidOperationException(ex.Message);
            }
        }
    }
}
