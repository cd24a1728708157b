/*
 * Describes a document by identifier strings and a status, each with a list of association records
 * whose fields are all plain strings.
 */
using System.Collections.Generic;

namespace UtilityCommon {
    public class DocumentMetadata {

        /// <summary>
        /// Starting with an empty list lets callers add associations without checking for null
        /// first.
        /// </summary>
        public DocumentMetadata() {
            associations = new List<Association>();
        }
        public string guidDocument { get; set; }
        public string uuid { get; set; }
        public string status { get; set; }

        public List<Association> associations { get; set; }
    }
    public class Association {
        public string guidRel { get; set; }
        public string guidPer { get; set; }
        public string appType_exp { get; set; }
        public string type_exp { get; set; }
        public string comment_exp { get; set; }
        public string timestamp_exp { get; set; }
    }
}
