using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Сообщение
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Идентификатор события в ящике абонента
        /// </summary>
        public string EventId { get; set; }

        /// <summary>
        /// Id сообщения
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Контрагент - отправитель сообщения
        /// </summary>
        public Counterparty Counterparty { get; set; }

        /// <summary>
        /// Список документов
        /// </summary>
        public List<Document> Documents { get; set; }
    }
}
