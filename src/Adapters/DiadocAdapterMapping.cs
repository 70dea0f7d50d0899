/*
 * Converts values from the external Ext* enums and attribute names into the integration's own
 * DataModel types, using static lookup tables and no methods. Each table is filled by a collection
 * initializer when the class is first used, so a duplicate key would make Add throw and break type
 * initialization. Callers read the dictionaries directly, and an indexer lookup with a key that
 * has no entry throws KeyNotFoundException, while TryGetValue does not. Several tables map more
 * than one external value to the same internal value, so none of them can be inverted safely. The
 * last table is keyed by strings: the enum member names from ToString, plus a literal "Rejected"
 * key that stands for both rejection statuses.
 */
using RalbeRa.Standard.EdmIntegration.DataModel;

namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    /// <summary>
    /// Holds only public static dictionaries, so every table is shared by the whole process and is
    /// not tied to any adapter instance.
    /// </summary>
    internal static class DiadocAdapterMapping
    {
        /// <summary>
        /// Gives one entry per attachment type, each mapping to a distinct DocumentType. Pairs such
        /// as XmlTorg12 to TORG12 and Torg12 to TORG12_NONFORM separate the structured XML variant
        /// from the non-formalized one. An external type added later has no entry until it is
        /// listed here.
        /// </summary>
        public static Dictionary<ExtAttachmentType, DocumentType> ExtDocumentTypeMapping = new()
        {
            { ExtAttachmentType.UnknownAttachmentType, DocumentType.UNKNOWN_TYPE },
            { ExtAttachmentType.Nonformalized, DocumentType.NONFORMALIZED },
            { ExtAttachmentType.XmlTorg12, DocumentType.TORG12 },
            { ExtAttachmentType.XmlTorg12BuyerTitle, DocumentType.TORG12_BUYER_TITLE },
            { ExtAttachmentType.Torg12, DocumentType.TORG12_NONFORM },
            { ExtAttachmentType.Torg13, DocumentType.TORG13 },
            { ExtAttachmentType.UniversalCorrectionDocument, DocumentType.UCD_820 },
            { ExtAttachmentType.UniversalCorrectionDocumentBuyerTitle, DocumentType.UCD_820_BUYER_TITLE },
            { ExtAttachmentType.UniversalCorrectionDocumentRevision, DocumentType.UCD_820_REVISION },
            { ExtAttachmentType.UniversalTransferDocument, DocumentType.UPD_820 },
            { ExtAttachmentType.UniversalTransferDocumentBuyerTitle, DocumentType.UPD_820_BUYER_TITLE },
            { ExtAttachmentType.UniversalTransferDocumentRevision, DocumentType.UPD_820_REVISION },
            { ExtAttachmentType.XmlAcceptanceCertificate, DocumentType.ACT },
            { ExtAttachmentType.XmlAcceptanceCertificateBuyerTitle, DocumentType.ACT_BUYER_TITLE },
            { ExtAttachmentType.AcceptanceCertificate, DocumentType.ACT_NONFORM },
            { ExtAttachmentType.ReconciliationAct, DocumentType.ACT_SVERKI_NONFORM },
            { ExtAttachmentType.Invoice, DocumentType.INVOICE },
            { ExtAttachmentType.InvoiceRevision, DocumentType.INVOICE_REVISION },
            { ExtAttachmentType.InvoiceCorrection, DocumentType.INVOICE_CORRECTION },
            { ExtAttachmentType.InvoiceCorrectionRevision, DocumentType.INVOICE_CORRECTION_REVISION },
            { ExtAttachmentType.Contract, DocumentType.CONTRACT_NONFORM },
            { ExtAttachmentType.SupplementaryAgreement, DocumentType.CONTRACT_AGREEMENT_NONFORM },
            { ExtAttachmentType.ProformaInvoice, DocumentType.PROFORMA_INVOICE_NONFORM },
            { ExtAttachmentType.PriceList, DocumentType.PRICE_LIST },
            { ExtAttachmentType.PriceListAgreement, DocumentType.PRICE_LIST_AGREEMENT },
            { ExtAttachmentType.CertificateRegistry, DocumentType.CERTIFICATE_REGISTRY },
            { ExtAttachmentType.ServiceDetails, DocumentType.SERVICE_DETAILS },
            { ExtAttachmentType.Receipt, DocumentType.RECEIPT },
            { ExtAttachmentType.InvoiceConfirmation, DocumentType.CONFIRMATION },
            { ExtAttachmentType.SignatureRequestRejection, DocumentType.SIGNATURE_REQUEST_REJECTION },
            { ExtAttachmentType.SignatureVerificationReport, DocumentType.SIGNATURE_VERIFICATION_REPORT },
            { ExtAttachmentType.AttachmentComment, DocumentType.COMMENT },
            { ExtAttachmentType.RevocationRequest, DocumentType.REVOCATION_REQUEST },
            { ExtAttachmentType.XmlSignatureRejection, DocumentType.XML_SIGNATURE_REJECTION },
            { ExtAttachmentType.DeliveryFailureNotification, DocumentType.DELIVERY_FAILURE_NOTIFICATION },
            { ExtAttachmentType.PowerOfAttorney, DocumentType.POWER_OF_ATTORNEY },
            { ExtAttachmentType.PowerOfAttorneyStatus, DocumentType.POWER_OF_ATTORNEY_STATUS },
            { ExtAttachmentType.InvoiceCorrectionRequest, DocumentType.CORRECTION_REQUEST },
            { ExtAttachmentType.TrustConnectionRequest, DocumentType.INVITATION_DOCUMENT }
        };
        /// <summary>
        /// Renames attribute keys, and only two entries change the name: "TotalVat" becomes
        /// "SumVat" and "TotalSum" becomes "SumDoc". The other eight keys map to themselves, so
        /// they are listed only to mark them as known. Keys use the default ordinal string
        /// comparison, so "totalvat" finds no entry.
        /// </summary>
        public static Dictionary<string, string> AdditionalAttributesMapping = new()
        {
            { "TotalVat", "SumVat" },
            { "TotalSum", "SumDoc" },
            { "DocumentNumber", "DocumentNumber" },
            { "DocumentDate", "DocumentDate" },
            { "Grounds", "Grounds" },
            { "CurrencyCode", "CurrencyCode" },
            { "ContractType", "ContractType" },
            { "ContractNumber", "ContractNumber" },
            { "ContractDate", "ContractDate" },
            { "ContractPrice", "ContractPrice" }
        };

        /// <summary>
        /// Collapses recipient response statuses into three internal states, and only
        /// WaitingForRecipientSignature maps to SIGN_REQUIRED. NotAcceptable,
        /// WithRecipientSignature and WithRecipientPartiallySignature all become PROCESSED.
        /// Rejected, invalid-signature and unknown responses all become UNKNOWN_STATUS, so an
        /// internal status cannot tell which of them occurred.
        /// </summary>
        public static Dictionary<ExtRecipientResponseStatus, DocumentStatus> ExtDocumentStatusMapping = new()
        {
            { ExtRecipientResponseStatus.WaitingForRecipientSignature,  DocumentStatus.SIGN_REQUIRED},
            { ExtRecipientResponseStatus.RecipientResponseStatusNotAcceptable,  DocumentStatus.PROCESSED},
            { ExtRecipientResponseStatus.RecipientSignatureRequestRejected,  DocumentStatus.UNKNOWN_STATUS},
            { ExtRecipientResponseStatus.WithRecipientSignature,  DocumentStatus.PROCESSED},
            { ExtRecipientResponseStatus.InvalidRecipientSignature,  DocumentStatus.UNKNOWN_STATUS},
            { ExtRecipientResponseStatus.WithRecipientPartiallySignature,  DocumentStatus.PROCESSED},
            { ExtRecipientResponseStatus.RecipientResponseStatusUnknown,  DocumentStatus.UNKNOWN_STATUS},
        };
        /// <summary>
        /// Maps the four directions one to one, so this is the only table here where each internal
        /// value has exactly one source.
        /// </summary>
        public static Dictionary<ExtDocumentDirection, DocumentDirection> ExtDocumentDirectionMapping = new()
        {
            { ExtDocumentDirection.Inbound,  DocumentDirection.INBOUND},
            { ExtDocumentDirection.Outbound,  DocumentDirection.OUTBOUND},
            { ExtDocumentDirection.UnknownDocumentDirection,  DocumentDirection.UNKNOWN},
            { ExtDocumentDirection.Internal,  DocumentDirection.INTERNAL }
        };

        /// <summary>
        /// Both IsRejectedByMe and RejectsMe become REJECTED, which loses which side rejected.
        /// NotInCounteragentList and UnknownCounteragentStatus both become UNKNOWN.
        /// </summary>
        public static Dictionary<ExtCounteragentStatus, CounterpartyStatus> ExtCounterpartyStatusMapping = new()
        {
            { ExtCounteragentStatus.IsMyCounteragent,  CounterpartyStatus.ACTIVE},
            { ExtCounteragentStatus.InvitesMe,  CounterpartyStatus.INVITES_ME},
            { ExtCounteragentStatus.IsInvitedByMe,  CounterpartyStatus.INVITED_BY_ME},
            { ExtCounteragentStatus.IsRejectedByMe,  CounterpartyStatus.REJECTED},
            { ExtCounteragentStatus.RejectsMe,  CounterpartyStatus.REJECTED},
            { ExtCounteragentStatus.NotInCounteragentList,  CounterpartyStatus.UNKNOWN},
            { ExtCounteragentStatus.UnknownCounteragentStatus,  CounterpartyStatus.UNKNOWN }
        };
        
        //Обертка для string ключа от DIADOC (IndexKey) 
        public static Dictionary<string, CounterpartyStatus> CounterpartyStringStatusMapping = new()
        {
            { ExtCounteragentStatus.IsMyCounteragent.ToString(),  CounterpartyStatus.ACTIVE},
            { ExtCounteragentStatus.InvitesMe.ToString(),  CounterpartyStatus.INVITES_ME},
            { ExtCounteragentStatus.IsInvitedByMe.ToString(),  CounterpartyStatus.INVITED_BY_ME},
            { "Rejected",  CounterpartyStatus.REJECTED},
            { ExtCounteragentStatus.NotInCounteragentList.ToString(),  CounterpartyStatus.UNKNOWN},
            { ExtCounteragentStatus.UnknownCounteragentStatus.ToString(),  CounterpartyStatus.UNKNOWN }
        };
    }
}
