using RalbeRa.Standard.EdmIntegration.Interfaces;
using RalbeRa.Standard.SimLoggerInterfaces.Settings;

namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    /// <summary>
    /// Настройки адаптера DIADOC
    /// </summary>
    public class DiadocAdapterOptions : IEdmAdapterOptions
    {
        /// <summary>
        /// Настройки для ВЕЗДЕсущего логгера
        /// <para/>LoggerOptions.MinimumLevel по умолчанию = ограничен уровнем "Debug".
        /// Поэтому самостоятельно надо указать необходимость поднять уровень до "Trace" в коде или config файле. В конфиг:
        /// <para/>[LogOptions]
        /// <para/>MinimumLevel = Trace
        /// <para/>MaximumLevel = Critical
        /// </summary>
        public LoggerOptions LoggerOptions { get; set; } 
        /// <summary>
        /// Имя адаптера (_Options.DiadocAdapterOptions.Name)
        /// </summary>
        public string AdapterName { get; set; } = "DIADOC";
        /// <summary>
        /// POST запрос с config.Token
        /// </summary>
        public string EdmOperatorCode { get; set; } = "2BM";
        /// <summary>
        /// APIClient:урл Диадока (POST запрос)
        /// </summary>
        public string ApiUrl { get; set; } = "https://diadoc-api.kontur.ru";
        /// <summary>
        /// APIClient:ключ
        /// </summary>
        public string ApiKey { get; set; } = "<API_KEY>";
        /// <summary>
        /// APIClient:логин 
        /// </summary>
        public string Login { get; set; } = "user@mail.example";
        /// <summary>
        /// APIClient:пароль 
        /// </summary>
        public string Password { get; set; } = "<PASSWORD>";
        /// <summary>
        /// _Configuration:исходящие (POST запрос)
        /// </summary>
        public string BoxId { get; set; } = "<BOX_ID>";
        /// <summary>
        /// _Configuration:код оператора Диадок
        /// </summary>
        public string EdoParticipantId { get; set; } = "<EDO_PARTICIPANT_ID>";
        /// <summary>
        /// Если false, то адаптер может пересоздать сертификат тех-учетки на основе данных сертификата головной компании
        /// </summary>
        public string UseTechCertificateForEntity { get; set; }
        /// <summary>
        /// _Configuration: CertificateServer [server] для обращения к диадоку (POST запрос)
        /// </summary>
        public string CertificateServerForEntity { get; set; }
        /// <summary>
        /// _Configuration: CertificateServer [certificateName] для обращения к диадоку (POST запрос)
        /// </summary>
        public string CertificateNameForEntity { get; set; }
        /// <summary>
        /// _Configuration: CertificateServer [certificateFile] для обращения к диадоку (POST запрос)
        /// </summary>
        public string CertificateFileForEntity { get; set; }
        /// <summary>
        /// Количество попыток восстановить соединение с сервисом. По умолчанию равно 3.
        /// </summary>
        public int ReconnectionAttempts { get; set; } = 3;
        /// <summary>
        /// Период в секундах между попытками восстановить соединение с сервисом. По умолчанию равно 10.
        /// </summary>
        public int ReconnectionPeriod { get; set; } = 10;  
    }
}
