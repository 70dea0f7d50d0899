namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Подразделение контрагента
    /// </summary>
    public class Department
    {
        /// <summary>
        /// Полное наименование подразделения
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Сокращенное наименование подразделения
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// КПП подразделения
        /// </summary>
        public long? Kpp { get; set; }

        /// <summary>
        /// Идентификатор родительского подразделения
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// Идентификатор подразделения
        /// </summary>
        public string Id { get; set; }
    }
}
