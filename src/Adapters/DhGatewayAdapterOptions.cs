namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    using Interfaces;
    using SimLoggerInterfaces.Settings;

    /// <summary>
    /// Defaults hold for any property the configuration leaves unset. LoggerOptions starts as null,
    /// and null! only silences the nullability warning, so it must be assigned before the adapter
    /// reads it.
    /// </summary>
    public class DhGatewayAdapterOptions : IEdmAdapterOptions
    {
        /// <inheritdoc />
        public LoggerOptions LoggerOptions { get; set; } = null!;

        /// <inheritdoc />
        public string AdapterName { get; set; } = "DHGATEWAY";

        /// <summary>
        /// URL обращения к DHGateway
        /// </summary>
        public string ApiUrl { get; set; } = "http://203.0.113.10:8098";

        /// <summary>
        /// Ключ API
        /// </summary>
        public string ApiKey { get; set; } = "<API_KEY>";

        /// <summary>
        /// Учетная запись, под которой работают в ЭДО
        /// Login используется для доступа к системе DiadocAPI v3
        /// </summary>
        public string Login { get; set; } = "operator@mail.example";

        /// <summary>
        /// Секретная строка организации
        /// Password используется для доступа к системе DiadocAPI v3
        /// </summary>
        public string Password { get; set; } = "<PASSWORD>";

        /// <summary>
        /// Код оператора ЭДО, входящего в Диадок
        /// </summary>
        public string EdmOperatorCode { get; set; } = "2BM";

        /// <summary>
        /// ID входящего в Диадок организации
        /// </summary>
        public string BoxId { get; set; } = "<BOX_ID>";

        /// <summary>
        /// Электронный идентификатор абонента в Системе Диадок, которому направлены корректируемые, исправляемые или исправительные документы
        /// </summary>
        public string EdoParticipantId { get; set; } = "<EDO_PARTICIPANT_ID>";
    }
}
