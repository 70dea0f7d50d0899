namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Вид уточнения
    /// </summary>
    public enum ClarificationType
    {
        /// <summary>
        /// Отказ от подписания
        /// </summary>
        REJECTION = 0,

        /// <summary>
        /// Уточнение
        /// </summary>
        CLARIFICATION = 1
    }
}
