namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Статус действительности доверенности
    /// </summary>
    public enum PowerOfAttorneyStatusNamedId
    {
        /// <summary>
        /// Статус не определен
        /// </summary>
        UNKNOWNSTATUS = 0,

        /// <summary>
        /// Нет возможности автоматически проверить действительность полномочия
        /// </summary>
        CANNOTBEVALIDATED = 1,

        /// <summary>
        /// Полномочие действительно
        /// </summary>
        ISVALID = 2,

        /// <summary>
        /// Полномочие не действительно
        /// </summary>
        ISNOTVALID = 3,

        /// <summary>
        /// Ошибка при проверке из-за внутреннего сбоя в работе системы
        /// </summary>
        VALIDATIONERROR = 4,
    }
}
