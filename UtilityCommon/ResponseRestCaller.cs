/*
 * Carries the outcome of a REST call as a data contract: a status code kept as text, a success
 * flag, the body as text or stream, and error details.
 */
using System.Runtime.Serialization;

namespace UtilityCommon {
    [DataContract]
    public class ResponseRestCaller
    {
        [DataMember]
        public string HttpStatusCode { get; set; }
        [DataMember]
        public bool IsSuccessful { get; set; }
        [DataMember]
        public string Content { get; set; }
        [DataMember]
        public System.IO.Stream RawContent { get; set; }
        [DataMember]
        public System.Exception ErrorException { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
