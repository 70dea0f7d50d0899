/*
 * One page of received messages; hasNext is nullable, so an absent flag is null rather than false.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class BatchMessageReceivingResponse
    {
        public bool? hasNext { get; set; }
        public List<MessageReceivingResponse> messageList { get; set; }
    }
}
