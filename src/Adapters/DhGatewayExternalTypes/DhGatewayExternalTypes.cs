/*
 * Holds the response to fetching one document by id: a message id, the counterparty as a Member,
 * and the document body. Member splits a participant into system identifiers and business details.
 */
namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class DocumentByIdReceivingResponse
    {
        public string messageId { get; set; }
        public Member counteragent { get; set; }
        public BasicDocumentReceivingResponse document { get; set; }
    }

    internal sealed class Member
    {
        public SystemMemberProp system { get; set; }
        public BusinessMemberProp business { get; set; }
    }

    internal sealed class SystemMemberProp
    {
        public string boxId { get; set; }
        public string unitCode { get; set; }
        public string edoParticipantId { get; set; }
        public string orgId { get; set; }
    }

    internal sealed class BusinessMemberProp
    {
        public string fullName { get; set; }
        public string shortName { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null instead of reading as 0; kpp below behaves the
        /// same.
        /// </summary>
        public long? inn { get; set; }
        public long? kpp { get; set; }
    }
}
