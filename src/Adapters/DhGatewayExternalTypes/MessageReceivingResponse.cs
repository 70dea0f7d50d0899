/*
 * Same shape as MessageByIdReceivingResponse plus an eventId; these are the items of
 * BatchMessageReceivingResponse.messageList.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class MessageReceivingResponse
    {
        public string eventId { get; set; }
        public string messageId { get; set; }
        public Member counteragent { get; set; }
        public List<DocumentReceivingResponse> documents { get; set; }
    }
}
