namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Подсветка реквизита в результатах проверки действительности полномочия
    /// </summary>
    public enum PowerOfAttorneyStatusSeverity
    {
        /// <summary>
        /// Подсветка не задана
        /// </summary>
        UNKNOWNSEVERITY = 0,

        /// <summary>
        /// Информационное сообщение
        /// </summary>
        INFO = 1,

        /// <summary>
        /// Соответствие
        /// </summary>
        SUCCESS = 2,

        /// <summary>
        /// Предупреждение
        /// </summary>
        WARNING = 3,

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        ERROR = 4,
    }
}
