/*
 * Describes one received document: ids, departments, the type, direction and status names as
 * strings, and optional attributes.
 */
namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class BasicDocumentReceivingResponse
    {
        public string documentId { get; set; }
        public string fromDepartmentId { get; set; }
        public string toDepartmentId { get; set; }
        /// <summary>
        /// These defaults equal the zero member names of DhGatewayDocumentType,
        /// DhGatewayDocumentDirection and DhGatewayDocumentStatus, so a field left unset still
        /// names an unknown member.
        /// </summary>
        public string documentType { get; set; } = "UNKNOWN_TYPE";
        public string documentDirection { get; set; } = "UNKNOWN";
        public string documentStatus { get; set; } = "UNKNOWN_STATUS";
        public string receiptStatus { get; set; } = "UNKNOWN_STATUS";
        public string customId { get; set; }
        public string notDeliveredEventId { get; set; }
        public string deliveryTimestamp { get; set; }
        public string fileName { get; set; }
        public AdditionalAttributes additionalAttributes { get; set; }
    }

    /// <summary>
    /// Amounts and currency code are nullable, so a missing value stays null rather than zero;
    /// dates stay strings.
    /// </summary>
    internal sealed class AdditionalAttributes
    {
        public string documentDate { get; set; }
        public string documentNumber { get; set; }
        public string grounds { get; set; }
        public double? sumDoc { get; set; }
        public double? sumVat { get; set; }
        public string contractType { get; set; }
        public string contractDate { get; set; }
        public string contractNumber { get; set; }
        public int? currencyCode { get; set; }
    }
}
