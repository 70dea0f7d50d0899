namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Тип доверенного лица
    /// </summary>
    public enum ConfidantType
    {
        /// <summary>
        /// Физическое лицо
        /// </summary>
        PhysicalEntity = 0,

        /// <summary>
        /// Юридическое лицо
        /// </summary>
        LegalEntity = 1,
    }
}
