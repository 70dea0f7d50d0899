using RalbeRa.Standard.SimLoggerInterfaces.Settings;

namespace RalbeRa.Standard.EdmIntegration.Interfaces
{
    /// <summary>
    /// AdapterName picks the adapter. AdapterFactory builds one only for "DIADOC" or "DHGATEWAY",
    /// compared case included, and replaces factory options that share this name. These options are
    /// stored in the factory settings and saved with them.
    /// </summary>
    public interface IEdmAdapterOptions
    {
        /// <summary>
        /// Внутреннее название адаптера из списка AdapterFactory.EdmAdapters
        /// </summary>
        public string AdapterName { get; set; }

        /// <summary>
        /// Идентификатор оператора ЭДО
        /// </summary>
        public string EdmOperatorCode { get; set; }

        /// <summary>
        /// url api оператора ЭДО (можно выяснить у поддержки ЭДО)
        /// </summary>
        public string ApiUrl { get; set; }

        /// <summary>
        /// Api-ключ доступа к аккаунту в Диадоке полученный на developer.kontur.ru
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Логин в Диадоке от имени которого будут выполняться запросы (можно проверить вручную)
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Пароль от логина
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Идентификатор участника ЭДО
        /// </summary>
        public string EdoParticipantId { get; set; }

        /// <summary>
        /// Идентификатор ??? (документооборот)
        /// </summary>
        public string BoxId { get; set; }

        /// <summary>
        /// Настройки логирования
        /// </summary>
        public LoggerOptions LoggerOptions { get; set; } 

    }
}
