/*
 * Data-contract reply from a service that carries a response code, a message string, an optional
 * JSON payload and parse errors. All four are serialized under a fixed contract namespace.
 */
using System.Runtime.Serialization;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Services {
    [DataContract(Namespace = "www.instruments.example/2018/07")]
    public class ServiceReply {
        [DataMember]
        public ServiceResponse Response { get; set; }

        //Kept as a string rather than an enum for now.
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public JObject Json { get; set; }
        [DataMember]
        public ParseError ParseErrors { get; set; }

        /// <summary>
        /// The parameterless form means Success with an empty message and no JSON. No constructor
        /// sets ParseErrors, so it starts at its default.
        /// </summary>
        public ServiceReply() : this(ServiceResponse.Success, string.Empty) {
        }

        public ServiceReply(ServiceResponse reason, string msg) : this(reason, msg, null) {
        }

        public ServiceReply(ServiceResponse reason, string msg, JObject json) {
            Response = reason;
            Message = msg;
            Json = json;
        }
    }
}
