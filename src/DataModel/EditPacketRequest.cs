using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Request to add documents to an existing packet identified by MessageId.
    /// </summary>
    public class EditPacketRequest
    {
        /// <summary>
        /// Id сообщения
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Id документа для прикрепления ЭП и файла
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Список приложений для досылки
        /// </summary>
        public List<DocumentEditPacketRequest> AddDocuments { get; set; } = new List<DocumentEditPacketRequest>();
    }

    /// <summary>
    /// One document to add to the packet, with its file content and optional detached signature.
    /// </summary>
    public class DocumentEditPacketRequest
    {
        /// <summary>
        /// Id сообщения
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Id документа для досылки
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Имя файла документа
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Контент документа
        /// </summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// Подпись
        /// </summary>
        public Signature Signature { get; set; }
    }
}
