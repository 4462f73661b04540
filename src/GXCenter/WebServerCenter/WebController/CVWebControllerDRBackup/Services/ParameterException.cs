namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// A request parameter that is not valid
    /// </summary>
    public class ParameterException : Exception
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ParameterException(string message) : base(message)
        {
        }
    }
}
