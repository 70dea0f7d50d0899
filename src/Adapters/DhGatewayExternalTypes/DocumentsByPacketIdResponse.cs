/*
 * Documents of one packet under an index key, each given as a message id and document id pair.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class DocumentsByPacketIdResponse
    {
        public string indexKey { get; set; }
        public List<DocumentsResponse> documents { get; set; }
    }

    internal sealed class DocumentsResponse
    {
        public string messageId { get; set; }
        public string documentId { get; set; }
    }
}
