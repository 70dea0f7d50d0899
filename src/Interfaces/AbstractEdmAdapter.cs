using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.SimLogger;

namespace RalbeRa.Standard.EdmIntegration.Interfaces
{
    /// <summary>
    /// Base contract every operator adapter implements; the constructor assigns the abstract
    /// Options, so a derived setter runs before the derived constructor body.
    /// </summary>
    public abstract class AbstractEdmAdapter : IDisposable
    {
        /// <summary>
        /// Nothing here assigns the logger, token source or auth token; callers or derived adapters
        /// must set them before use.
        /// </summary>
        public Logger SimLogger { get; set; }

        public CancellationTokenSource CancellationTokenSource { get; set; }
        public abstract IEdmAdapterOptions Options { get; set; }

        public string AuthToken { get; set; }

        /// <summary>
        /// Starts empty rather than null so callers can add to it directly.
        /// </summary>
        public List<string> DocumentTypesForReg { get; set; } = new List<string>();

        /// <summary>
        /// Options is assigned through the abstract property, so the derived override must be ready
        /// to accept a value during base construction.
        /// </summary>
        public AbstractEdmAdapter(IEdmAdapterOptions options)
        {
            this.Options = options;
        }

        /// <summary>
        /// Expected to prepare the adapter before other calls; the result reports whether setup
        /// succeeded.
        /// </summary>
        public abstract bool InitCore();
        /// <summary>
        /// The returned token is not stored automatically; AuthToken has its own setter.
        /// </summary>
        public abstract string GetAuthToken();

        /// <summary>
        /// Возвращает id последнего события в ящике контрагента.
        /// </summary>
        public abstract string GetLastEventId();

        /// <summary>
        /// Возвращает список сообщений из ящика контрагента.
        /// </summary>
        /// <param name="fromEventId">id события, с которого считывается ящик.</param>
        /// <param name="batchSize">размер пачки сообщений.</param>
        public abstract Messages GetMessages(string fromEventId, int batchSize = 30);

        /// <summary>
        /// Метод возвращает сообщение по его идентификатору
        /// </summary>
        public abstract Message GetMessage(string messageId);

        /// <summary>
        /// Метод возвращает документ в сообщении по идентификаторам сообщения и документа
        /// </summary>
        public abstract Document GetDocument(string messageId, string documentId);

        /// <summary>
        /// Метод возвращает контент документа в формате zip-архива
        /// </summary>
        public abstract MemoryStream GetDocumentContent(string messageId, string documentId);

        /// <summary>
        /// Метод возвращает печатную версию в формате zip-архива
        /// </summary>
        public abstract MemoryStream GetPrintform(string messageId, string documentId);

        /// <summary>
        /// Метод возвращает пакет ЭДМ в формате zip-архива
        /// </summary>
        public abstract MemoryStream GetEdmZip(string messageId, string documentId);

        /// <summary>
        /// Метод возвращает ответ после отправки документа по его идентификатору
        /// </summary>
        public abstract MessageSendingResponse SendMessage(Message message);

        /// <summary>
        /// Метод отправляет подписанное согласие на получение документа
        /// </summary>
        public abstract void SendAcceptance(string messageId, string documentId, string signature);

        /// <summary>
        /// Метод отправляет подписанное извещение об уточнении документа
        /// </summary>
        public abstract void SendClarification(string messageId, string documentId, string content, string signature, ClarificationType clarificationType = ClarificationType.CLARIFICATION);

        /// <summary>
        /// Метод отправляет подписанное квитанции о получении ЭД с иными форматами
        /// </summary>
        public abstract void SendReceipt(string messageId, string documentId, string content, string signature);

        /// <summary>
        /// Метод отправляет подписанное извещение об аннулировании согласия на получение документа
        /// </summary>
        public abstract void SendRevocation(string messageId, string documentId, string content, string signature);

        /// <summary>
        /// Метод отправляет подписанное извещение о прослеживаемости товара
        /// </summary>
        public abstract void SendTitle(string messageId, string documentId, string content, string signature);

        /// <summary>
        /// Метод формирует квитанцию о получении документа
        /// </summary>
        public abstract MemoryStream CreateReceipt(string messageId, string documentId, Signer signer);

        /// <summary>
        /// Метод формирует подписанное извещение об уточнении документа
        /// </summary>
        public abstract MemoryStream CreateClarification(string messageId, string documentId, string comment, Signer signer, ClarificationType clarificationType = ClarificationType.CLARIFICATION);

        /// <summary>
        /// Метод формирует подписанное извещение об аннулировании согласия на получение документа
        /// </summary>
        public abstract MemoryStream CreateRevocation(string messageId, string documentId, string comment, Signer signer);

        /// <summary>
        /// Метод формирует подписанное извещение о прослеживаемости товара
        /// </summary>
        public abstract MemoryStream CreateTitle(string messageId, string documentId, string reason, Signer signer);

        /// <summary>
        /// Метод редактирует пакет документов
        /// </summary>
        public abstract void EditPacket(EditPacketRequest EditPacket);

        /// <summary>
        /// Метод получает список файлов в пакете
        /// </summary>
        public abstract HashSet<string> GetPacket(string messageId);

        /// <summary>
        /// Метод формирует список контрагентов
        /// </summary>
        public abstract List<Counterparty> GetCounterparties(CounterpartyStatus? counterpartyStatus = null);

        /// <summary>
        /// Метод получает контрагента по его идентификатору
        /// </summary>
        public abstract Counterparty GetCounterparty(string edoParticipantId);

        /// <summary>
        /// Метод получает наименования и коды всех известных системе ГИД ФСА организаций по ИНН
        /// </summary>
        public abstract List<Counterparty> GetOrganizations(string inn, string kpp = "");

        /// <summary>
        /// Метод получает подразделения контрагента по эдо-идентификатору подразделения контрагента
        /// </summary>
        public abstract List<Department> GetDepartments(string counterpartyId = null);

        /// <summary>
        /// Метод получает подразделение контрагента по id контрагента и коду подразделения контрагента
        /// </summary>
        public abstract Department GetDepartment(string departmentId, string counterpartyId = null);

        //Освобождает неуправляемые ресурсы
        public virtual void Dispose() {}
    }
}
