/*
 * Translates values from the gateway's external types into the program's own DataModel types,
 * using public static lookup tables for document type, document status, document direction and
 * counterparty status, plus a string table of additional-attribute names. Each entry pairs a
 * gateway member with the DataModel member of the same name. Callers look a gateway value up by
 * key. Any key without an entry is simply absent, and a Dictionary indexer lookup on an absent key
 * throws KeyNotFoundException.
 */
namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    using System.Collections.Generic;
    using DataModel;
    using DhGatewayExternalTypes;

    /// <summary>
    /// The static field initializers run once per process, before the class is first used. Every
    /// caller then reads the same dictionary instances, so a change made to any table at run time
    /// is seen everywhere.
    /// </summary>
    internal static class DhGatewayAdapterMapping
    {
        /// <summary>
        /// Members are paired explicitly by key rather than cast, so the two enums need not share
        /// numeric values. For example, DhGatewayDocumentType.UPD_820_REVISION yields
        /// DataModel.DocumentType.UPD_820_REVISION whatever integers stand behind them. A member
        /// added to DhGatewayDocumentType gets a DataModel counterpart only once a pair for it is
        /// added here. UNKNOWN_TYPE and OTHER are separate keys with separate results, so neither
        /// serves as a fallback for unlisted values.
        /// </summary>
        public static Dictionary<DhGatewayDocumentType, DataModel.DocumentType> DocumentTypeMapping = new()
        {
            { DhGatewayDocumentType.UNKNOWN_TYPE, DataModel.DocumentType.UNKNOWN_TYPE },
            { DhGatewayDocumentType.NONFORMALIZED, DataModel.DocumentType.NONFORMALIZED },
            { DhGatewayDocumentType.TORG12, DataModel.DocumentType.TORG12 },
            { DhGatewayDocumentType.TORG12_BUYER_TITLE, DataModel.DocumentType.TORG12_BUYER_TITLE },
            { DhGatewayDocumentType.TORG12_NONFORM, DataModel.DocumentType.TORG12_NONFORM },
            { DhGatewayDocumentType.TORG13, DataModel.DocumentType.TORG13 },
            { DhGatewayDocumentType.UCD_820, DataModel.DocumentType.UCD_820 },
            { DhGatewayDocumentType.UCD_820_BUYER_TITLE, DataModel.DocumentType.UCD_820_BUYER_TITLE },
            { DhGatewayDocumentType.UCD_820_REVISION, DataModel.DocumentType.UCD_820_REVISION },
            { DhGatewayDocumentType.UPD_820, DataModel.DocumentType.UPD_820 },
            { DhGatewayDocumentType.UPD_820_BUYER_TITLE, DataModel.DocumentType.UPD_820_BUYER_TITLE },
            { DhGatewayDocumentType.UPD_820_REVISION, DataModel.DocumentType.UPD_820_REVISION },
            { DhGatewayDocumentType.ACT, DataModel.DocumentType.ACT },
            { DhGatewayDocumentType.ACT_BUYER_TITLE, DataModel.DocumentType.ACT_BUYER_TITLE },
            { DhGatewayDocumentType.ACT_NONFORM, DataModel.DocumentType.ACT_NONFORM },
            { DhGatewayDocumentType.ACT_SVERKI_NONFORM, DataModel.DocumentType.ACT_SVERKI_NONFORM },
            { DhGatewayDocumentType.INVOICE, DataModel.DocumentType.INVOICE },
            { DhGatewayDocumentType.INVOICE_REVISION, DataModel.DocumentType.INVOICE_REVISION },
            { DhGatewayDocumentType.INVOICE_CORRECTION, DataModel.DocumentType.INVOICE_CORRECTION },
            { DhGatewayDocumentType.INVOICE_CORRECTION_REVISION, DataModel.DocumentType.INVOICE_CORRECTION_REVISION },
            { DhGatewayDocumentType.CONTRACT_NONFORM, DataModel.DocumentType.CONTRACT_NONFORM },
            { DhGatewayDocumentType.CONTRACT_AGREEMENT_NONFORM, DataModel.DocumentType.CONTRACT_AGREEMENT_NONFORM },
            { DhGatewayDocumentType.PROFORMA_INVOICE_NONFORM, DataModel.DocumentType.PROFORMA_INVOICE_NONFORM },
            { DhGatewayDocumentType.PRICE_LIST, DataModel.DocumentType.PRICE_LIST },
            { DhGatewayDocumentType.PRICE_LIST_AGREEMENT, DataModel.DocumentType.PRICE_LIST_AGREEMENT },
            { DhGatewayDocumentType.CERTIFICATE_REGISTRY, DataModel.DocumentType.CERTIFICATE_REGISTRY },
            { DhGatewayDocumentType.SERVICE_DETAILS, DataModel.DocumentType.SERVICE_DETAILS },
            { DhGatewayDocumentType.RECEIPT, DataModel.DocumentType.RECEIPT },
            { DhGatewayDocumentType.CONFIRMATION, DataModel.DocumentType.CONFIRMATION },
            { DhGatewayDocumentType.SIGNATURE_REQUEST_REJECTION, DataModel.DocumentType.SIGNATURE_REQUEST_REJECTION },
            { DhGatewayDocumentType.SIGNATURE_VERIFICATION_REPORT, DataModel.DocumentType.SIGNATURE_VERIFICATION_REPORT },
            { DhGatewayDocumentType.COMMENT, DataModel.DocumentType.COMMENT },
            { DhGatewayDocumentType.REVOCATION_REQUEST, DataModel.DocumentType.REVOCATION_REQUEST },
            { DhGatewayDocumentType.XML_SIGNATURE_REJECTION, DataModel.DocumentType.XML_SIGNATURE_REJECTION },
            { DhGatewayDocumentType.DELIVERY_FAILURE_NOTIFICATION, DataModel.DocumentType.DELIVERY_FAILURE_NOTIFICATION },
            { DhGatewayDocumentType.POWER_OF_ATTORNEY, DataModel.DocumentType.POWER_OF_ATTORNEY },
            { DhGatewayDocumentType.POWER_OF_ATTORNEY_STATUS, DataModel.DocumentType.POWER_OF_ATTORNEY_STATUS },
            { DhGatewayDocumentType.SIGNATURE, DataModel.DocumentType.SIGNATURE },
            { DhGatewayDocumentType.CORRECTION_REQUEST, DataModel.DocumentType.CORRECTION_REQUEST },
            { DhGatewayDocumentType.INVITATION_DOCUMENT, DataModel.DocumentType.INVITATION_DOCUMENT },
            { DhGatewayDocumentType.OTHER, DataModel.DocumentType.OTHER }
        };

        /// <summary>
        /// словарь преобразует вызовы к дополнительным реквизитам документа
        /// используется только при отправке документов.
        /// в случае полуение - внешнее API уже возвращает список класса DataModel.DocumentAttribute
        /// преобразовать название "DhGatewayDocumentType.NameAttribute" к "DataModel.DocumentAttribute.NameAttribute"
        /// </summary>
        public static Dictionary<string, string> AdditionalAttributesMapping = new()
        {
            { "SumVat", "SumVat" },
            { "SumDoc", "SumDoc" },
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
        /// Only SIGN_REQUIRED, PROCESSED and UNKNOWN_STATUS have entries. Looking up any other
        /// gateway status through the indexer throws rather than falling back to UNKNOWN_STATUS.
        /// </summary>
        public static Dictionary<DhGatewayDocumentStatus, DocumentStatus> DocumentStatusMapping = new()
        {
            { DhGatewayDocumentStatus.SIGN_REQUIRED, DataModel.DocumentStatus.SIGN_REQUIRED },
            { DhGatewayDocumentStatus.PROCESSED, DataModel.DocumentStatus.PROCESSED },
            { DhGatewayDocumentStatus.UNKNOWN_STATUS, DataModel.DocumentStatus.UNKNOWN_STATUS },
        };

        /// <summary>
        /// UNKNOWN and INTERNAL map to their own DataModel members instead of being folded into
        /// INBOUND or OUTBOUND. Code that branches on DataModel.DocumentDirection has to handle all
        /// four results.
        /// </summary>
        public static Dictionary<DhGatewayDocumentDirection, DataModel.DocumentDirection> DocumentDirectionMapping = new()
        {
            { DhGatewayDocumentDirection.INBOUND, DataModel.DocumentDirection.INBOUND },
            { DhGatewayDocumentDirection.OUTBOUND, DataModel.DocumentDirection.OUTBOUND },
            { DhGatewayDocumentDirection.UNKNOWN, DataModel.DocumentDirection.UNKNOWN },
            { DhGatewayDocumentDirection.INTERNAL, DataModel.DocumentDirection.INTERNAL },
        };

        /// <summary>
        /// The invitation states keep the same point of view on both sides: INVITES_ME stays
        /// INVITES_ME and INVITED_BY_ME stays INVITED_BY_ME, so they are not swapped on
        /// translation. Among the statuses listed here, only UNKNOWN signals that the relationship
        /// could not be determined.
        /// </summary>
        public static Dictionary<DhGatewayCounterpartyStatus, CounterpartyStatus> CounterpartyStatusMapping = new()
        {
            { DhGatewayCounterpartyStatus.ACTIVE, CounterpartyStatus.ACTIVE },
            { DhGatewayCounterpartyStatus.INVITES_ME, CounterpartyStatus.INVITES_ME },
            { DhGatewayCounterpartyStatus.INVITED_BY_ME, CounterpartyStatus.INVITED_BY_ME },
            { DhGatewayCounterpartyStatus.REJECTED, CounterpartyStatus.REJECTED },
            { DhGatewayCounterpartyStatus.UNKNOWN, CounterpartyStatus.UNKNOWN },
        };

    }
}
