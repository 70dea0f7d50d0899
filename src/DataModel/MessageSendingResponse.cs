using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Ответ сервера n и выше
    /// </summary>
    public class MessageSendingResponse
    {
        /// <summary>
        /// Id сообщения
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Список обработанных документов
        /// </summary>
        public List<DocumentSendingResponse> Documents { get; set; }
    }
}
