using System;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Класс документа
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Идентификатор документа (получается при отправке документа)
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Идентификатор родительского документа
        /// </summary>
        public string ParentDocumentId { get; set; }

        /// <summary>
        /// Код подразделения, отправившего документ
        /// </summary>
        public string FromDepartmentId { get; set; }

        /// <summary>
        /// Пользовательский идентификатор документа
        /// </summary>
        public string CustomId { get; set; }

        /// <summary>
        /// Код подразделения, которому отправили документ
        /// </summary>
        public string ToDepartmentId { get; set; }

        /// <summary>
        /// Время доставки документа
        /// </summary>
        public DateTime? DeliveryTimestamp { get; set; }

        /// <summary>
        /// Тип документа
        /// </summary>
        public DocumentType DocumentType { get; set; }

        /// <summary>
        /// Направление документа - входящий, исходящий
        /// </summary>
        public DocumentDirection DocumentDirection { get; set; }

        /// <summary>
        /// Имя файла документа
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Состояние документа
        /// </summary>
        public DocumentStatus DocumentStatus { get; set; }

        /// <summary>
        /// Дополнительные данные
        /// </summary>
        public AdditionalAttributes AdditionalAttributes { get; set; }

        /// <summary>
        /// Контент документа
        /// </summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// Подпись
        /// </summary>
        public Signature Signature { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment { get; set; }
    }

    /// <summary>
    /// Дополнительные данные
    /// </summary>
    public class AdditionalAttributes
    {
        /// <summary>
        /// Дата документа-основания
        /// </summary>
        public DateTime? DocumentDate { get; set; }

        /// <summary>
        /// Номер документа-основания
        /// </summary>
        public string DocumentNumber { get; set; }

        /// <summary>
        /// Основание действия (основание операции выполненной в документе)
        /// </summary>
        public string Grounds { get; set; }

        /// <summary>
        /// Сумма
        /// </summary>
        public decimal? SumDoc { get; set; }

        /// <summary>
        /// Ставка НДС
        /// </summary>
        public decimal? SumVat { get; set; }

        /// <summary>
        /// Тип контракта
        /// </summary>
        public string ContractType { get; set; }

        /// <summary>
        /// Дата договора
        /// </summary>
        public DateTime? ContractDate { get; set; }

        /// <summary>
        /// Номер договора
        /// </summary>
        public string ContractNumber { get; set; }

        /// <summary>
        /// Код валюты
        /// </summary>
        public int? CurrencyCode { get; set; }
    }
}
