/*
 * Implements the document exchange adapter over the Diadoc HTTP API. Each public operation becomes
 * one or more synchronous JSON requests, and the replies are mapped onto the shared data model.
 * The constructor must run first: it stores the options, registers code-page encodings, builds one
 * pooled HttpClient, logs in to obtain AuthToken, loads the own organization into myOrganization
 * and caches the document type tree in extDocumenttypes. Every later request sends the API key and
 * that token in its Authorization header. Reading paths end in the private parsers. Sending paths
 * either upload files to the shelf or post a message patch through SendMessagePatchToPost.
 */
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.EdmIntegration.Interfaces;
using RalbeRa.Standard.EdmIntegration.Xml;
using RalbeRa.Standard.SimLogger;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    /// <summary>
    /// Адаптер работы с Диадоком
    /// </summary>
    internal class DiadocAdapter : AbstractEdmAdapter
    {

        /// <summary>
        /// Настройки
        /// </summary>
        private DiadocAdapterOptions options;

        /// <summary>
        /// Настройки адаптера
        /// </summary>
        public override IEdmAdapterOptions Options
        {
            get
            {
                return options;
            }
            set
            {
                // The setter casts to DiadocAdapterOptions, so assigning any other
                // IEdmAdapterOptions implementation throws InvalidCastException. Every request
                // builder reads ApiUrl, ApiKey and BoxId from the typed field filled here.
                options = (DiadocAdapterOptions)value;
            }
        }

        /// <summary>
        /// Http-клиент
        /// </summary>
        private HttpClient _httpClient;
        JsonSerializerSettings jss = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd",
            Formatting = Newtonsoft.Json.Formatting.Indented
        };

        /// <summary>
        /// Own organization. The constructor replaces it with the lookup of options.BoxId.
        /// ParseMessage compares its BoxId with a message's sender to find the other party.
        /// GetCounterparties and GetDepartments use its OrgId, and the title builders take its full
        /// or short name.
        /// </summary>
        Counterparty myOrganization = new Counterparty();

        /// <summary>
        /// Tree of document types, functions, versions and titles, read by GetDocumentTypes during
        /// construction. CreateTitle walks it to find the user-data schema URL, so it only holds
        /// data once the constructor has finished.
        /// </summary>
        ExtDocumenttypes extDocumenttypes = new ExtDocumenttypes();


        #region Конструкторы

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="options">Настройки адаптера</param>
        public DiadocAdapter(IEdmAdapterOptions options) : base(options)
        {
            // title and step are filled as each stage starts, so a failure message names the stage
            // it happened in. For example, a rejected login is reported under the marker step.
            string title = string.Empty;
            string step = string.Empty;
            try
            {
                SimLogger?.LogInfo(title = "Инициализация ядра адаптера Контур.Диадок");

                SimLogger?.LogDebug(step = "Инициализация настроек");
                // Options is set first because the property setter fills the typed options field,
                // and InitAuthToken and every request read that field.
                Options = options;

                SimLogger?.LogDebug(step = "Регистрация кодировок");
                // Registering the code-page provider makes Encoding.GetEncoding("windows-1251")
                // available. GetXmlContentAsWin1251 needs it when clarifications, receipts,
                // revocations and titles are sent.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                SimLogger?.LogDebug(step = "Инициализация http клиента");
                // One client is shared by all calls. Pooled connections are recycled after 15
                // minutes, so a long-lived adapter picks up DNS changes instead of keeping one
                // connection indefinitely.
                _httpClient = new HttpClient(new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(15)
                });

                SimLogger?.LogDebug(step = "Инициализация маркера");
                // Authentication has to come before the lookups below, because they send
                // AuthToken, and the client must already exist for the login request itself.
                InitAuthToken();

                SimLogger?.LogDebug(step = $"Получение информации о текущей организации по ящику {options.BoxId}");
                // The own organization must be known before any message is parsed, since
                // ParseMessage and both title builders read it.
                myOrganization = GetOrganizationByBoxId(options.BoxId);

                // Caches the document type tree that CreateTitle walks. A failure here also aborts
                // construction through the catch below.
                GetDocumentTypes();
            }
            catch (Exception e)
            {
                // The message has the form title > step > error, with the inner exception text
                // added when present. The original exception is kept as the inner one of the
                // rethrown Exception, and the error is also logged at error level.
                string msg = $"{title} > {step} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogError(msg);
                throw new Exception(msg, e);
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Инициализация ядра адаптера
        /// </summary>
        /// <returns>Результат операции</returns>
        public override bool InitCore()
        {
            // All setup, including authentication and both lookups, is done by the constructor, so
            // nothing is left to do here and the result is always true.
            return true;
        }

        /// <summary>
        /// Получение авторизационного маркера
        /// </summary>
        /// <returns>Маркер</returns>
        public override string GetAuthToken()
        {
            // Each call performs a fresh password login and replaces AuthToken, so all later
            // requests use the new token. A failed login surfaces as the exception thrown by
            // InitAuthToken.
            InitAuthToken();
            return AuthToken;
        }

        /// <summary>
        /// Метод получения идентификатора последнего события
        /// </summary>
        /// <returns>Идентификатор последнего события</returns>
        public override string GetLastEventId()
        {
            string title = string.Empty;
            string step = string.Empty;
            SimLogger?.LogDebug(title = "Получение идентификатора последнего события из ящика Диадок");
            try
            {
                SimLogger?.LogDebug(step = "Запрос");

                // Requests GetLastEvent for the configured box. The reply is expected to be a JSON
                // object, and its EventId property is returned as it stands.
                var req = new HttpRequestMessage();
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
                req.RequestUri = new Uri($"{options.ApiUrl}/GetLastEvent?boxId={options.BoxId}");
                req.Method = HttpMethod.Get;

                var response = _httpClient.Send(req);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
                }

                var jvalue = response.Content.ReadAsStringAsync().Result;

                // A missing body or a literal empty JSON array is treated as having no event, so
                // it throws instead of being parsed.
                if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
                {
                    throw new Exception("Не удалось получить последнее событие. Пусто");
                }

                // The object is read dynamically. A missing EventId property yields null, which
                // the check below turns into an exception, and so does an empty string.
                dynamic events = JObject.Parse(jvalue);

                string eventId = events.EventId;
                if (string.IsNullOrEmpty(eventId))
                {
                    throw new Exception("Не удалось получить идентификатор последнего события. Пусто");
                }

                return eventId;
            }
            catch (Exception e)
            {
                // Every failure above, including the explicit throws, is logged at debug level
                // with an [ERROR] prefix. It is then rethrown wrapped, so the caller sees the
                // title > step text in front of the original message.
                string msg = $"[ERROR] {title} > {step} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogDebug(msg);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Метод получения пачки сообщений
        /// </summary>
        /// <param name="fromEventId">Идентификатор события (до которого получаем входящие события)</param>
        /// <param name="count">Количество запрашиваемых сообщений</param>
        /// <returns>Список сообщений</returns>
        public override Messages GetMessages(string fromEventId, int count = 30)
        {
            // A count of zero or less is rejected before any request, because the paging loop only
            // progresses while count stays positive.
            if (count <= 0)
            {
                throw new Exception($"Количество запрашиваемых сообщений должно быть больше 0");
            }
            string title = $"Получение списка событий по параметрам";
            string step = string.Empty;
            SimLogger?.LogDebug(title);
            try
            {
                var messages = new Messages();

                // limit starts unset. Once assigned, it follows the remaining count downward,
                // since count only ever decreases.
                int? limit = null;

                step = "Запрос";

                SimLogger?.LogDebug(step);

                var extEventsList = new List<ExtEvent>();

                ExtEvents extEvents = new ExtEvents();

                do
                {
                    // The limit is only set when the remaining count is 100 or less; above
                    // that it stays unset and the query sends an empty limit, leaving the
                    // page size to the service.
                    if (count <= 100)
                    {
                        limit = count;
                    }

                    var req = new HttpRequestMessage();
                    req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
                    // afterEventId makes each page start after the last event already read.
                    // fromEventId is advanced after every page, so calling again with the last
                    // returned EventId continues from there.
                    req.RequestUri = new Uri($"{options.ApiUrl}/V7/GetNewEvents" +
                        $"?boxId={options.BoxId}&afterEventId={fromEventId}&limit={limit}");
                    req.Method = HttpMethod.Get;

                    var response = _httpClient.Send(req);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
                    }

                    var jvalue = response.Content.ReadAsStringAsync().Result;

                    // Only a missing body or a literal [] is a failure here. A parsed object whose
                    // Events list is empty is handled by the loop condition instead.
                    if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
                    {
                        throw new Exception("Не удалось получить список событий. Пусто");
                    }

                    extEvents = JObject.Parse(jvalue).ToObject<ExtEvents>() ?? throw new Exception("Не удалось получить список событий. Пусто");
                    extEventsList.AddRange(extEvents.Events.ToList());
                    // The last event of this page becomes the next afterEventId. An empty page
                    // yields an empty string, which ends the loop.
                    fromEventId = extEvents.Events.LastOrDefault()?.EventId ?? "";
                    // Worked example with count 130: the first request goes without a limit. If it
                    // returns 100 events, count drops to 30 and the next request carries limit=30.
                    // After 30 more events count reaches 0 and paging stops with 130 events. Pages
                    // are not trimmed, so a page larger than the remainder drives count below zero
                    // and the method returns more events than requested.
                    count -= extEvents.Events.ToList().Count;

                } while (!string.IsNullOrEmpty(fromEventId) && count > 0);
                // Events are converted only after all pages are read. Every event that carries a
                // message goes through ParseMessage, which looks up the counterpart organization,
                // so a large batch costs one extra request per such event.
                foreach (var item in extEventsList)
                {
                    messages.MessageList.Add(ParseEvent(item));
                }

                return messages;
            }
            catch (Exception e)
            {
                // Same wrapping as GetLastEventId: logged at debug level with [ERROR] and rethrown
                // with the original as the inner exception.
                string msg = $"[ERROR] {title} > {step} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogDebug(msg);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Метод получения сообщения по Id
        /// </summary>
        /// <param name="messageId">Id сообщения</param>
        /// <returns>Сообщение</returns>
        public override Message GetMessage(string messageId)
        {
            string title = string.Empty;
            string step = string.Empty;
            SimLogger?.LogDebug(title = "Получение сообщения по Id");
            try
            {
                SimLogger?.LogDebug(step = "Запрос");

                var req = new HttpRequestMessage();
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
                // injectEntityContent=false asks for the message without document bodies; the
                // bytes are read separately through GetDocumentContent.
                req.RequestUri = new Uri($"{options.ApiUrl}/V5/GetMessage" +
                    $"?boxId={options.BoxId}&messageId={messageId}&injectEntityContent=false");
                req.Method = HttpMethod.Get;

                var response = _httpClient.Send(req);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
                }

                var jvalue = response.Content.ReadAsStringAsync().Result;

                if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
                {
                    throw new Exception("Не удалось получить сообщение. Пусто");
                }

                var extMessage = JObject.Parse(jvalue).ToObject<ExtMessage>() ?? throw new Exception("Не удалось распарсить сообщение.");

                // Conversion goes through ParseMessage, which also requests the other party's
                // organization, so one call makes at least two requests.
                return ParseMessage(extMessage);
            }
            catch (Exception e)
            {
                string msg = $"[ERROR] {title} > {step} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogDebug(msg);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Метод получения документа по Id
        /// </summary>
        /// <param name="messageId">Id сообщения</param>
        /// <param name="documentId">Id документа</param>
        /// <returns>Документ</returns>
        public override Document GetDocument(string messageId, string documentId)
        {
            string title = string.Empty;
            string step = string.Empty;
            SimLogger?.LogDebug(title = "Получение сообщения по Id");
            try
            {
                SimLogger?.LogDebug(step = "Запрос");

                // The whole message is fetched and filtered locally. If no document carries
                // documentId, First throws InvalidOperationException, which the catch below wraps
                // like any other failure.
                return GetMessage(messageId).Documents.Where(d => d.DocumentId == documentId).First();
            }
            catch (Exception e)
            {
                string msg = $"[ERROR] {title} > {step} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogDebug(msg);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Метод определения пакета для сообщения
        /// </summary>
        /// <param name="messageId">Идентификатор сообщения</param>
        /// <returns>Множество идентификаторов сообщений, составляющих один пакет</returns>
        public override HashSet<string> GetPacket(string messageId)
        {
            string title = "Определение пакета для сообщения";
            string step = "";

            // This method has no catch block, so request, status and parsing errors reach the
            // caller unwrapped.
            if (string.IsNullOrEmpty(messageId))
            {
                throw new Exception("Не задан идентификатор сообщения. Null");
            }

            SimLogger?.LogDebug(step = "Запрос");

            HttpRequestMessage request = new HttpRequestMessage();
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            request.RequestUri = new Uri($"{options.ApiUrl}/V5/GetMessage" +
                $"?boxId={options.BoxId}&messageId={messageId}&injectEntityContent=false");
            request.Method = HttpMethod.Get;

            var response = _httpClient.Send(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
            {
                throw new Exception("Не удалось получить сообщение. Пусто");
            }

            var message = JObject.Parse(jvalue).ToObject<ExtMessage>() ?? throw new Exception("Не удалось распарсить сообщение для определения пакета");

            // The first entity whose PacketId is neither null, empty nor the text of Guid.Empty
            // decides the packet; entities after it are not looked at.
            var packetId = message.Entities?.Where(e => !string.IsNullOrEmpty(e.PacketId) && e.PacketId != Guid.Empty.ToString())?.FirstOrDefault()?.PacketId ?? "";

            if (string.IsNullOrEmpty(packetId))
            {
                // A message outside any packet is returned as a packet of its own, and the set
                // then holds only messageId.
                return new HashSet<string>() { messageId };
            }

            request = new HttpRequestMessage();
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            request.RequestUri = new Uri(options.ApiUrl + "/V3/GetDocflowsByPacketId?boxId=" + options.BoxId);
            // The packet id travels in a JSON body, while the box id stays in the query string.
            request.Content = new StringContent(JsonConvert.SerializeObject(new
            {
                packetId = packetId
            }), Encoding.UTF8, "application/json");
            request.Method = HttpMethod.Post;

            response = _httpClient.Send(request);
            var docs = JObject.Parse(response.Content.ReadAsStringAsync().Result).ToObject<ExtDocuments>() ?? throw new Exception($"Не удалось получить перечень документов, входящий в пакет {packetId}");


            HashSet<string> messages = new HashSet<string>();
            // Pages are read by index key. Each round adds the message ids of the current page,
            // then asks for documents after the last entry's IndexKey, and stops at the first
            // empty page. With two non-empty pages this makes three POST requests, the last one
            // returning nothing. The HashSet drops repeats: three documents spread over two
            // messages give two ids.
            if (docs != null && docs.Documents.ToList().Count > 0)
            {
                do
                {
                    // Each document in the page contributes the MessageId from its DocumentId, so
                    // documents of one message add a single entry.
                    messages.UnionWith(docs.Documents.ToList().Select(d => d.Document.DocumentId.MessageId).ToList());

                    var lastIndexKey = docs.Documents.ToList().Last().IndexKey;

                    request = new HttpRequestMessage();
                    request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
                    request.RequestUri = new Uri(options.ApiUrl + "/V3/GetDocflowsByPacketId?boxId=" + options.BoxId);
                    request.Content = new StringContent(JsonConvert.SerializeObject(new
                    {
                        packetId = packetId,
                        afterIndexKey = lastIndexKey
                    }), Encoding.UTF8, "application/json");
                    request.Method = HttpMethod.Post;

                    response = _httpClient.Send(request);
                    docs = JObject.Parse(response.Content.ReadAsStringAsync().Result).ToObject<ExtDocuments>() ?? throw new Exception($"Не удалось получить перечень документов, входящий в пакет {packetId}");

                } while (docs.Documents.ToList().Count > 0);
            }
            return messages;
        }

        /// <summary>
        /// Метод получения контрагентов
        /// </summary>
        /// <param name="counterpartyStatus">Статус контрагента</param>
        /// <returns>Список контрагентов</returns>
        public override List<Counterparty> GetCounterparties(CounterpartyStatus? counterpartyStatus = null)
        {
            string title = string.Empty;
            string step = string.Empty;

            var counterparties = new List<Counterparty>();

            var extCounterparties = new ExtCounteragents();

            // afterIndexKey holds the whole query fragment. It is empty on the first page and
            // "&afterIndexKey=" followed by the last IndexKey afterwards, so it can always be
            // appended.
            var afterIndexKey = "";
            do
            {
                var req = new HttpRequestMessage();
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
                // The optional status filter is the key in CounterpartyStringStatusMapping whose
                // value equals counterpartyStatus. A status without such a key makes First throw
                // InvalidOperationException before any request.
                var statusString = counterpartyStatus != null ? "&counteragentStatus=" + DiadocAdapterMapping.CounterpartyStringStatusMapping.Where(v => v.Value == counterpartyStatus).First().Key : "";
                // Counterparties are listed for the own organization's OrgId, which comes from the
                // constructor lookup.
                req.RequestUri = new Uri(options.ApiUrl + "/V2/GetCounteragents?myOrgId=" + myOrganization.System.OrgId + statusString + afterIndexKey);
                req.Method = HttpMethod.Get;

                var response = _httpClient.Send(req);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
                }

                var jvalue = response.Content.ReadAsStringAsync().Result;

                if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
                {
                    throw new Exception("Не удалось получить сообщение. Пусто");
                }

                // A null conversion ends paging and returns what was collected so far instead of
                // failing.
                extCounterparties = JObject.Parse(jvalue).ToObject<ExtCounteragents>();
                if (extCounterparties == null)
                {
                    break;
                }

                foreach (var c in extCounterparties.Counteragents.ToList())
                {
                    var counterparty = ParseOrganization(c.Organization);
                    // CurrentStatus is parsed by name into ExtCounteragentStatus and then mapped.
                    // An unknown name throws ArgumentException and an unmapped value throws
                    // KeyNotFoundException, and either one aborts the whole listing.
                    counterparty.CounterpartyStatus = DiadocAdapterMapping.ExtCounterpartyStatusMapping[(ExtCounteragentStatus)Enum.Parse(typeof(ExtCounteragentStatus), c.CurrentStatus)];
                    counterparties.Add(counterparty);
                }

                // Paging goes on only while a page holds exactly 100 entries, so 230
                // counterparties take three requests (100, 100, 30). When the total is a multiple
                // of 100, one more request returns a short or empty page, and that ends the loop.
                afterIndexKey = "&afterIndexKey=" + extCounterparties.Counteragents.LastOrDefault()?.IndexKey;

            } while (extCounterparties.Counteragents.ToList().Count == 100);

            return counterparties;
        }

        /// <summary>
        /// Метод получения контрагента по идентификатору
        /// </summary>
        /// <param name="edoParticipantId">Идентификатор для обмена документами</param>
        /// <returns>Контрагент</returns>
        public override Counterparty GetCounterparty(string edoParticipantId)
        {
            string title = $"Получение контрагента по идентификатору";

            if (string.IsNullOrEmpty(edoParticipantId))
            {
                // Null and empty ids are rejected before any request is built.
                throw new ArgumentNullException(nameof(edoParticipantId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            // The id is passed as the fnsParticipantId query parameter of GetOrganization.
            req.RequestUri = new Uri(options.ApiUrl + "/GetOrganization?fnsParticipantId=" + edoParticipantId);
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            // Besides a missing body and [], an empty JSON object also counts as not found,
            // because it carries no organization data to convert.
            if (string.IsNullOrEmpty(jvalue) || jvalue == "[]" || jvalue == "{}")
            {
                throw new Exception($"Не удалось получить контрагента по {edoParticipantId}. Пусто");
            }

            var organization = JObject.Parse(jvalue).ToObject<ExtOrganization>() ?? throw new Exception("Не удалось распарсить данные об организации. Пусто");

            // ParseOrganization takes the first box of the organization as the counterparty's
            // BoxId.
            return ParseOrganization(organization);
        }

        /// <summary>
        /// Метод получения организации по ИНН, КПП
        /// </summary>
        /// <param name="inn">ИНН контрагента</param>
        /// <param name="kpp">КПП контрагента</param>
        /// <returns>Контрагент</returns>
        public override List<Counterparty> GetOrganizations(string inn, string kpp)
        {
            string title = $"Получение списка организаций по ИНН, КПП";
            // The INN is required. The KPP is optional, and when it is empty the query carries
            // only the INN.
            if (string.IsNullOrEmpty(inn))
            {
                throw new Exception("Не заполнен ИНН");
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            string kppFilter = !string.IsNullOrEmpty(kpp) ? $"&Kpp={kpp}" : string.Empty;
            req.RequestUri = new Uri($"{options.ApiUrl}/GetOrganizationsByInnKpp?Inn={inn}{kppFilter}");
            req.Method = HttpMethod.Get;

            step = $"Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var organizations = JObject.Parse(response.Content.ReadAsStringAsync().Result).ToObject<ExtOrganizations>();

            var counterparties = new List<Counterparty>();

            foreach (var o in organizations.Organizations.ToList())
            {
                // Each returned organization becomes a Counterparty through ParseOrganization, in
                // the order the service lists them.
                counterparties.Add(ParseOrganization(o));
            }

            return counterparties;
        }

        /// <summary>
        /// Метод получения подразделений организации
        /// </summary>
        /// <param name="counterpartyId">Идентификатор организации</param>
        /// <returns>Список подразделений</returns>
        public override List<Department> GetDepartments(string? counterpartyId = null)
        {
            // A null id means the own organization. An empty string is not replaced and is
            // rejected by the check below: GetDepartments("") throws ArgumentNullException, while
            // GetDepartments() queries the own OrgId.
            if (counterpartyId == null)
            {
                counterpartyId = myOrganization.System.OrgId;
            }

            List<Department> departments = new List<Department>();

            string title = $"Получение организации по Id {counterpartyId}";

            if (string.IsNullOrEmpty(counterpartyId))
            {
                throw new ArgumentNullException(nameof(counterpartyId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            // Departments come embedded in the GetOrganization reply for that orgId, so there is
            // no paging.
            req.RequestUri = new Uri(options.ApiUrl + "/GetOrganization?orgId=" + counterpartyId);
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
            {
                throw new Exception($"Не удалось получить организацию по {counterpartyId}. Пусто");
            }

            var organization = JObject.Parse(jvalue).ToObject<ExtOrganization>();

            // Each ExtDepartment is converted by ParseDepartment. Parent links are kept as
            // ParentId, but the list itself stays flat.
            foreach (var extDepartment in organization.Departments)
            {
                departments.Add(ParseDepartment(extDepartment));
            }
            return departments;
        }

        /// <summary>
        /// Метод получения подразделения организации
        /// </summary>
        /// <param name="counterpartyId">Идентификатор контрагента</param>
        /// <param name="departmentId">Идентификатор подразделения</param>
        /// <returns>Подразделение</returns>
        public override Department GetDepartment(string departmentId, string? counterpartyId = null)
        {
            // The own organization is substituted here too. All departments are then fetched and
            // searched by Id, so a missing department costs a full listing before the exception
            // below.
            if (counterpartyId == null)
            {
                counterpartyId = myOrganization.System.OrgId;
            }

            var department = GetDepartments(counterpartyId).FirstOrDefault(d => d.Id == departmentId);

            if (department == null)
            {
                throw new Exception("У организации " + counterpartyId + " отсутствует департамент " + departmentId);
            }

            return department;
        }

        /// <summary>
        /// Метод получения содержимого документа
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <returns>Содержимое документа</returns>
        public override MemoryStream GetDocumentContent(string messageId, string documentId)
        {
            string title = $"Получение контента по messageId {messageId} и documentId {documentId}";

            if (string.IsNullOrEmpty(messageId))
            {
                throw new ArgumentNullException(nameof(messageId));
            }
            if (string.IsNullOrEmpty(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            // entityId receives documentId, so any entity of the message, not only a document, can
            // be fetched by its id.
            req.RequestUri = new Uri($"{options.ApiUrl}/V4/GetEntityContent" +
                $"?boxId={options.BoxId}&messageId={messageId}&entityId={documentId}");
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // The whole body is buffered in memory. A MemoryStream over a byte array already
            // starts at position 0, so the Seek only makes that explicit. The caller owns the
            // stream and disposes it.
            var ms = new MemoryStream(response.Content.ReadAsByteArrayAsync().Result);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Метод получения печатной формы документа
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <returns>Печатная форма документа</returns>
        public override MemoryStream GetPrintform(string messageId, string documentId)
        {
            string title = $"Получение печатной формы по messageId {messageId} и documentId {documentId}";

            if (string.IsNullOrEmpty(messageId))
            {
                throw new ArgumentNullException(nameof(messageId));
            }
            if (string.IsNullOrEmpty(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            // GeneratePrintForm can answer with success before the form is ready; that case is
            // signalled by the header checked below.
            req.RequestUri = new Uri($"{options.ApiUrl}/GeneratePrintForm" +
                $"?boxId={options.BoxId}&messageId={messageId}&documentId={documentId}");
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // A Retry-After header means the print form is still being generated; its value is
            // handed to the caller in the exception data so the request can be repeated later.
            if (response.Headers.Contains("Retry-After"))
            {
                // The Data entry holds the header's values as a sequence of strings, not a parsed
                // number, so a caller reads the wait time from its elements.
                throw new Exception("Печатная форма в процессе генерации. Время ожидания окончания генерации смотри в Data -> Retry-After")
                {
                    Data =
                    {
                        { "RetryAfter", response.Headers.Where(h => h.Key == "Retry-After").First().Value }
                    }
                };
            }
            
            var ms = new MemoryStream(response.Content.ReadAsByteArrayAsync().Result);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Метод получения архива документа по формату ЭДО
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <returns>Архив документа по формату ЭДО</returns>
        public override MemoryStream GetEdmZip(string messageId, string documentId)
        {
            string title = $"Получение печатной формы по messageId {messageId} и documentId {documentId}";

            if (string.IsNullOrEmpty(messageId))
            {
                throw new ArgumentNullException(nameof(messageId));
            }
            if (string.IsNullOrEmpty(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            // The archive comes in two steps: GenerateDocumentZip returns JSON naming a file on
            // the shelf, then ShelfDownload fetches that file. fullDocflow=false is sent with the
            // first request.
            req.RequestUri = new Uri($"{options.ApiUrl}/GenerateDocumentZip" +
                $"?boxId={options.BoxId}&messageId={messageId}&documentId={documentId}&fullDocflow=false");
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // A Retry-After header with a value means the archive is not ready yet. The value is
            // handed over through Data, as in GetPrintform.
            if (response.Headers.Contains("Retry-After") && response.Headers.Where(h => h.Key == "Retry-After").First().Value != null)
            {
                throw new Exception("Печатная форма в процессе генерации. Время ожидания окончания генерации смотри в Data -> Retry-After")
                {
                    Data =
                    {
                        { "RetryAfter", response.Headers.Where(h => h.Key == "Retry-After").First().Value }
                    }
                };
            }

            var result = JObject.Parse(response.Content.ReadAsStringAsync().Result).ToObject<ExtDocumentZipGenerationResult>();

            // A null result or an empty ZipFileNameOnShelf stops the call here, before the second
            // request is made.
            if (string.IsNullOrEmpty(result?.ZipFileNameOnShelf ?? ""))
            {
                throw new Exception("Не получено имя файла архива для скачивания. Пусто");
            }

            req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri(options.ApiUrl + "/ShelfDownload?nameOnShelf=" + result.ZipFileNameOnShelf);
            req.Method = HttpMethod.Get;

            step = "Запрос";

            response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // The returned stream holds the archive bytes from the shelf, not the JSON of the
            // first reply.
            var ms = new MemoryStream(response.Content.ReadAsByteArrayAsync().Result);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Метод отправки сообщения
        /// </summary>
        /// <param name="message">Отправляемое сообщение</param>
        public override MessageSendingResponse SendMessage(Message message)
        {
            string title = string.Empty;
            string step = string.Empty;
            // At least one document is required. The recipient box comes from
            // message.Counterparty.System.BoxId, and a missing counterparty, system or box id
            // throws before any upload.
            if (message.Documents == null || message.Documents.Count == 0)
            {
                throw new Exception("В сообщении нет документов для отправки");
            }
            var fromBoxId = options.BoxId;
            var toBoxId = message.Counterparty?.System?.BoxId ?? throw new Exception("Не определён получатель сообщения");
            // Anonymous request body, serialized later by JObject.FromObject, so its property
            // names are sent exactly as written here. The two lists are filled per document below.
            var postMessageRequest = new
            {
                FromBoxId = fromBoxId,
                ToBoxId = toBoxId,
                toUnitCode = message.Counterparty.System.UnitCode,
                DocumentAttachments = new List<dynamic>(),
                CustomData = new List<dynamic>()
            };

            foreach (var document in message.Documents)
            {
                // A failure on one document is logged and stops the sending of the whole message.
                try
                {
                    if (!CommonTypes.FormalDocumentTypes.Contains(document.DocumentType) && !CommonTypes.NonFormalDocumentTypes.Contains(document.DocumentType))
                    {
                        throw new Exception($"Тип документа {document.DocumentType} не поддерживается для отправки");
                    }

                    // Each file is uploaded before its attachment is built. .Result blocks until
                    // the upload ends and turns a failure into an AggregateException wrapping the
                    // shelf error.
                    var fileNameOnShelf = UploadFileToShelfAsync(document.Content).Result;

                    // TypeNamedId is found by a reverse lookup in ExtDocumentTypeMapping. Content
                    // carries the shelf name of the uploaded file rather than its bytes. A
                    // recipient signature is requested only when the document's status is
                    // SIGN_REQUIRED.
                    var attachment = new
                    {
                        TypeNamedId = DiadocAdapterMapping.ExtDocumentTypeMapping.FirstOrDefault(x => x.Value == document.DocumentType).Key.ToString(),
                        Signed_Content = new
                        {
                            Content = fileNameOnShelf,
                            Signature = document.Signature?.Content
                        },
                        Comment = document.Comment,
                        CustomDocumentId = document.CustomId,
                        NeedRecipientSignature = document.DocumentStatus == DocumentStatus.SIGN_REQUIRED,
                        Metadata = new List<ExtMetadata>(),
                        CustomData = new List<ExtCustomData>(),
                    };

                    // Metadata keys differ by type. NONFORMALIZED and ACT_SVERKI_NONFORM get date
                    // and number. CONTRACT_AGREEMENT_NONFORM adds TotalSum, ContractType,
                    // CurrencyCode, ContractDocumentNumber and ContractDocumentDate.
                    // CONTRACT_NONFORM sends SumDoc as ContractPrice plus ContractType and
                    // CurrencyCode. PROFORMA_INVOICE_NONFORM and ACT_NONFORM add TotalSum,
                    // TotalVat, Grounds and CurrencyCode. Other types get no metadata from this
                    // block.
                    if (document.DocumentType == DocumentType.NONFORMALIZED || document.DocumentType == DocumentType.ACT_SVERKI_NONFORM)
                    {
                        // Each entry is added only when its value is present, so absent attributes
                        // are left out rather than sent empty. Dates use the dd.MM.yyyy HH:mm:ss
                        // pattern, which ParseDocumentAdditionalAttributes reads back with the
                        // ru-RU culture.
                        if (document.AdditionalAttributes?.DocumentDate != null)
                        {
                            attachment.Metadata.Add(new ExtMetadata
                            {
                                Key = "DocumentDate",
                                Value = document.AdditionalAttributes.DocumentDate?.ToString("dd.MM.yyyy HH:mm:ss")
                            });
                        }
                        if (!string.IsNullOrEmpty(document.AdditionalAttributes?.DocumentNumber))
                        {
                            attachment.Metadata.Add(new ExtMetadata
                            {
                                Key = "DocumentNumber",
                                Value = document.AdditionalAttributes.DocumentNumber
                            });
                        }
                    }
                    else
                    {
                        if (document.DocumentType == DocumentType.CONTRACT_AGREEMENT_NONFORM)
                        {
                            if (document.AdditionalAttributes?.DocumentDate != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "DocumentDate",
                                    Value = document.AdditionalAttributes.DocumentDate?.ToString("dd.MM.yyyy HH:mm:ss")
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.DocumentNumber))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "DocumentNumber",
                                    Value = document.AdditionalAttributes.DocumentNumber
                                });
                            }
                            if (document.AdditionalAttributes?.SumDoc != null)
                            {
                                // Amounts use the invariant culture: 1234.5m is sent as "1234.5"
                                // whatever the machine culture, which matches the invariant parse
                                // on the reading side.
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "TotalSum",
                                    Value = document.AdditionalAttributes.SumDoc?.ToString(CultureInfo.InvariantCulture)
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.ContractType))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "ContractType",
                                    Value = document.AdditionalAttributes.ContractType
                                });
                            }
                            if (document.AdditionalAttributes?.CurrencyCode != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "CurrencyCode",
                                    Value = document.AdditionalAttributes.CurrencyCode?.ToString()
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.ContractNumber))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "ContractDocumentNumber",
                                    Value = document.AdditionalAttributes.ContractNumber
                                });
                            }
                            if (document.AdditionalAttributes?.ContractDate != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "ContractDocumentDate",
                                    Value = document.AdditionalAttributes.ContractDate?.ToString("dd.MM.yyyy HH:mm:ss")
                                });
                            }
                        }
                        else if (document.DocumentType == DocumentType.CONTRACT_NONFORM)
                        {
                            if (document.AdditionalAttributes?.DocumentDate != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "DocumentDate",
                                    Value = document.AdditionalAttributes.DocumentDate?.ToString("dd.MM.yyyy HH:mm:ss")
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.DocumentNumber))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "DocumentNumber",
                                    Value = document.AdditionalAttributes.DocumentNumber
                                });
                            }
                            if (document.AdditionalAttributes?.SumDoc != null)
                            {
                                // For contracts the SumDoc value is sent under ContractPrice. When
                                // a document of type Contract is read back, ContractPrice fills
                                // SumDoc again.
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "ContractPrice",
                                    Value = document.AdditionalAttributes.SumDoc?.ToString(CultureInfo.InvariantCulture)
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.ContractType))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "ContractType",
                                    Value = document.AdditionalAttributes.ContractType
                                });
                            }
                            if (document.AdditionalAttributes?.CurrencyCode != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "CurrencyCode",
                                    Value = document.AdditionalAttributes.CurrencyCode?.ToString()
                                });
                            }
                        }
                        else if (document.DocumentType == DocumentType.PROFORMA_INVOICE_NONFORM || document.DocumentType == DocumentType.ACT_NONFORM)
                        {
                            if (document.AdditionalAttributes?.DocumentDate != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "DocumentDate",
                                    Value = document.AdditionalAttributes.DocumentDate?.ToString("dd.MM.yyyy HH:mm:ss")
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.DocumentNumber))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "DocumentNumber",
                                    Value = document.AdditionalAttributes.DocumentNumber
                                });
                            }
                            if (document.AdditionalAttributes?.SumDoc != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "TotalSum",
                                    Value = document.AdditionalAttributes.SumDoc?.ToString(CultureInfo.InvariantCulture)
                                });
                            }
                            if (document.AdditionalAttributes?.SumVat != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "TotalVat",
                                    Value = document.AdditionalAttributes.SumVat?.ToString(CultureInfo.InvariantCulture)
                                });
                            }
                            if (!string.IsNullOrEmpty(document.AdditionalAttributes?.Grounds))
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "Grounds",
                                    Value = document.AdditionalAttributes.Grounds
                                });
                            }
                            if (document.AdditionalAttributes?.CurrencyCode != null)
                            {
                                attachment.Metadata.Add(new ExtMetadata
                                {
                                    Key = "CurrencyCode",
                                    Value = document.AdditionalAttributes.CurrencyCode?.ToString()
                                });
                            }
                        }
                    }
                    // Nonformal types also carry their file name. The shelf name goes into
                    // CustomData for every document type.
                    if (CommonTypes.NonFormalDocumentTypes.Contains(document.DocumentType))
                    {
                        attachment.Metadata.Add(new ExtMetadata
                        {
                            Key = "FileName",
                            Value = document.FileName
                        });
                    }
                    attachment.CustomData.Add(new ExtCustomData
                    {
                        Key = "FileNameOnShelf",
                        Value = fileNameOnShelf
                    });
                    postMessageRequest.DocumentAttachments.Add(attachment);
                }
                catch (Exception e)
                {
                    // A failing document is logged and rethrown unchanged, so no message is
                    // posted. Files already uploaded for earlier documents stay on the shelf.
                    SimLogger?.LogError($"{title} > {step} > Ошибка: {e.Message}; Внутреняя ошибка: {e.InnerException?.Message}");
                    throw;
                }
            }

            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri($"{options.ApiUrl}/V3/PostMessage");
            req.Method = HttpMethod.Post;

            // The body is the whole request object as JSON, with all collected attachments. One
            // PostMessage call sends every document together.
            req.Content = new StringContent(JObject.FromObject(postMessageRequest).ToString(), Encoding.UTF8, "application/json");

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step } > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            var extSentMessage = JObject.Parse(jvalue)?.ToObject<ExtMessage>();

            if (extSentMessage == null)
            {
                throw new Exception("Не удалось преобразовать отправленное сообщение. Значение: " + jvalue);
            }

            // ParseMessage also fetches the recipient's organization, adding one more request
            // after the send.
            var sentMessage = ParseMessage(extSentMessage);

            var messageResponse = new MessageSendingResponse()
            {
                MessageId = sentMessage.MessageId,
                Documents = new List<DocumentSendingResponse>()
            };

            // Only documents with a CustomId are reported; entities without DocumentInfo never get
            // one. A sent message with three documents, two of them carrying CustomId, yields two
            // entries pairing the service's DocumentId with the caller's id.
            foreach (var document in sentMessage.Documents)
            {
                if (!string.IsNullOrEmpty(document.CustomId))
                {
                    messageResponse.Documents.Add(new DocumentSendingResponse()
                    {
                        DocumentId = document.DocumentId,
                        CustomId = document.CustomId
                    }); 
                }
            }

            return messageResponse;
        }

        /// <summary>
        /// Метод отправки сообщения о подписании УПД (извещение о получении, подписание акта)
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="signature">Подпись документа</param>
        public override void SendAcceptance(string messageId, string documentId, string signature)
        {
            // The base64 signature is decoded here, so malformed input throws FormatException
            // before any request. The signature is linked to documentId as its parent entity.
            var acceptance = new ExtDocumentSignature()
            {
                ParentEntityId = documentId,
                Signature = Convert.FromBase64String(signature)
            };

            // Signatures = { acceptance } adds to a collection the patch object already holds, so
            // ExtMessagePatchToPost has to create that collection. The patch targets messageId in
            // the own box.
            var patchObj = new ExtMessagePatchToPost
            {
                MessageId = messageId,
                BoxId = options.BoxId,
                Signatures = { acceptance }
            };
            SendMessagePatchToPost(patchObj);
        }

        /// <summary>
        /// Метод отправки уточнения
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="content">Содержимое уточнения (XML)</param>
        /// <param name="signature">Подпись уточнения</param>
        /// <param name="clarificationType">Тип уточнения (Отказ/Требует уточнения)</param>
        public override void SendClarification(string messageId, string documentId, string content, string signature, ClarificationType clarificationType = ClarificationType.CLARIFICATION)
        {
            var patchObj = new ExtMessagePatchToPost
            {
                MessageId = messageId,
                BoxId = options.BoxId,
            };

            // Content arrives base64-encoded. It is decoded, parsed as XML and re-encoded as
            // windows-1251 with a matching declaration before being attached.
            var contentWin1251 = GetXmlContentAsWin1251(new MemoryStream(Convert.FromBase64String(content)));
            if (contentWin1251 == null)
            {
                throw new Exception("Не удалось преобразовать контент в XML с кодировкой windows-1251. Пусто");
            }

            // REJECTION goes to XmlSignatureRejections and CLARIFICATION to CorrectionRequests.
            // For any other value nothing is attached, yet the patch is still posted.
            if (clarificationType == ClarificationType.REJECTION)
            {
                var attachment = new ExtXmlSignatureRejectionAttachment()
                {
                    SignedContent = new ExtSignedContent()
                    {
                        Content = contentWin1251,
                        Signature = Convert.FromBase64String(signature)
                    },
                    ParentEntityId = documentId
                };

                patchObj.XmlSignatureRejections.Add(attachment);
            }
            else if (clarificationType == ClarificationType.CLARIFICATION)
            {
                var attachment = new ExtCorrectionRequestAttachment()
                {
                    SignedContent = new ExtSignedContent()
                    {
                        Content = contentWin1251,
                        Signature = Convert.FromBase64String(signature)
                    },
                    ParentEntityId = documentId
                };
                patchObj.CorrectionRequests.Add(attachment);
            }

            SendMessagePatchToPost(patchObj);
        }

        /// <summary>
        /// Метод отправки квитанции
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="content">Содержимое квитанции (XML)</param>
        /// <param name="signature">Подпись квитанции</param>
        public override void SendReceipt(string messageId, string documentId, string content, string signature)
        {
            var contentWin1251 = GetXmlContentAsWin1251(new MemoryStream(Convert.FromBase64String(content)));
            if (contentWin1251 == null)
            {
                throw new Exception("Не удалось преобразовать контент в XML с кодировкой windows-1251. Пусто");
            }

            // A receipt patch carries a single entry in Receipts, linked to documentId through
            // ParentEntityId, with the decoded signature next to the re-encoded content.
            ExtReceiptAttachment attachment = new ExtReceiptAttachment()
            {
                SignedContent = new ExtSignedContent()
                {
                    Content = contentWin1251,
                    Signature = Convert.FromBase64String(signature)
                },
                ParentEntityId = documentId
            };

            var patchObj = new ExtMessagePatchToPost
            {
                MessageId = messageId,
                BoxId = options.BoxId
            };
            patchObj.Receipts.Add(attachment);

            SendMessagePatchToPost(patchObj);
        }

        /// <summary>
        /// Метод отправки запроса на аннулирование
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="content">Содержимое запроса на аннулирование (XML)</param>
        /// <param name="signature">Подпись запроса на аннулирование</param>
        public override void SendRevocation(string messageId, string documentId, string content, string signature)
        {
            var contentWin1251 = GetXmlContentAsWin1251(new MemoryStream(Convert.FromBase64String(content)));
            if (contentWin1251 == null)
            {
                throw new Exception("Не удалось преобразовать контент в XML с кодировкой windows-1251. Пусто");
            }

            // The revocation request is attached to documentId in RevocationRequests, with content
            // and signature prepared as for receipts.
            ExtRevocationRequestAttachment attachment = new ExtRevocationRequestAttachment()
            {
                SignedContent = new ExtSignedContent()
                {
                    Content = contentWin1251,
                    Signature = Convert.FromBase64String(signature)
                },
                ParentEntityId = documentId
            };

            var patchObj = new ExtMessagePatchToPost
            {
                MessageId = messageId,
                BoxId = options.BoxId
            };
            patchObj.RevocationRequests.Add(attachment);

            SendMessagePatchToPost(patchObj);
        }

        /// <summary>
        /// Метод отправки титула покупателя
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="content">Содержимое титула (XML)</param>
        /// <param name="signature">Подпись титула</param>
        public override void SendTitle(string messageId, string documentId, string content, string signature)
        {
            var contentWin1251 = GetXmlContentAsWin1251(new MemoryStream(Convert.FromBase64String(content)));
            if (contentWin1251 == null)
            {
                throw new Exception("Не удалось преобразовать контент в XML с кодировкой windows-1251. Пусто");
            }

            ExtRecipientTitleAttachment attachment = new ExtRecipientTitleAttachment()
            {
                SignedContent = new ExtSignedContent()
                {
                    Content = contentWin1251,
                    Signature = Convert.FromBase64String(signature)
                },
                ParentEntityId = documentId
            };

            var patchObj = new ExtMessagePatchToPost
            {
                MessageId = messageId,
                BoxId = options.BoxId
            };

            // The target list depends on the document's type, so the message is fetched first
            // through GetMessage, which also makes its organization lookup. A documentId missing
            // from that message throws.
            var document = GetMessage(messageId).Documents?.Where(e => e.DocumentId == documentId).FirstOrDefault();

            if (document == null)
            {
                throw new Exception("Не удалось определить сущность документа " + documentId + " в сообщении " + messageId);
            }

            // TORG12_BUYER_TITLE, ACT_BUYER_TITLE and UPD_820_BUYER_TITLE each have their own
            // list. Any other mapped type, including OTHER, falls back to RecipientTitles.
            switch (document.DocumentType)
            {
                case DocumentType.TORG12_BUYER_TITLE:
                    {
                        patchObj.XmlTorg12BuyerTitles.Add(attachment);
                        break;
                    }
                case DocumentType.ACT_BUYER_TITLE:
                    {
                        patchObj.XmlAcceptanceCertificateBuyerTitles.Add(attachment);
                        break;
                    }
                case DocumentType.UPD_820_BUYER_TITLE:
                    {
                        patchObj.UniversalTransferDocumentBuyerTitles.Add(attachment);
                        break;
                    }
                default:
                    {
                        patchObj.RecipientTitles.Add(attachment);
                        break;
                    }
            }
            SendMessagePatchToPost(patchObj);
        }

        /// <summary>
        /// Метод корректировки пакета документов
        /// </summary>
        /// <param name="editPacketRequest">Запрос на изменение пакета документов</param>
        public override void EditPacket(EditPacketRequest editPacketRequest)
        {
            // Builds one patch with one edit command. The command names DocumentId and lists every
            // added document by EntityId and MessageId. An empty AddDocuments still posts a
            // command with no additions.
            var patchObj = new ExtMessagePatchToPost
            {
                MessageId = editPacketRequest.MessageId,
                BoxId = options.BoxId
            };

            var editDocumentsPacket = new ExtEditDocumentPacketCommand()
            {
                DocumentId = editPacketRequest.DocumentId
            };
            foreach (var documentEdit in editPacketRequest.AddDocuments)
            {
                editDocumentsPacket.AddDocumentsToPacket.Add(new ExtDocumentId()
                {
                    EntityId = documentEdit.DocumentId,
                    MessageId = documentEdit.MessageId
                });
            }

            patchObj.EditDocumentPacketCommands.Add(editDocumentsPacket);

            SendMessagePatchToPost(patchObj);
        }

        /// <summary>
        /// Метод создания квитанции к сообщению
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="signer">Подписант</param>
        /// <returns>Содержимое квитанции (XML)</returns>
        public override MemoryStream CreateReceipt(string messageId, string documentId, Signer signer)
        {
            string title = string.Empty;
            string step = string.Empty;

            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            
            // There are two generation paths. With both certificate and thumbprint, the V2
            // endpoint receives a signer XML built from a template file. Otherwise the older
            // GenerateReceiptXml takes the ids in its query and the signer's names, INN and
            // position as JSON.
            if ((!string.IsNullOrEmpty(signer.Certificate)) && (!string.IsNullOrEmpty(signer.CertificateThumbprint)))
            {
                req.RequestUri = new Uri(options.ApiUrl + "/V2/GenerateReceiptXml?boxId=" + options.BoxId);

                XmlDocument technologicalSigner = new XmlDocument();
                // The template is read from the application base directory on every call. A
                // Signer/Certificate node with both attributes is a precondition; without it a
                // NullReferenceException ends the call.
                using (var ms = new MemoryStream(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Adapters/EdmAdapters/Diadoc/Xml/Files/TechnologicalSigner133.xml"))))
                {
                    technologicalSigner.Load(ms);
                    XmlNode certificateNodeOriginal = technologicalSigner.SelectSingleNode($"Signer/Certificate");
                    certificateNodeOriginal.Attributes["CertificateThumbprint"].Value = signer.CertificateThumbprint;
                    certificateNodeOriginal.Attributes["CertificateBytes"].Value = signer.Certificate;

                    // Position is always removed from the template. PowerOfAttorney is removed
                    // only when the signer has none; otherwise the template's node stays as it is.
                    XmlNode signerNodeOriginal = technologicalSigner.SelectSingleNode("Signer");
                    if (signerNodeOriginal != null)
                    {
                        XmlNode positionNodeOriginal = technologicalSigner.SelectSingleNode("Signer/Position");
                        if (positionNodeOriginal != null)
                        {
                            signerNodeOriginal.RemoveChild(positionNodeOriginal);
                        }
                        if (signer.PowerOfAttorney == null)
                        {
                            XmlNode powerOfAttorneyNodeOriginal = technologicalSigner.SelectSingleNode("Signer/PowerOfAttorney");
                            if (powerOfAttorneyNodeOriginal != null)
                            {
                                signerNodeOriginal.RemoveChild(powerOfAttorneyNodeOriginal);
                            }
                        }
                    }

                    // The edited template is sent serialized inside the JSON body, together with
                    // the message and attachment ids.
                    var reqBody = new ExtReceiptGenerationRequestV2()
                    {
                        AttachmentId = documentId,
                        MessageId = messageId,
                        SignerContent = technologicalSigner.SerializeToXml()
                    };

                    var serializedReqBody = JObject.FromObject(reqBody).ToString();

                    req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
                }
            }
            else
            {
                req.RequestUri = new Uri($"{options.ApiUrl}/GenerateReceiptXml?" +
                $"boxId={options.BoxId}&messageId={messageId}&attachmentId={documentId}");
                var extSigner = new ExtSigner()
                {
                    SignerDetails = new ExtSignerDetails()
                    {
                        FirstName = signer.FirstName,
                        Patronymic = signer.Patronymic,
                        Surname = signer.Surname,
                        Inn = signer.Inn,
                        JobTitle = signer.Position,
                        SoleProprietorRegistrationCertificate = signer.RegistrationIndividualEntrepreneur
                    }
                };

                string serializedReqBody = JObject.FromObject(extSigner).ToString();

                req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
            }

            req.Method = HttpMethod.Post;

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var result = response.Content.ReadAsStringAsync().Result;

            XmlDocument resultDoc = new XmlDocument();
            // The reply is XML. Loading it checks that it is well formed, and a malformed reply
            // passes an XmlException to the caller; the serialized document is returned.
            resultDoc.LoadXml(result);

            return new MemoryStream(resultDoc.SerializeToXml());
        }

        /// <summary>
        /// Метод создания УОУ к сообщению
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="comment">Содержимое уточнения (XML)</param>
        /// <param name="signer">Подписант</param>
        /// <param name="clarificationType">Тип уточнения (Отказ/Требует уточнения)</param>
        /// <returns>Содержимое УОУ (XML)</returns>
        public override MemoryStream CreateClarification(string messageId, string documentId, string comment, Signer signer, ClarificationType clarificationType = ClarificationType.CLARIFICATION)
        {
            string title = string.Empty;
            string step = string.Empty;

            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            // Uses the same two signer paths as CreateReceipt, with a null check on the
            // Certificate node. The clarification type then chooses between the correction request
            // and signature rejection endpoints, and comment becomes ErrorMessage in both.
            if ((!string.IsNullOrEmpty(signer.Certificate)) && (!string.IsNullOrEmpty(signer.CertificateThumbprint)))
            {
                XmlDocument technologicalSigner = new XmlDocument();
                using (var ms = new MemoryStream(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Adapters/EdmAdapters/Diadoc/Xml/Files/TechnologicalSigner133.xml"))))
                {
                    technologicalSigner.Load(ms);
                    XmlNode certificateNodeOriginal = technologicalSigner.SelectSingleNode($"Signer/Certificate");
                    if (certificateNodeOriginal != null)
                    {
                        certificateNodeOriginal.Attributes["CertificateThumbprint"].Value = signer.CertificateThumbprint;
                        certificateNodeOriginal.Attributes["CertificateBytes"].Value = signer.Certificate;
                    }

                    XmlNode signerNodeOriginal = technologicalSigner.SelectSingleNode("Signer");
                    if (signerNodeOriginal != null)
                    {
                        XmlNode positionNodeOriginal = technologicalSigner.SelectSingleNode("Signer/Position");
                        if (positionNodeOriginal != null)
                        {
                            signerNodeOriginal.RemoveChild(positionNodeOriginal);
                        }
                        if (signer.PowerOfAttorney == null)
                        {
                            XmlNode powerOfAttorneyNodeOriginal = technologicalSigner.SelectSingleNode("Signer/PowerOfAttorney");
                            if (powerOfAttorneyNodeOriginal != null)
                            {
                                signerNodeOriginal.RemoveChild(powerOfAttorneyNodeOriginal);
                            }
                        }
                    }

                    // Only CLARIFICATION and REJECTION set a URI and a body. For any other value
                    // the request has no RequestUri, and HttpClient.Send throws
                    // InvalidOperationException.
                    if (clarificationType == ClarificationType.CLARIFICATION)
                    {
                        req.RequestUri = new Uri(options.ApiUrl + "/V2/GenerateInvoiceCorrectionRequestXml?boxId=" + options.BoxId);

                        var reqBody = new ExtInvoiceCorrectionRequestGenerationRequestV2()
                        {
                            ErrorMessage = comment,
                            AttachmentId = documentId,
                            MessageId = messageId,
                            SignerContent = technologicalSigner.SerializeToXml()
                        };

                        var serializedReqBody = JObject.FromObject(reqBody).ToString();

                        req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
                    }
                    else if (clarificationType == ClarificationType.REJECTION)
                    {
                        req.RequestUri = new Uri(options.ApiUrl + "/V2/GenerateSignatureRejectionXml?boxId=" + options.BoxId);

                        var reqBody = new ExtSignatureRejectionGenerationRequestV2()
                        {
                            ErrorMessage = comment,
                            AttachmentId = documentId,
                            MessageId = messageId,
                            SignerContent = technologicalSigner.SerializeToXml()
                        };

                        var serializedReqBody = JObject.FromObject(reqBody).ToString();

                        req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
                    }
                }
            }
            else
            {
                var extSigner = new ExtSigner()
                {
                    SignerDetails = new ExtSignerDetails()
                    {
                        FirstName = signer.FirstName,
                        Patronymic = signer.Patronymic,
                        Surname = signer.Surname,
                        Inn = signer.Inn,
                        JobTitle = signer.Position,
                        SoleProprietorRegistrationCertificate = signer.RegistrationIndividualEntrepreneur
                    }
                };

                if (clarificationType == ClarificationType.CLARIFICATION)
                {
                    req.RequestUri = new Uri($"{options.ApiUrl}/GenerateInvoiceCorrectionRequestXml?" +
                    $"boxId={options.BoxId}&messageId={messageId}&attachmentId={documentId}");

                    var extReq = new ExtInvoiceCorrectionRequestInfo()
                    {
                        ErrorMessage = comment,
                        Signer = extSigner
                    };

                    string serializedReqBody = JObject.FromObject(extReq).ToString();

                    req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
                }
                else if (clarificationType == ClarificationType.REJECTION)
                {
                    req.RequestUri = new Uri($"{options.ApiUrl}/GenerateSignatureRejectionXml?" +
                    $"boxId={options.BoxId}&messageId={messageId}&attachmentId={documentId}");

                    var extReq = new ExtSignatureRejectionInfo()
                    {
                        ErrorMessage = comment,
                        Signer = extSigner
                    };

                    string serializedReqBody = JObject.FromObject(extReq).ToString();

                    req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
                }
            }

            req.Method = HttpMethod.Post;

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var result = response.Content.ReadAsStringAsync().Result;

            XmlDocument resultDoc = new XmlDocument();
            // A malformed reply is wrapped in an exception naming the clarification, with the
            // parse error kept as inner exception.
            try
            {
                resultDoc.LoadXml(result);
            }
            catch (Exception e)
            {
                throw new Exception($"Не удалось преобразовать ответ в УоУ", e);
            }

            return new MemoryStream(resultDoc.SerializeToXml());
        }

        /// <summary>
        /// Метод формирования запроса на аннулирование
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="signer">Подписант</param>
        /// <returns>Содержимое запроса на аннулирование (XML)</returns>
        public override MemoryStream CreateRevocation(string messageId, string documentId, string comment, Signer signer)
        {
            string title = string.Empty;
            string step = string.Empty;

            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri($"{options.ApiUrl}/V2/GenerateRevocationRequestXml?" +
                $"boxId={options.BoxId}&messageId={messageId}&attachmentId={documentId}");
            // No template is used here. On the certificate path ExtSigner carries the thumbprint
            // and the decoded certificate bytes; the other path sends signer details. Both paths
            // use the same V2 endpoint with the ids in the query.
            ExtSigner extSigner;
            if ((!string.IsNullOrEmpty(signer.Certificate))
                && (!string.IsNullOrEmpty(signer.CertificateThumbprint)))
            {
                extSigner = new ExtSigner()
                {
                    SignerCertificateThumbprint = signer.CertificateThumbprint,
                    SignerCertificate = Convert.FromBase64String(signer.Certificate)
                };
            }
            else
            {
                extSigner = new ExtSigner()
                {
                    SignerDetails = new ExtSignerDetails()
                    {
                        FirstName = signer.FirstName,
                        Patronymic = signer.Patronymic,
                        Surname = signer.Surname,
                        Inn = signer.Inn,
                        JobTitle = signer.Position,
                        SoleProprietorRegistrationCertificate = signer.RegistrationIndividualEntrepreneur
                    }
                };
            }
            var extRevocationRequestInfo = new ExtRevocationRequestInfo()
            {
                Comment = comment,
                Signer = extSigner
            };

            string serializedReqBody = JObject.FromObject(extRevocationRequestInfo).ToString();

            req.Content = new StringContent(serializedReqBody, Encoding.UTF8, "application/json");
            req.Method = HttpMethod.Post;

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var result = response.Content.ReadAsStringAsync().Result;

            XmlDocument resultDoc = new XmlDocument();
            try
            {
                resultDoc.LoadXml(result);
            }
            catch (Exception e)
            {
                // A reply that is not well-formed XML is wrapped in an exception saying the
                // revocation request could not be generated.
                throw new Exception($"Не удалось сгенерировать запрос на аннулирование", e);
            }

            return new MemoryStream(resultDoc.SerializeToXml());
        }

        /// <summary>
        /// Метод формирования титула покупателя
        /// </summary>
        /// <param name="messageId">Идентификатор исходного сообщения</param>
        /// <param name="documentId">Идентификатор документа</param>
        /// <param name="reason">Основание</param>
        /// <param name="signer">Подписант</param>
        /// <returns>Содержимое титула покупателя (XML)</returns>
        public override MemoryStream CreateTitle(string messageId, string documentId, string reason, Signer signer)
        {
            string title = string.Empty;
            string step = string.Empty;
            // titleIndex is fixed at 1. It selects the title entry in the type tree and, being
            // above 0, also adds letterId and documentId to the generation URL.
            int titleIndex = 1;
            string documentVersion = "";
            string documentTypeNamedId = "";
            string documentFunction = "";

            SimLogger?.LogDebug(step = "Запрос");

            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri($"{options.ApiUrl}/V5/GetMessage" +
                $"?boxId={options.BoxId}&messageId={messageId}&injectEntityContent=false");
            req.Method = HttpMethod.Get;

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            if (string.IsNullOrEmpty(jvalue) || jvalue == "[]")
            {
                throw new Exception("Не удалось получить сообщение. Пусто");
            }

            var extMessage = JObject.Parse(jvalue).ToObject<ExtMessage>() ?? throw new Exception("Не удалось преобразовать сообщение.");

            // The entity is found by EntityId in the raw message. Its DocumentInfo supplies the
            // version, type id and function that drive every later step.
            var entity = extMessage.Entities.FirstOrDefault(e => e.EntityId == documentId) ?? throw new Exception("Не удалось получить документу по идентификатору " + documentId);

            documentVersion = entity.DocumentInfo?.Version;
            documentTypeNamedId = entity.DocumentInfo?.TypeNamedId;
            documentFunction = entity.DocumentInfo?.Function;

            byte[] usercontract = null;

            // Walks the cached tree: document type by name, then function, version and the title
            // with index 1. Any level without a match makes First throw InvalidOperationException.
            // The URL found is relative and gets appended to ApiUrl.
            var xsdUrl = extDocumenttypes.DocumentTypes
            .First(dt => dt.Name == entity.DocumentInfo.DocumentType).Functions
            .First(f => f.Name == documentFunction).Versions
            .First(v => v.Version == documentVersion).Titles
            .First(t => t.Index == titleIndex).UserDataXsdUrl;

            if (string.IsNullOrEmpty(xsdUrl))
            {
                throw new Exception("Для данного типа документа отсутствует контракт данных для формирования титула");
            }

            // The schema is requested with a windows-1251 charset in Accept. A failed fetch stops
            // title creation before any content is built.
            req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") { CharSet = "windows-1251" });
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri(options.ApiUrl + xsdUrl);
            req.Method = HttpMethod.Get;

            response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // The entity's DocumentType name is parsed into ExtAttachmentType and mapped. TORG12,
            // ACT and both UPD_820 variants get a UTD buyer title, both UCD_820 variants get a UCD
            // one, and every other type throws.
            switch (DiadocAdapterMapping.ExtDocumentTypeMapping[(ExtAttachmentType)Enum.Parse(typeof(ExtAttachmentType), entity.DocumentInfo?.DocumentType)])
            {
                case DocumentType.TORG12:
                case DocumentType.ACT:
                case DocumentType.UPD_820:
                case DocumentType.UPD_820_REVISION:
                    {
                        usercontract = CreateUtdUsercontract(signer, reason, "");
                        break;
                    }
                case DocumentType.UCD_820:
                case DocumentType.UCD_820_REVISION:
                    {
                        usercontract = CreateUcdUsercontract(signer, reason, "");
                        break;
                    }
                default: throw new Exception("Для указанного типа документа " + entity.DocumentInfo?.DocumentType + " невозможно сгенерировать титул");
            }

            req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            var url = $"{options.ApiUrl}/GenerateTitleXml" +
                $"?boxId={options.BoxId}&documentTypeNamedId={documentTypeNamedId}&documentFunction={documentFunction}&documentVersion={documentVersion}&titleIndex={titleIndex}";
            if (titleIndex > 0)
            {
                url += "&letterId=" + messageId + "&documentId=" + documentId;
            }
            req.RequestUri = new Uri(url);
            // The user contract XML is posted as raw bytes, and the generated title comes back
            // unchanged as the returned bytes.
            req.Content = new ByteArrayContent(usercontract);
            req.Method = HttpMethod.Post;

            step = "Запрос";

            response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            return new MemoryStream(response.Content.ReadAsByteArrayAsync().Result);
        }

        #endregion

        #region Внутренние методы

        /// <summary>
        /// Метод получения авторизационного маркера
        /// </summary>
        /// <returns>Результат операции</returns>
        private bool InitAuthToken()
        {
            // Only login-and-password authentication is wired here. Both values must be non-empty;
            // otherwise this exception is thrown, and during construction it aborts the
            // constructor.
            if (!String.IsNullOrEmpty(options.Login) && (!String.IsNullOrEmpty(options.Password)))
            {
                return InitAuthToken(options.Login, options.Password);
            }
            else
            {
                throw new Exception("Невозможно авторизоваться в системе Диадок. Не указаны тип авторизации");
            }
        }

        /// <summary>
        /// Метод получения авторизационного маркера
        /// </summary>
        /// <param name="certBytes">Сертификат авторизации</param>
        /// <returns>Результат операции</returns>
        private bool InitAuthToken(byte[] certBytes)
        {
            string title = string.Empty;
            string step = string.Empty;

            SimLogger?.LogInfo(title = "Получение авторизационного маркера Диадок по сертификату");
            return !String.IsNullOrEmpty(AuthToken);
        }

        /// <summary>
        /// Метод получения авторизационного маркера
        /// </summary>
        /// <param name="login">Логин от Контур.Диадок</param>
        /// <param name="password">Пароль от Контур.Диадок</param>
        /// <returns>Результат операции</returns>
        private bool InitAuthToken(string login, string password)
        {
            string step = string.Empty;
            string title = string.Empty;

            SimLogger?.LogInfo(title = "Получение авторизационного маркера Диадок");
            var request = new HttpRequestMessage();
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // The login call carries only the client id because no token exists yet. The token
            // from its reply is what the other requests append as ddauth_token.
            request.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey);

            string body = JsonConvert.SerializeObject(new
            {
                login = login,
                password = password
            });

            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            request.RequestUri = new Uri(options.ApiUrl + "/V3/Authenticate?type=password");
            request.Method = HttpMethod.Post;

            var response = _httpClient.Send(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка получения авторизационного маркера: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // The whole response body is taken as the token text, without JSON parsing.
            AuthToken = response.Content.ReadAsStringAsync().Result;

            return !String.IsNullOrEmpty(AuthToken);
        }

        /// <summary>
        /// Метод отправки сообщения для патча сообщения, PostMessagePatch
        /// </summary>
        /// <param name="messagePatchToPost">Объект сообщения для патча сообщения</param>
        private void SendMessagePatchToPost(ExtMessagePatchToPost messagePatchToPost)
        {
            // Shared sender for the acceptance, clarification, receipt, revocation, title and
            // packet-edit methods. The patch is serialized with JObject.FromObject and posted to
            // V3/PostMessagePatch, after the code-page provider is registered as in the
            // constructor.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            string step = string.Empty;
            string title = string.Empty;

            var req = new HttpRequestMessage();

            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri(options.ApiUrl + "/V3/PostMessagePatch");
            req.Method = HttpMethod.Post;

            var serializedPatch = JObject.FromObject(messagePatchToPost).ToString();

            req.Content = new StringContent(serializedPatch, Encoding.UTF8, "application/json");

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            var extSentMessage = JObject.Parse(jvalue)?.ToObject<ExtMessage>();

            if (extSentMessage == null)
            {
                throw new Exception("Не удалось преобразовать отправленное сообщение. Значение: " + jvalue);
            }

            // The reply is parsed only for its checks: a missing message id or an entity that
            // cannot be mapped throws. The counterpart lookup in ParseMessage costs one more
            // request, and the parsed result is not returned.
            ParseMessage(extSentMessage);
        }

        /// <summary>
        /// Метод создания титула УПД
        /// </summary>
        /// <param name="signer">Подписант</param>
        /// <param name="reason">Основание</param>
        /// <param name="url">Ссылка</param>
        /// <returns>Титул УПД</returns>
        private byte[] CreateUtdUsercontract(Signer signer, string reason, string url)
        {
            // Builds the buyer title user data. The acceptance date is today in the current
            // culture's short format, and the operation is marked accepted. The own organization's
            // full name, or its short name when the full one is empty, fills both creator and
            // signer organization. signer.Inn must be a digit string that fits ulong, or
            // ulong.Parse throws.
            var titleXml = new ExtUniversalTransferDocumentBuyerTitle()
            {
                AcceptanceDate = DateTime.Now.ToShortDateString(),
                OperationContent = reason,
                ContentOperCode = new ExtUniversalTransferDocumentBuyerTitleContentOperCode()
                {
                    TotalCode = (byte)ExtUniversalTransferDocumentBuyerTitleContentOperCodeTotalCode.Accepted
                },
                DocumentCreator = string.IsNullOrEmpty(myOrganization.Business.FullName) ? myOrganization.Business.ShortName : myOrganization.Business.FullName,
                Signers = new ExtUniversalTransferDocumentBuyerTitleSigners()
                {
                    SignerDetails = new ExtUniversalTransferDocumentBuyerTitleSignersSignerDetails()
                    {
                        Inn = ulong.Parse(signer.Inn),
                        SignerType = (byte)ExtSignerType.LegalEntity,
                        FirstName = signer.FirstName,
                        LastName = signer.Surname,
                        MiddleName = signer.Patronymic,
                        Position = signer.Position,
                        SignerOrganizationName = string.IsNullOrEmpty(myOrganization.Business.FullName) ? myOrganization.Business.ShortName : myOrganization.Business.FullName,
                        SignerPowers = (byte)ExtSignerBuyerTitlePowers.MadeAndSignOperation,
                        SignerStatus = (byte)ExtSignerStatus.BuyerEmployee,
                        SignerPowersBase = "Должностные обязанности"
                    }
                }
            }.SerializeToXml();

            // Loading the serialized bytes into an XmlDocument makes malformed output fail here.
            // The document is then discarded and the original bytes are returned.
            var titleDoc = new XmlDocument();
            using (var ms = new MemoryStream(titleXml))
            {
                titleDoc.Load(ms);
            }

            return titleXml;
        }

        /// <summary>
        /// Метод формирования титула УКД
        /// </summary>
        /// <param name="signer">Подписант</param>
        /// <param name="reason">Основание</param>
        /// <param name="url">Ссылка</param>
        /// <returns>Титул УКД</returns>
        private byte[] CreateUcdUsercontract(Signer signer, string reason, string url)
        {

            // Same shape as the UTD title but without an operation code, and with InvoiceSigner as
            // signer powers. The signer is still a legal-entity buyer employee, and signer.Inn is
            // parsed as ulong in the same way.
            var titleXml = new ExtUniversalCorrectionDocumentBuyerTitle()
            {
                AcceptanceDate = DateTime.Now.ToShortDateString(),
                DocumentCreator = string.IsNullOrEmpty(myOrganization.Business.FullName) ? myOrganization.Business.ShortName : myOrganization.Business.FullName,
                OperationContent = reason,
                Signers = new ExtUniversalCorrectionDocumentBuyerTitleSigners()
                {
                    SignerDetails = new ExtUniversalCorrectionDocumentBuyerTitleSignersSignerDetails()
                    {
                        Inn = ulong.Parse(signer.Inn),
                        SignerType = (byte)ExtSignerType.LegalEntity,
                        FirstName = signer.FirstName,
                        LastName = signer.Surname,
                        MiddleName = signer.Patronymic,
                        Position = signer.Position,
                        SignerOrganizationName = string.IsNullOrEmpty(myOrganization.Business.FullName) ? myOrganization.Business.ShortName : myOrganization.Business.FullName,
                        SignerPowers = (byte)ExtSignerCorrectionSignerPowers.InvoiceSigner,
                        SignerStatus = (byte)ExtSignerStatus.BuyerEmployee,
                        SignerPowersBase = "Должностные обязанности"
                    }
                }
            }.SerializeToXml();

            // As in the UTD builder, the load only checks that the XML is well formed; the bytes
            // returned are the serialized ones.
            var titleDoc = new XmlDocument();
            using (var ms = new MemoryStream(titleXml))
            {
                titleDoc.Load(ms);
            }

            return titleXml;
        }

        /// <summary>
        /// Метод получения организации по идентификатору ящика
        /// </summary>
        /// <param name="boxId">Идентификатор ящика</param>
        /// <returns>Контрагент</returns>
        private Counterparty GetOrganizationByBoxId(string boxId)
        {
            string title = $"Получение организации по ящику";

            // Used during construction for the own box and by ParseMessage for each counterpart
            // box. An empty JSON object counts as not found, just like a missing body.
            if (string.IsNullOrEmpty(boxId))
            {
                throw new ArgumentNullException(nameof(boxId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri(options.ApiUrl + "/GetOrganization?boxId=" + boxId);
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            if (string.IsNullOrEmpty(jvalue) || jvalue == "[]" || jvalue == "{}")
            {
                throw new Exception($"Не удалось получить организацию по {boxId}. Пусто");
            }

            return ParseOrganization(JObject.Parse(jvalue).ToObject<ExtOrganization>() ?? throw new Exception("Не удалось распарсить данные об организации. Пусто"));
        }

        /// <summary>
        /// Метод получения организации по Id сервиса Диадок
        /// </summary>
        /// <param name="orgId">Идентификатор организации</param>
        /// <returns>Контрагент</returns>
        private Counterparty GetOrganizationByOrgId(string orgId)
        {
            string title = $"Получение организации по Id {orgId}";

            // Same lookup as GetOrganizationByBoxId, keyed by the orgId query parameter instead of
            // the box.
            if (string.IsNullOrEmpty(orgId))
            {
                throw new ArgumentNullException(nameof(orgId));
            }

            string step = $"Формирование запроса";
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri(options.ApiUrl + "/GetOrganization?orgId=" + orgId);
            req.Method = HttpMethod.Get;

            step = "Запрос";

            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            var jvalue = response.Content.ReadAsStringAsync().Result;

            if (string.IsNullOrEmpty(jvalue) || jvalue == "[]" || jvalue == "{}")
            {
                throw new Exception($"Не удалось получить организацию по {orgId}. Пусто");
            }

            return ParseOrganization(JObject.Parse(jvalue).ToObject<ExtOrganization>() ?? throw new Exception("Не удалось распарсить данные об организации. Пусто"));
        }

        /// <summary>
        /// Метод отправки файла по частям
        /// </summary>
        /// <param name="data">Данные файла</param>
        /// <returns>Идентификатор файла на полке</returns>
        private async Task<string> UploadFileToShelfAsync(byte[] data)
        {
            string title = string.Empty;
            string step = string.Empty;
            // Parts are 512 KiB (524288 bytes). With 1,200,000 bytes, parts 0 and 1 take 524288
            // bytes each, leaving 151424 for part 2, which is sent with isLastPart=1. Data of
            // 524288 bytes or less, including an empty array, goes as a single last part.
            int chunkSize = 1024 * 512; 
            string fileName = $"api_{Guid.NewGuid()}";
            // Every part goes under the same nameOnShelf, built from this folder prefix and a
            // fresh GUID-based name. Only the name without the folder is returned and used as the
            // shelf reference.
            string shelfFolder = @"__userId__/"; 
            int partNumber = 0;
            bool isLastPart = false;

            try
            {
                do
                {
                    // The check uses >=, so a remainder equal to the part size ends the loop
                    // without an extra empty part.
                    isLastPart = chunkSize >= data.Length;

                    byte[] dataPart;
                    if (isLastPart)
                        dataPart = data;
                    else
                    {
                        dataPart = data.Take(chunkSize).ToArray();
                        // The remaining bytes are copied into a new array each round, so the array
                        // shrinks by one part per request.
                        data = data.Skip(chunkSize).Take(data.Length - chunkSize).ToArray();
                    }

                    HttpRequestMessage req = new HttpRequestMessage();
                    req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
                    var lastPartParameter = "&isLastPart=" + (isLastPart ? "1" : "0");
                    // partNumber++ sends the current index and then advances it, so indexes run 0,
                    // 1, 2 and onward.
                    var path = $"/ShelfUpload?nameOnShelf={shelfFolder}{fileName}&partIndex={partNumber++}{lastPartParameter}";
                    req.RequestUri = new Uri(options.ApiUrl + path);
                    req.Method = HttpMethod.Post;

                    req.Content = new ByteArrayContent(dataPart);

                    // The method contains no await: parts are sent synchronously, and the task is
                    // already complete or faulted when it is returned.
                    var response = _httpClient.Send(req);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"{title} > {step} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
                    }

                } while (!isLastPart);
            }
            catch (Exception e)
            {
                // Any failure, including a rejected part, is wrapped in one exception. No request
                // is made to remove parts already sent.
                throw new Exception("Не удалось загрузить файл на полку", e);
            }

            return fileName;
        }

        private void GetDocumentTypes()
        {
            // Fills extDocumenttypes from V2/GetDocumentTypes for the own box. Errors are not
            // wrapped here; the constructor's catch adds its title and step text.
            string title = string.Empty;
            string step = string.Empty;
            SimLogger?.LogDebug(title = "Получение типов документов Контур.Диадок");
            var req = new HttpRequestMessage();
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Add("Authorization", "DiadocAuth ddauth_api_client_id=" + options.ApiKey + " ddauth_token=" + AuthToken);
            req.RequestUri = new Uri(options.ApiUrl + "/V2/GetDocumentTypes?boxId=" + options.BoxId);
            req.Method = HttpMethod.Get;

            SimLogger?.LogDebug(step = "Запрос");
            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            SimLogger?.LogDebug(step = "Чтение ответа");
            var jvalue = response.Content.ReadAsStringAsync().Result;

            SimLogger?.LogDebug(step = "Парсинг ответа");
            extDocumenttypes = JObject.Parse(jvalue).ToObject<ExtDocumenttypes>();

        }

        #region Парсеры

        /// <summary>
        /// Метод парсинга внешнего события в сообщение адаптера
        /// </summary>
        /// <param name="extEvent">Внешнее событие</param>
        /// <returns>Сообщение адаптера</returns>
        private Message ParseEvent(ExtEvent extEvent)
        {
            // Defaults come from the event alone: a missing MessageId becomes an empty string, and
            // there is no counterparty or document list yet.
            var resultMessage = new Message() { MessageId = extEvent.MessageId ?? "", EventId = extEvent.EventId };

            // An event with a message takes everything from it and keeps the id of its event.
            if (extEvent.Message != null)
            {
                resultMessage = ParseMessage(extEvent.Message);
                resultMessage.EventId = extEvent.EventId;
            }

            // A patch replaces the document list with its own entities. For an event holding both
            // a message and a patch, only the patch entities are kept, while the message's other
            // fields stay.
            if (extEvent.Patch != null)
            {
                resultMessage.Documents = ParseEntities(extEvent.Patch.Entities.ToList());
            }

            return resultMessage;
        }

        /// <summary>
        /// Метод парсинга внешнего сообщения в сообщение адаптера
        /// </summary>
        /// <param name="extMessage">Внешнее сообщение</param>
        /// <returns>Сообщение адаптера</returns>
        private Message ParseMessage(ExtMessage extMessage)
        {
            // MessageId is converted with ToString, and an empty result throws, so every parsed
            // message has an id.
            var message = new Message()
            {
                MessageId = string.IsNullOrEmpty(extMessage.MessageId.ToString())
                    ? throw new Exception("Не удалось получить идентификатор сообщения. Пусто")
                    : extMessage.MessageId.ToString()
            };

            // The counterpart is whichever side is not the own box: messages sent from the own box
            // use ToBoxId, and any other message uses FromBoxId. With own box A, a message from A
            // to B gives B, and a message from B to A also gives B.
            var boxId = myOrganization.System.BoxId == extMessage.FromBoxId ? extMessage.ToBoxId : extMessage.FromBoxId;

            if (!String.IsNullOrEmpty(boxId))
            {
                // One organization request is made per parsed message. Only names, INN, KPP and
                // ids are copied, and UnitCode is left empty.
                var counterparty = GetOrganizationByBoxId(boxId);
                message.Counterparty = new Counterparty()
                {
                    Business = new Business()
                    {
                        FullName = counterparty.Business.FullName,
                        ShortName = counterparty.Business.ShortName,
                        Inn = counterparty.Business.Inn,
                        Kpp = counterparty.Business.Kpp
                    },
                    System = new DataModel.System()
                    {
                        BoxId = boxId,
                        EdoParticipantId = counterparty.System.EdoParticipantId,
                        OrgId = counterparty.System.OrgId,
                        UnitCode = ""
                    }
                };
            }

            message.Documents = ParseEntities(extMessage.Entities.ToList());

            return message;
        }

        /// <summary>
        /// Метод парсинга доп. аттрибутов документа
        /// </summary>
        /// <param name="metadataItems">Список аттрибутов</param>
        /// <param name="documentType">Тип документа</param>
        /// <returns>Дополнительные аттрибуты документа</returns>
        private AdditionalAttributes ParseDocumentAdditionalAttributes(List<ExtMetadata> metadataItems, string documentType)
        {
            decimal? totalSum, contractTotalPrice;

            // For documentType "Contract" the sum is read from ContractPrice; for every other type
            // it is read from TotalSum. The two keys mirror what SendMessage writes for
            // CONTRACT_NONFORM and for the other nonformal types.
            if (documentType == "Contract")
            {
                contractTotalPrice = metadataItems.FirstOrDefault(mi => mi.Key == "ContractPrice")?.Value == null ? null : decimal.Parse(metadataItems.First(mi => mi.Key == "ContractPrice").Value, CultureInfo.InvariantCulture);
                totalSum = contractTotalPrice;
            }
            else
            {
                totalSum = metadataItems.FirstOrDefault(mi => mi.Key == "TotalSum")?.Value == null ? null : decimal.Parse(metadataItems.First(mi => mi.Key == "TotalSum").Value, CultureInfo.InvariantCulture);
                contractTotalPrice = null;
            }

            // Each attribute takes the first metadata item with its key. Numbers parse with the
            // invariant culture, so TotalVat "250.50" gives 250.50m. Dates parse with ru-RU, day
            // before month, and CurrencyCode parses as int. A present but unparsable value throws
            // FormatException.
            return new AdditionalAttributes
            {
                SumVat = metadataItems.FirstOrDefault(mi => mi.Key == "TotalVat")?.Value == null ? null : decimal.Parse(metadataItems.FirstOrDefault(mi => mi.Key == "TotalVat")?.Value, CultureInfo.InvariantCulture),
                SumDoc = totalSum,
                DocumentNumber = metadataItems.FirstOrDefault(mi => mi.Key == "DocumentNumber")?.Value,
                DocumentDate = metadataItems.FirstOrDefault(mi => mi.Key == "DocumentDate")?.Value == null ? null : DateTime.Parse(metadataItems.FirstOrDefault(mi => mi.Key == "DocumentDate")?.Value, CultureInfo.GetCultureInfo("ru-RU")),
                ContractNumber = metadataItems.FirstOrDefault(mi => mi.Key == "ContractDocumentNumber")?.Value,
                ContractType = metadataItems.FirstOrDefault(mi => mi.Key == "ContractType")?.Value,
                ContractDate = metadataItems.FirstOrDefault(mi => mi.Key == "ContractDocumentDate")?.Value == null ? null : DateTime.Parse(metadataItems.FirstOrDefault(mi => mi.Key == "ContractDocumentDate")?.Value, CultureInfo.GetCultureInfo("ru-RU")),
                Grounds = metadataItems.FirstOrDefault(mi => mi.Key == "Grounds")?.Value,
                CurrencyCode = metadataItems.FirstOrDefault(mi => mi.Key == "CurrencyCode")?.Value == null ? null : int.Parse(metadataItems.FirstOrDefault(mi => mi.Key == "CurrencyCode")?.Value)
            };
        }

        /// <summary>
        /// Метод парсинга сущностей документа
        /// </summary>
        /// <param name="entities">Список сущностей</param>
        /// <returns>Список документов</returns>
        private List<Document> ParseEntities(List<ExtEntity> entities)
        {
            var resultDocuments = new List<Document>();

            // One Document per entity, in the given order. Any entity that fails to parse aborts
            // the whole list.
            foreach (var entity in entities)
            {
                resultDocuments.Add(ParseEntity(entity));
            }

            return resultDocuments;
        }

        /// <summary>
        /// Метод парсинга сущности документа
        /// </summary>
        /// <param name="entity">Сущность</param>
        /// <returns>Документ</returns>
        private Document ParseEntity(ExtEntity entity)
        {
            // Signature entities become OTHER without their AttachmentType being read. Other
            // entities are mapped through ExtDocumentTypeMapping, and an attachment type that
            // parses but is absent from the mapping also becomes OTHER. Names that are not enum
            // members make Enum.Parse throw ArgumentException.
            var resultDocument = new Document()
            {
                DocumentId = entity.EntityId,
                ParentDocumentId = entity.ParentEntityId,
                DocumentType = (ExtEntityType)Enum.Parse(typeof(ExtEntityType), entity.EntityType) == ExtEntityType.Signature
                    ? DocumentType.OTHER
                    : DiadocAdapterMapping.ExtDocumentTypeMapping.ContainsKey((ExtAttachmentType)Enum.Parse(typeof(ExtAttachmentType), entity.AttachmentType)) ? DiadocAdapterMapping.ExtDocumentTypeMapping[(ExtAttachmentType)Enum.Parse(typeof(ExtAttachmentType), entity.AttachmentType)]
                    : DocumentType.OTHER
            };

            // Entities without DocumentInfo keep only their ids and type; status, direction, file
            // name and CustomId stay unset.
            if (entity.DocumentInfo != null)
            {
                resultDocument.CustomId = entity.DocumentInfo.CustomDocumentId;
                // Status and direction are parsed by name and then looked up. An unknown name or a
                // missing mapping throws.
                resultDocument.DocumentStatus = DiadocAdapterMapping.ExtDocumentStatusMapping[(ExtRecipientResponseStatus)Enum.Parse(typeof(ExtRecipientResponseStatus), entity.DocumentInfo.RecipientResponseStatus)];
                resultDocument.DeliveryTimestamp = entity.DocumentInfo.DeliveryTimestamp;
                resultDocument.FileName = entity.DocumentInfo.FileName;
                resultDocument.FromDepartmentId = entity.DocumentInfo.FromDepartmentId;
                resultDocument.ToDepartmentId = entity.DocumentInfo.ToDepartmentId;
                resultDocument.DocumentDirection = DiadocAdapterMapping.ExtDocumentDirectionMapping[(ExtDocumentDirection)Enum.Parse(typeof(ExtDocumentDirection), entity.DocumentInfo.DocumentDirection)];
                // Additional attributes are built only when at least one metadata key appears in
                // AdditionalAttributesMapping; otherwise the property is null rather than an empty
                // object.
                resultDocument.AdditionalAttributes = entity.DocumentInfo.Metadata.Any(s => DiadocAdapterMapping.AdditionalAttributesMapping.Keys.Contains(s.Key)) ? ParseDocumentAdditionalAttributes(entity.DocumentInfo.Metadata.ToList(), entity.DocumentInfo.DocumentType) : null;
            }

            return resultDocument;
        }

        /// <summary>
        /// Метод парсинга контрагента
        /// </summary>
        /// <param name="organization">Внешняя сущность контрагента</param>
        /// <returns>Внутренняя сущность контрагента</returns>
        private Counterparty ParseOrganization(ExtOrganization organization)
        {
            // BoxId is taken from the first box, so an organization with an empty Boxes list
            // throws. An empty INN or KPP becomes 0, so a missing KPP yields Kpp = 0. Non-numeric
            // values make long.Parse throw.
            return new Counterparty
            {
                System = new DataModel.System
                {
                    BoxId = organization.Boxes[0].BoxId,
                    EdoParticipantId = organization.FnsParticipantId,
                    OrgId = organization.OrgId
                },
                Business = new Business
                {
                    FullName = organization.FullName,
                    ShortName = organization.ShortName,
                    Inn = long.Parse(!string.IsNullOrEmpty(organization.Inn) ? organization.Inn : "0"),
                    Kpp = long.Parse(!string.IsNullOrEmpty(organization.Kpp) ? organization.Kpp : "0")
                }
            };
        }

        /// <summary>
        /// Метод парсинга подразделения
        /// </summary>
        /// <param name="department">Сущность внешнего подразделения</param>
        /// <returns>Сущность внутреннего подразделения</returns>
        private Department ParseDepartment(ExtDepartment department)
        {
            // An empty or missing KPP becomes null here, whereas ParseOrganization stores 0.
            return new Department
            {
                Id = department.DepartmentId,
                ParentId = department.ParentDepartmentId,
                FullName = department.Name,
                ShortName = department?.Abbreviation,
                Kpp = !string.IsNullOrEmpty(department?.Kpp) ? long.Parse(department.Kpp) : null
            };
        }

        #endregion

        /// <summary>
        /// Метод получения содержимого XML-документа в кодировке Win1251
        /// </summary>
        /// <param name="xmlContentStream">Поток с содержимым XML-документа</param>
        /// <returns>Содержимое XML-документа в кодировке Win1251</returns>
        private byte[] GetXmlContentAsWin1251(Stream xmlContentStream)
        {
            var contentDoc = new XmlDocument();
            // Loading parses the XML, so malformed content throws XmlException before anything is
            // sent.
            contentDoc.Load(xmlContentStream);

            XmlDeclaration declarationNode = contentDoc.CreateXmlDeclaration("1.0", "windows-1251", null);
            // An existing declaration is replaced; without one the declaration is put first.
            if (contentDoc.FirstChild is XmlDeclaration)
                contentDoc.ReplaceChild(declarationNode, contentDoc.FirstChild);
            else
                contentDoc.InsertBefore(declarationNode, contentDoc.FirstChild);

            // InnerXml includes the new declaration. The text is encoded with code page
            // windows-1251, which needs the provider registered in the constructor, so the
            // declared encoding and the actual bytes agree.
            return System.Text.Encoding.GetEncoding("windows-1251").GetBytes(contentDoc.InnerXml);
        }

        #endregion
    }
}
