namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Типы направления документа
    /// </summary>
    public enum DocumentDirection
    {
        /// <summary>
        /// Same names and values as DhGatewayDocumentDirection. ExtDocumentDirection matches by
        /// value only.
        /// </summary>
        UNKNOWN = 0,
        INBOUND = 1,
        OUTBOUND = 2,
        INTERNAL = 3
    }
}
