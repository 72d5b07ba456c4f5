using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Cookie login interface
    /// </summary>
    public interface ICookieJar
    {
        /// <summary>
        /// Sets a session cookie
        /// </summary>
        /// <param name="hostAndPort">Host and port of the meter</param>
        /// <param name="cookie">The cookie to add</param>
        void SetSessionCookie(string hostAndPort, LDCookie cookie);

        /// <summary>
        /// Sets a cookie
        /// </summary>
        /// <param name="hostAndPort">Host and port of the meter</param>
        /// <param name="name">Name of the cookie</param>
        /// <param name="value">Value to store</param>
        /// <param name="maxAge">Maximum age of the cookie</param>
        /// <param name="domain">Domain parameter</param>
        /// <param name="httpOnly">HTTP Only flag</param>
        /// <param name="secure">Secure flag</param>
        void SetCookie(string hostAndPort, string name, string value, int maxAge = 0,
            string domain = "", bool httpOnly = false, bool secure = false);

        /// <summary>
        /// Deletes the session cookie
        /// </summary>
        /// <param name="hostAndPort">Host and port of the meter</param>
        void DeleteSessionCookie(string hostAndPort);
    }
}
