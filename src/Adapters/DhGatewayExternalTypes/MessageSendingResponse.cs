/*
 * Result of sending a message: the message id and, for each document, its id, statuses and
 * customId.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class MessageSendingResponse
    {
        public string messageId { get; set; }
        public List<DocumentSendingResponse> documents { get; set; }
    }

    internal sealed class DocumentSendingResponse
    {
        public string documentId { get; set; }
        /// <summary>
        /// Defaults to the zero member name of DhGatewayDocumentStatus.
        /// </summary>
        public string documentStatus { get; set; } = "UNKNOWN_STATUS";
        public string receiptStatus { get; set; } = "UNKNOWN_STATUS";
        public string customId { get; set; }
    }
}
