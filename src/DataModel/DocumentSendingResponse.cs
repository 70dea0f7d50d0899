namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Ответ сервера n документ
    /// </summary>
    public class DocumentSendingResponse
    {
        /// <summary>
        /// Id документа
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Пользовательский id документа
        /// </summary>
        public string CustomId { get; set; }
    }
}
