namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Параметры подписанта
    /// </summary>
    public class Signer
    {
        /// <summary>
        /// Фамилия подписанта (обязательный параметр, для автоматического заполнения в печатной форме)
        /// </summary>
        public string Surname { get; set; }

        /// <summary>
        /// Имя подписанта (обязательный параметр, для автоматического заполнения в печатной форме)
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Отчество подписанта (обязательный параметр, для автоматического заполнения в печатной форме)
        /// </summary>
        public string Patronymic { get; set; }

        /// <summary>
        /// Должность подписанта (обязательный параметр, для автоматического заполнения в печатной форме)
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// ИНН подписанта
        /// </summary>
        public string Inn { get; set; }

        /// <summary>
        /// Регистрационный номер подписанта-ИП
        /// </summary>
        public string RegistrationIndividualEntrepreneur { get; set; }

        /// <summary>
        /// Данные сертификата в формате Base64
        /// </summary>
        public string Certificate { get; set; }

        /// <summary>
        /// Отпечаток сертификата для подписи в формате Base64
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Доверенность, если подписант использует электронную подпись доверенного лица
        /// </summary>
        public PowerOfAttorney PowerOfAttorney { get; set; }
    }
}
