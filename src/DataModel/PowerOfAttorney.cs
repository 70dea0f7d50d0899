using System;

namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Доверенность
    /// </summary>
    public class PowerOfAttorney
    {
        /// <summary>
        /// Регистрационный номер доверенности
        /// </summary>
        public string RegistrationNumber { get; set; }

        /// <summary>
        /// Дата вступления действия доверенности
        /// </summary>
        public DateTime? Start { get; set; }

        /// <summary>
        /// Когда она прекратится
        /// </summary>
        public DateTime? Expire { get; set; }

        /// <summary>
        /// Является ли доверенность по умолчанию для данного доверенного лица
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// От кого доверенность
        /// </summary>
        public Issuer Issuer { get; set; }

        /// <summary>
        /// Кому
        /// </summary>
        public Confidant Confidant { get; set; }

        /// <summary>
        /// Статус доверенности
        /// </summary>
        public PowerOfAttorneyStatus Status { get; set; }
    }

    /// <summary>
    /// Доверитель
    /// </summary>
    public class Issuer
    {
        /// <summary>
        /// Тип доверителя
        /// </summary>
        public IssuerType? IssuerType { get; set; }

        //https://developer.kontur.ru/doc/diadoc.mchd.protocol/method?type=get&path=%2FV4%2FGetCounteragentsList#/definitions/CounteragentInfo

        /// <summary>
        /// Атрибуты контрагента, можно получить через [метод получения списка контрагентов](https://developer.kontur.ru/doc/diadoc.mchd.protocol/method?type=get&path=%2FV4%2FGetCounteragentsList).
        /// </summary>
        public Business Attributes { get; set; }
    }

    /// <summary>
    /// Уполномоченный представитель
    /// </summary>
    public class Confidant
    {
        /// <summary>
        /// Тип доверенного лица
        /// </summary>
        public ConfidantType Type { get; set; }

        /// <summary>
        /// Атрибуты контрагента, можно получить через [метод получения списка контрагентов](https://developer.kontur.ru/doc/diadoc.mchd.protocol/method?type=get&path=%2FV6%2FGetCounteragentsBatch).
        /// </summary>
        public Business Attributes { get; set; } = new Business();
    }

    /// <summary>
    /// Статус доверенности
    /// </summary>
    public class PowerOfAttorneyStatus
    {
        /// <summary>
        /// Степень серьёзности случившегося
        /// </summary>
        public PowerOfAttorneyStatusSeverity Severity { get; set; }

        /// <summary>
        /// Именованный код статуса доверенности.
        /// </summary>
        public PowerOfAttorneyStatusNamedId NamedId { get; set; }
    }
}
