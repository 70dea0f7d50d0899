using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    //Список допустимых типов для основных форматов
    public class CommonTypes
    {
        //Список форматированных типов документов
        public static List<DocumentType> FormalDocumentTypes { get; } = new List<DocumentType>
        {
            DocumentType.INVOICE,
            DocumentType.INVOICE_REVISION,
            DocumentType.INVOICE_CORRECTION,
            DocumentType.INVOICE_CORRECTION_REVISION,
            DocumentType.TORG12,
            DocumentType.TORG12_BUYER_TITLE,
            DocumentType.ACT,
            DocumentType.ACT_BUYER_TITLE,
            DocumentType.UPD_820,
            DocumentType.UPD_820_REVISION,
            DocumentType.UPD_820_BUYER_TITLE,
            DocumentType.UCD_820,
            DocumentType.UCD_820_REVISION,
            DocumentType.UCD_820_BUYER_TITLE,
        };

        //Список неформатированных типов документов
        public static List<DocumentType> NonFormalDocumentTypes { get; } = new List<DocumentType>
        {
            DocumentType.ACT_NONFORM,
            DocumentType.ACT_SVERKI_NONFORM,
            DocumentType.CONTRACT_NONFORM,
            DocumentType.CONTRACT_AGREEMENT_NONFORM,
            DocumentType.NONFORMALIZED,
            DocumentType.PROFORMA_INVOICE_NONFORM,
            DocumentType.TORG12_NONFORM,
            DocumentType.PRICE_LIST,
            DocumentType.PRICE_LIST_AGREEMENT,
            DocumentType.CERTIFICATE_REGISTRY,
            DocumentType.TORG13,
            DocumentType.SERVICE_DETAILS,
        };

        //Список вспомогательных типов документов
        public static List<DocumentType> AdditionalDocumentTypes { get; } = new List<DocumentType>
        {
            DocumentType.RECEIPT,
            DocumentType.CONFIRMATION,
            DocumentType.CORRECTION_REQUEST,
            DocumentType.SIGNATURE_REQUEST_REJECTION,
            DocumentType.REVOCATION_REQUEST,
            DocumentType.SIGNATURE,
            DocumentType.XML_SIGNATURE_REJECTION,
            DocumentType.INVITATION_DOCUMENT,
            DocumentType.SIGNATURE_VERIFICATION_REPORT,
            DocumentType.DELIVERY_FAILURE_NOTIFICATION,
            DocumentType.POWER_OF_ATTORNEY,
            DocumentType.POWER_OF_ATTORNEY_STATUS,
        };
    }
}
