using System.Collections.Generic;

namespace UtilityCommon {
    public class DocumentMetadata {

        /// <summary>
        /// The associations list starts empty rather than null.
        /// </summary>
        public DocumentMetadata() {
            associations = new List<Association>();
        }
        /// <summary>
        /// All members are private, so only code inside this class can read or set them.
        /// </summary>
        private string guidDocument { get; set; }
        private string uuid { get; set; }
        private string status { get; set; }

        private List<Association> associations { get; set; }
    }
    /// <summary>
    /// Has no access modifier, so it is internal to this assembly.
    /// </summary>
    class Association {
        private string guidRel { get; set; }
        private string guidPer { get; set; }
        private string appType_exp { get; set; }
        private string type_exp { get; set; }
        private string comment_exp { get; set; }
        private string timestamp_exp { get; set; }
    }
}
