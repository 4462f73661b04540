using System.Xml.Linq;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// An error of a handler, answered with its HTTP status code and XML message
    /// </summary>
    public class HandlerException : Exception
    {
        /// <summary>
        /// HTTP status code of the answer
        /// </summary>
        public int HttpStatusCode { get; }

        /// <summary>
        /// The error as XML: &lt;CVDRBackupError errorCode="" errorMessage=""/&gt;
        /// </summary>
        public string xmlMessage { get; }

        /// <summary>
        /// constructor
        /// </summary>
        public HandlerException(int httpStatusCode, string message) : base(message)
        {
            HttpStatusCode = httpStatusCode;
            // XElement escapes quotes, ampersands and angle brackets in the message, so any file
            // name stays attribute text. Status 404 gives errorCode="404".
            xmlMessage = new XElement("CVDRBackupError", new XAttribute("errorCode", httpStatusCode), new XAttribute("errorMessage", message)).ToString();
        }
    }
}
