using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// Base of the web server's controllers
    /// </summary>
    public abstract class CVControllerBase : ControllerBase
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="provider"></param>
        protected CVControllerBase(IServiceProvider provider)
        {
        }

        /// <summary>
        /// Reads a query string parameter converted to T; missing or empty gives the default value
        /// </summary>
        protected T GetConvertParameter<T>(string name, T defaultValue, string caller)
        {
            // A repeated query name comes back joined with commas, so it fails to convert below,
            // the same as a bad value.
            string value = Request.Query[name];
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            try
            {
                // Invariant culture makes a value read the same on any server locale. A value such
                // as "x" for an int throws and lands in the catch.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, caller);
                // The caller is logged first, then a ParameterException is thrown; the status test
                // expects 400 for "companyid=x".
                throw new ParameterException($"Parameter [{name}] has a value [{value}] that is not valid");
            }
        }
    }
}
