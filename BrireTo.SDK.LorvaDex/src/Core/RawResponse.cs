/*
 * Holds the bytes of a device reply along with the success flag, error code and message inherited
 * from QueryResponse, and turns those bytes into JSON. Conversion decodes UTF-8, applies the regex
 * cleanups selected by JsonSanitization flags, optionally cuts a trailing suffix after a '*', then
 * parses; a parse failure is retried once with every cleanup enabled. Failures are appended to
 * ErrorMsg instead of being thrown, parse failures also clear Success, and the Async variants just
 * wrap the synchronous result in a completed task.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class RawResponse : QueryResponse, IRawResponse
    {
        public byte[] Data { get; set; }

        public bool HasData => (this.Data != null && this.Data.Length > 0);

        public RawResponse()
        {
        }

        public RawResponse(byte[] data)
        {
            this.Data = data;
        }

        public RawResponse(IRawResponse raw)
        {
            if (raw != null)
            {
                this.Success  = raw.Success;
                this.Error    = raw.Error;
                this.ErrorMsg = raw.ErrorMsg;

                // Only non-empty data is taken over, so an empty source array leaves Data null and
                // HasData false.
                if (raw.HasData)
                {
                    Data = raw.Data;
                }
            }
        }

        public string CleanRawDataViaRegex(byte[] rawData, JsonSanitization sanitization)
        {
            var r = string.Empty;

            try
            {
                // Null or empty input returns string.Empty without decoding.
                if (rawData != null)
                {
                    if (rawData.Length > 0)
                    {
                        r = Encoding.UTF8.GetString(rawData, 0, rawData.Length);
                        r = this.CleanRawDataViaRegex(r, sanitization);
                    }
                }
            }
            catch (Exception ex)
            {
                // Decoding errors are only recorded in ErrorMsg, and string.Empty is returned.
                var ex2 = ex.ToFullExceptionString(int.MaxValue);
                var msg = $"CleanRawDataViaRegex(): Exception: {ex2}";
                this.ErrorMsg = this.ErrorMsg.AppendMessage(msg);
            }

            return r;
        }

        public string CleanRawDataViaRegex(string result, JsonSanitization sanitization)
        {
            try
            {
                // Order matters: padding removal first turns "a" : +007 into "a":007, which lets
                // the DeletableTokens lookbehind on ": strip the leading zeros to "a":7; invalid
                // tokens such as nan, inf or --- then become -99.9. Each step runs only when its
                // flag bit is set.
                if ((sanitization & JsonSanitization.WhitespacePadding) == JsonSanitization.WhitespacePadding) result = QueryResponse.WhitespacePadding.Replace(result, ":");
                if ((sanitization & JsonSanitization.DeletableTokens) == JsonSanitization.DeletableTokens) result = QueryResponse.DeletableTokens.Replace(result, "");
                if ((sanitization & JsonSanitization.InvalidTokens) == JsonSanitization.InvalidTokens) result = QueryResponse.InvalidTokens.Replace(result, "-99.9");
            }
            catch (Exception ex)
            {
                var ex2 = ex.ToFullExceptionString(int.MaxValue);
                var msg = $"CleanRawDataViaRegex(): Exception: {ex2}";
                this.ErrorMsg = this.ErrorMsg.AppendMessage(msg);
            }

            return result;
        }

        public Task<string> CleanRawDataViaRegexAsync(byte[] rawData, JsonSanitization sanitization)
        {
            return Task.FromResult(this.CleanRawDataViaRegex(rawData, sanitization));
        }

        public string TruncateAtCheckChar(string data)
        {
            // Null input returns null; otherwise the trimmed text is returned, shortened only as
            // below.
            var retVal = data?.Trim();

            try
            {
                if (!string.IsNullOrEmpty(retVal) && retVal.Length >= 4)
                {
                    var expectedIndex = retVal.Length - 4;
                    var checksumIndex = retVal.LastIndexOf("*", System.StringComparison.InvariantCulture);
                    // Cuts only when the last '*' is followed by exactly three characters:
                    // {"a":1}*A1B becomes {"a":1}, while a '*' anywhere else is kept.
                    if (checksumIndex == expectedIndex && checksumIndex >= 0)
                        retVal        = retVal.Substring(0, checksumIndex);
                }
            }
            catch (Exception ex)
            {
                var ex2    = ex.ToFullExceptionString(int.MaxValue);
                var msg    = $"TruncateAtCheckChar(): Exception: {ex2}";
                this.ErrorMsg = this.ErrorMsg.AppendMessage(msg);
            }
            return retVal;
        }

        public Task<string> TruncateAtCheckCharAsync(string data)
        {
            return Task.FromResult(this.TruncateAtCheckChar(data));
        }

        public JToken ConvertRawDataToJson(JsonSanitization sanitization)
        {
            return this.ConvertRawDataToJson(this.Data, sanitization);
        }

        public JToken ConvertRawDataToJson(byte[] rawData, JsonSanitization sanitization)
        {
            JToken returnValue = null;

            if (rawData != null)
            {
                if (rawData.Length > 0)
                {
                    var data = string.Empty;

                    try
                    {
                        data = this.CleanRawDataViaRegex(rawData, sanitization);

                        if ((sanitization & JsonSanitization.CheckChar) == JsonSanitization.CheckChar) data      = this.TruncateAtCheckChar(data);

                        returnValue = JToken.Parse(data);
                    }
                    catch (JsonReaderException ex)
                    {
                        var ex2 = ex.ToFullExceptionString(int.MaxValue);
                        var msg = "ConvertRawDataToJson: JsonReaderException: ";

                        // The first failure logs the raw text and retries with
                        // JsonSanitization.All; that retry lands in the else branch if it fails
                        // too, so recursion stops after one level. Success is left unchanged when
                        // the retry parses.
                        if (sanitization != JsonSanitization.All)
                        {
                            msg = msg.AppendMessage("Invalid json detected, make sure this gets fixed in FW and HLD.");
                            this.ErrorMsg = this.ErrorMsg.AppendMessage($"from RawResponse: {msg}, Sanitization = {sanitization}, rawData = {Encoding.UTF8.GetString(rawData, 0, rawData.Length)}");
                            
                            returnValue = this.ConvertRawDataToJson(rawData, JsonSanitization.All);
                        }
                        else
                        {
                            msg = msg.AppendMessage(ex2);
                            this.Success  = false;
                            this.ErrorMsg = this.ErrorMsg.AppendMessage(msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        var ex2 = ex.ToFullExceptionString(int.MaxValue);
                        var msg = $"ConvertRawDataToJson: Exception: {ex2}";
                        this.Success  = false;
                        this.ErrorMsg = this.ErrorMsg.AppendMessage(msg);
                    }
                }
            }

            // Never returns null: missing data or a failed parse yields an empty JObject, so
            // callers must check Success or ErrorMsg to tell failure from an empty reply.
            return returnValue ?? new JObject();
        }

        public Task<JToken> ConvertRawDataToJsonAsync(JsonSanitization sanitization)
        {
            return this.ConvertRawDataToJsonAsync(this.Data, sanitization);
        }

        public Task<JToken> ConvertRawDataToJsonAsync(byte[] rawData, JsonSanitization sanitization)
        {
            return Task.FromResult(this.ConvertRawDataToJson(rawData, sanitization));
        }

        public JsonResponse JsonResponseFromRawResponse(JsonSanitization sanitization)
        {
            // The constructor copies outcome and bytes from this response; the initializer then
            // replaces Json with a fresh parse of Data, so any tree taken by the constructor is
            // discarded.
            return new JsonResponse(this) { Json = this.ConvertRawDataToJson(sanitization) };
        }

        public Task<JsonResponse> JsonResponseFromRawResponseAsync(JsonSanitization sanitization)
        {
            return Task.FromResult(this.JsonResponseFromRawResponse(sanitization));
        }

        public override string ToString()
        {
            try
            {
                // Shows the bytes as UTF-8 text, falling back to hex digits without dashes, so
                // bytes 0x7B 0x22 become "7B22", if decoding throws.
                return this.HasData ? Encoding.UTF8.GetString(this.Data) : string.Empty;
            }
            catch (Exception ex)
            {
                var _ = ex.ToFullExceptionString(int.MaxValue);
                return this.HasData ? BitConverter.ToString(this.Data).Replace("-", "") : string.Empty;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    // Drops the bytes before QueryResponse clears ErrorMsg; each class keeps its
                    // own disposed flag so both levels run once.
                    this.Data = null;
                }

                this._isDisposed = true;
            }
            base.Dispose(disposing);
        }

        private bool _isDisposed = false;
    }
}
