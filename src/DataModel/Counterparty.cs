namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// A counterparty bundles its availability status, operator-side identifiers and legal-entity
    /// details.
    /// </summary>
    public class Counterparty
    {
        /// <summary>
        /// Статус контрагента: 
        /// «Доступен» – контрагент может документооборот;
        /// «Отозвано приглашение» – который отозвал приглашения для подключения к СФ/ПФ/ИУ; 
        /// «Приглашение не принято» – контрагент, не принявший приглашение для подключения к СФ/ПФ/ИУ.
        /// </summary>
        public CounterpartyStatus CounterpartyStatus { get; set; }

        /// <summary>
        /// Системные атрибуты
        /// </summary>
        public System System { get; set; }

        /// <summary>
        /// Атрибуты юр лица
        /// </summary>
        public Business Business { get; set; }
    }

    /// <summary>
    /// Legal-entity details; reused as Attributes in power-of-attorney issuers and confidants.
    /// </summary>
    public class Business
    {
        /// <summary>
        /// Полное наименование юрлица
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Сокращенное наименование юрлица
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// ИНН
        /// </summary>
        public long? Inn { get; set; }

        /// <summary>
        /// КПП
        /// </summary>
        public long? Kpp { get; set; }
    }

    /// <summary>
    /// This name hides System within the namespace, so framework types here must be written with a
    /// global:: qualifier.
    /// </summary>
    public class System
    {
        /// <summary>
        /// Идентификатор абонентского ящика контрагента
        /// </summary>
        public string BoxId { get; set; }

        /// <summary>
        /// Код филиала эдо-контрагента
        /// </summary>
        public string UnitCode { get; set; }

        /// <summary>
        /// Идентификатор участника эдо
        /// </summary>
        public string EdoParticipantId { get; set; }

        /// <summary>
        /// Ид-р организации
        /// </summary>
        public string OrgId { get; set; }
    }
}
