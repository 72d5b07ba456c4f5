/*
 * Pairs a raw device reply with its parsed JSON tree: construction copies the outcome and bytes of
 * another response, Json comes from that source or is set afterwards by the caller, and disposal
 * drops the tree before the base class drops the bytes.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BrireTo.SDK.LorvaDex.Core.LDConstants;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class JsonResponse : RawResponse, IJsonResponse
    {
        public JToken Json { get; set; }

        public JsonResponse()
        {

        }

        public JsonResponse(IRawResponse raw)
        {
            if (raw != null)
            {
                this.Success  = raw.Success;
                this.Error    = raw.Error;
                this.ErrorMsg = raw.ErrorMsg;

                // Bytes are copied only when non-empty, so an empty source leaves Data null.
                if (raw.HasData)
                {
                    Data = raw.Data;
                }
            }

            // Reuses the source's tree when it is itself a JSON response, else starts with an
            // empty object, so Json is never null after construction.
            this.Json = (raw as IJsonResponse)?.Json ?? new JObject();
        }

        /// <summary>
        /// Takes over a raw reply's outcome and bytes; Json is left for the caller to parse.
        /// </summary>
        public void FromRawResponse(IRawResponse raw)
        {
            this.Success  = raw.Success;
            this.Error    = raw.Error;
            this.ErrorMsg = raw.ErrorMsg;
            this.Data     = raw.Data;
        }

        public override string ToString()
        {
            return this.Json?.ToString() ?? base.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    this.Json = null;
                }

                this._isDisposed = true;
            }

            base.Dispose(disposing);
        }

        private bool _isDisposed = false;
    }
}
