/*
 * Holds a document count together with a list of document metadata entries, which starts empty.
 */
using System.Collections.Generic;

namespace UtilityCommon {
    public class DTOFilteredDocuments
    {
        public DTOFilteredDocuments() {
            metadata = new List<DocumentMetadata>();
        }

        public int numDocuments { get; set; }

        public List<DocumentMetadata> metadata { get; set; }
    }
}
