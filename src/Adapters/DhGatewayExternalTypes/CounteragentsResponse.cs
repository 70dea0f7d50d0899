/*
 * One page of counteragents, with a nullable hasNext flag; each entry carries an index, a status
 * string, a member and the message and document ids of an invitation.
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class CounteragentsResponse
    {
        public bool? hasNext { get; set; }
        public List<CounteragentInfo> counteragents { get; set; }
    }

    internal sealed class CounteragentInfo
    {
        public string counteragentIndex { get; set; }
        public string counteragentStatus { get; set; }
        public InvitationDocument document { get; set; }
        public Member member { get; set; }
    }

    internal sealed class InvitationDocument
    {
        public string messageId { get; set; }
        public string documentId { get; set; }
    }
}
