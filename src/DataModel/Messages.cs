using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Ответ сервера n и выше
    /// </summary>
    public class Messages
    {
        /// <summary>
        /// Есть ли сообщения для загрузки
        /// </summary>
        public bool HasNext;

        /// <summary>
        /// Список сообщений
        /// </summary>
        public List<Message> MessageList { get; set; } = new List<Message>();
    }
}
