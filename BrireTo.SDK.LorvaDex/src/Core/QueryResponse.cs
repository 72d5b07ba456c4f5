using System;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using static BrireTo.SDK.LorvaDex.Core.LDConstants;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Base result of a meter query: success flag, error code and accumulated message text. Starts
    /// as not successful with the no-error code.
    /// </summary>
    public class QueryResponse : IQueryResponse, IDisposable
    {
        public bool    Success   { get; set; }
        public LDError Error     { get; set; }
        public string  ErrorMsg  { get; set; }

        protected QueryResponse()
        {
            this.Success = false;
            this.Error   = LDError.HttpLdNoErrorCode;
            this.ErrorMsg= string.Empty;
        }

        ~QueryResponse()
        {
            Dispose(false);
        }

        /// <summary>
        /// Standard dispose pattern; managed state is cleared only when called from Dispose, not
        /// from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    ErrorMsg = null;
                }

                this._isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _isDisposed = false;

        // regex to help us clean up various stuff from um501 response

        // 3.9.3: Added /r to the standalone deletable tokens list
        public static readonly Regex DeletableTokens = new Regex(@"(\\*\\r)|(\r)|((?<=\"":-?)0*(?=[1-9]))", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // remove whitespace padding before numbers
        public static readonly Regex WhitespacePadding = new Regex(@"(\s*:\s*)\+?", RegexOptions.Compiled);

        // replace nan and inf with error state for Cd3(not sure why we don't use the string method here ...it's used in sever places)
        public static readonly Regex InvalidTokens = new Regex(@"(---)|(\b(nan)\b|(-?inf)\b)", RegexOptions.Compiled);
    }
}
