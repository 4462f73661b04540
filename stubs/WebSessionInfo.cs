// Stand-in for the web server's sign-in session, which this back end does not have:
// nobody is signed in, so the caller's name, user id and token stay as they were given.
namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Sign-in session of the web server
    /// </summary>
    public static class WebSessionInfo
    {
        /// <summary>
        /// Gives the name, user id and token of the signed-in user
        /// </summary>
        public static void GetLoggedInUserInfo(ref string username, ref int userid, ref string token)
        {
        }
    }
}
