namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Типы документов
    /// </summary>
    public enum DocumentType
    {
        /// <summary>
        /// Mirrors DhGatewayDocumentType member for member, 0 to 40. Zero is UNKNOWN_TYPE, so an
        /// unset value reads as unknown. A new type must be added to both enums with the same
        /// number.
        /// </summary>
        UNKNOWN_TYPE = 0,
        ACT_NONFORM = 1,
        ACT_SVERKI_NONFORM = 2,
        CONTRACT_NONFORM = 3,
        CONTRACT_AGREEMENT_NONFORM = 4,
        NONFORMALIZED = 5,
        INVOICE = 6,
        INVOICE_REVISION = 7,
        INVOICE_CORRECTION = 8,
        INVOICE_CORRECTION_REVISION = 9,
        PROFORMA_INVOICE_NONFORM = 10,
        TORG12_NONFORM = 11,
        TORG12 = 12,
        TORG12_BUYER_TITLE = 13,
        ACT = 14,
        ACT_BUYER_TITLE = 15,
        UPD_820 = 16,
        UPD_820_REVISION = 17,
        UPD_820_BUYER_TITLE = 18,
        UCD_820 = 19,
        UCD_820_REVISION = 20,
        UCD_820_BUYER_TITLE = 21,
        PRICE_LIST = 22,
        PRICE_LIST_AGREEMENT = 23,
        CERTIFICATE_REGISTRY = 24,
        TORG13 = 25,
        SERVICE_DETAILS = 26,
        RECEIPT = 27,
        CONFIRMATION = 28,
        CORRECTION_REQUEST = 29,
        SIGNATURE_REQUEST_REJECTION = 30,
        COMMENT = 31,
        REVOCATION_REQUEST = 32,
        SIGNATURE = 33,
        XML_SIGNATURE_REJECTION = 34,
        INVITATION_DOCUMENT = 35,
        SIGNATURE_VERIFICATION_REPORT = 36,
        DELIVERY_FAILURE_NOTIFICATION = 37,
        POWER_OF_ATTORNEY = 38,
        POWER_OF_ATTORNEY_STATUS = 39,
        OTHER = 40
    }
}
