/*
 * Public document status; names and values match DhGatewayDocumentStatus, and zero is unknown.
 */
namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Статусы документа
    /// </summary>
    public enum DocumentStatus
    {
        UNKNOWN_STATUS = 0,
        SIGN_REQUIRED = 1,
        PROCESSED = 2
    }
}
