/*
 * Request to change a packet, listing documents to add and documents to remove; each entry carries
 * content and signature strings with their file names.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class PacketUpdatingRequest
    {
        public List<DocumentInPacketUpdatingRequest> addDocs { get; set; }
        public List<DocumentInPacketUpdatingRequest> removeDocs { get; set; }
    }

    internal sealed class DocumentInPacketUpdatingRequest
    {
        public string documentId { get; set; }
        public string content { get; set; }
        public string contentFileName { get; set; }
        public string signature { get; set; }
        public string signatureFileName { get; set; }
    }
}
