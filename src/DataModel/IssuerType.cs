namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Тип выдавшего доверенность
    /// </summary>
    public enum IssuerType
    {
        /// <summary>
        /// Юридическое лицо
        /// </summary>
        LegalEntity = 0,

        /// <summary>
        /// Иностранное юридическое лицо
        /// </summary>
        ForeignEntity = 1,

        /// <summary>
        /// Индивидуальный предприниматель
        /// </summary>
        IndividualEntity = 2,

        /// <summary>
        /// Физическое лицо
        /// </summary>
        PhysicalEntity = 3,
    }
}
