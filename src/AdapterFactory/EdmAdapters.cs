namespace RalbeRa.Standard.EdmIntegration.AdapterFactory
{
    /// <summary>
    /// Поддерживаемые адаптеры
    /// </summary>
    public enum EdmAdapters : int
    {
        /// <summary>
        /// Диадок
        /// </summary>
        DIADOC = 0,

        /// <summary>
        /// ДоксМалЛинк
        /// </summary>
        DHGATEWAY = 1,
    }
}
