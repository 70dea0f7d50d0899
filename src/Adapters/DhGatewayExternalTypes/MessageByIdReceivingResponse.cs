/*
 * One message fetched by id: its id, its counteragent and its documents.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class MessageByIdReceivingResponse
    {
        public string messageId { get; set; }
        public Member counteragent { get; set; }
        public List<DocumentReceivingResponse> documents { get; set; }
    }

    /// <summary>
    /// Same fields and defaults as BasicDocumentReceivingResponse, plus parentDocumentId and
    /// packetId; MessageReceivingResponse uses it as well.
    /// </summary>
    internal sealed class DocumentReceivingResponse
    {
        public string documentId { get; set; }
        public string parentDocumentId { get; set; }
        /// <summary>
        /// The defaults equal the zero member names of the matching DhGateway enums.
        /// </summary>
        public string documentType { get; set; } = "UNKNOWN_TYPE";
        public string documentDirection { get; set; } = "UNKNOWN";
        public string documentStatus { get; set; } = "UNKNOWN_STATUS";
        public string receiptStatus { get; set; } = "UNKNOWN_STATUS";
        public string fromDepartmentId { get; set; }
        public string toDepartmentId { get; set; }
        public string customId { get; set; }
        public string notDeliveredEventId { get; set; }
        public string deliveryTimestamp { get; set; }
        public string packetId { get; set; }
        public string fileName { get; set; }
        public AdditionalAttributes additionalAttributes { get; set; }
    }
}
