/*
 * Implements the library's EDM adapter over the DhGateway HTTP JSON API. Each public operation
 * builds a URL from the path templates below, with the configured box id filling the first
 * placeholder. It then sends a blocking request through one shared HttpClient that carries the
 * client key and the bearer token, and converts the gateway's JSON types to the library's data
 * model through DhGatewayAdapterMapping. The constructor stores the options and fetches the token
 * before any other call can be made. Every public operation runs inside Run, which logs its title
 * and rewraps any failure with that title. Paged reads of counterparties and packets keep
 * requesting until the gateway reports no further page.
 */
using RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes;
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.EdmIntegration.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;

namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    /// <summary>
    /// Адаптер работы со шлюзом DhGateway
    /// </summary>
    internal class DhGatewayAdapter : AbstractEdmAdapter
    {
        /// <summary>
        /// Пути сервиса DhGateway относительно ApiUrl
        /// </summary>
        private const string AuthPath = "/api/v1/auth/token";
        /// <summary>
        /// The placeholders are filled by position through string.Format in Url: {0} is the box id,
        /// which BoxUrl always puts first, {1} is the message id and {2} is the document id, so
        /// DocumentPath becomes /api/v1/boxes/{0}/messages/{1}/documents/{2}.
        /// </summary>
        private const string BoxPath = "/api/v1/boxes/{0}";
        private const string LastEventPath = BoxPath + "/events/last";
        private const string MessagesPath = BoxPath + "/messages";
        private const string MessagePath = MessagesPath + "/{1}";
        private const string PacketPath = MessagePath + "/packet";
        private const string DocumentPath = MessagePath + "/documents/{2}";
        private const string CounteragentsPath = BoxPath + "/counteragents";
        /// <summary>
        /// The member paths are not under a box, so they go through Url rather than BoxUrl, and
        /// their {0} is the participant id passed by the caller.
        /// </summary>
        private const string MembersPath = "/api/v1/members";
        private const string MemberPath = MembersPath + "/{0}";
        private const string DepartmentsPath = MemberPath + "/departments";

        /// <summary>
        /// Настройки
        /// </summary>
        private DhGatewayAdapterOptions options;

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
                // The cast throws InvalidCastException for any other options type; the field it
                // sets is what InitAuthToken, Url, BoxUrl and Send read on every call.
                options = (DhGatewayAdapterOptions)value;
            }
        }

        /// <summary>
        /// Http-клиент
        /// </summary>
        private HttpClient _httpClient;

        #region Конструкторы

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="options">Настройки адаптера</param>
        public DhGatewayAdapter(IEdmAdapterOptions options) : base(options)
        {
            // title and step record the stage construction has reached, so the rethrown message
            // can say where it failed.
            string title = string.Empty;
            string step = string.Empty;
            try
            {
                SimLogger?.LogInfo(title = "Инициализация ядра адаптера DhGateway");

                SimLogger?.LogDebug(step = "Инициализация настроек");
                // The options must be in place before InitAuthToken, which reads ApiUrl, ApiKey,
                // Login and Password from the field.
                Options = options;

                SimLogger?.LogDebug(step = "Инициализация http клиента");
                // A single client serves the adapter for its whole life; PooledConnectionLifetime
                // stops a pooled connection from being reused after 15 minutes, so fresh
                // connections are opened from then on.
                _httpClient = new HttpClient(new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(15)
                });

                SimLogger?.LogDebug(step = "Инициализация маркера");
                // This is a network call made during construction: missing credentials or a
                // refused login make the constructor throw, so no adapter exists without a
                // reachable gateway.
                InitAuthToken();
            }
            catch (Exception e)
            {
                string msg = $"{title} > {step} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogError(msg);
                // The original exception is kept as the inner exception of the rethrown one.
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
            // The constructor has already done all the setup, so this only reports success.
            return true;
        }

        /// <summary>
        /// Получение авторизационного маркера
        /// </summary>
        /// <returns>Маркер</returns>
        public override string GetAuthToken()
        {
            // Every call asks the gateway for a new token and replaces AuthToken, which Send puts
            // into each later request.
            InitAuthToken();
            return AuthToken;
        }

        /// <summary>
        /// Метод получения идентификатора последнего события
        /// </summary>
        /// <returns>Идентификатор последнего события</returns>
        public override string GetLastEventId()
        {
            return Run("Получение идентификатора последнего события из ящика DhGateway", () =>
            {
                // The last-event response is read only for its eventId.
                var lastEvent = Get<MessageReceivingResponse>(BoxUrl(LastEventPath));
                // A null response and an empty id both end in the same exception.
                if (string.IsNullOrEmpty(lastEvent?.eventId))
                {
                    throw new Exception("Не удалось получить идентификатор последнего события. Пусто");
                }
                return lastEvent.eventId;
            });
        }

        /// <summary>
        /// Метод получения пачки сообщений
        /// </summary>
        /// <param name="fromEventId">Идентификатор события, после которого читается ящик</param>
        /// <param name="batchSize">Количество запрашиваемых сообщений</param>
        /// <returns>Список сообщений</returns>
        public override Messages GetMessages(string fromEventId, int batchSize = 30)
        {
            return Run("Получение списка событий по параметрам", () =>
            {
                // A null fromEventId is sent as an empty parameter, and the id is escaped; for
                // example "e5" with the default batch gives
                // ".../messages?fromEventId=e5&batchSize=30".
                var batch = Get<BatchMessageReceivingResponse>(BoxUrl(MessagesPath) + $"?fromEventId={Uri.EscapeDataString(fromEventId ?? "")}&batchSize={batchSize}");
                // A missing hasNext counts as false, and a missing messageList gives an empty
                // result rather than an error.
                var messages = new Messages { HasNext = batch.hasNext ?? false };
                foreach (var item in batch.messageList ?? new List<MessageReceivingResponse>())
                {
                    // Each item's eventId is kept on its Message, so the position of every message
                    // in the event feed stays visible to the caller.
                    messages.MessageList.Add(ParseMessage(item.messageId, item.counteragent, item.documents, item.eventId));
                }
                return messages;
            });
        }

        /// <summary>
        /// Метод получения сообщения по Id
        /// </summary>
        /// <param name="messageId">Id сообщения</param>
        /// <returns>Сообщение</returns>
        public override Message GetMessage(string messageId)
        {
            return Run("Получение сообщения по Id", () =>
            {
                // This uses the same parser as the batch read, with no event id, because a read by
                // id does not come from the event feed.
                var message = Get<MessageByIdReceivingResponse>(BoxUrl(MessagePath, messageId));
                return ParseMessage(message.messageId, message.counteragent, message.documents, null);
            });
        }

        /// <summary>
        /// Метод получения документа по Id
        /// </summary>
        /// <param name="messageId">Id сообщения</param>
        /// <param name="documentId">Id документа</param>
        /// <returns>Документ</returns>
        public override Document GetDocument(string messageId, string documentId)
        {
            return Run("Получение документа по Id", () =>
            {
                // The single-document response wraps the document in a document field; no parent
                // id is read here, so ParentDocumentId stays null.
                var d = Get<DocumentByIdReceivingResponse>(BoxUrl(DocumentPath, messageId, documentId)).document;
                return ParseDocument(d.documentId, null, d.documentType, d.documentDirection, d.documentStatus, d.fromDepartmentId,
                    d.toDepartmentId, d.customId, d.deliveryTimestamp, d.fileName, d.additionalAttributes);
            });
        }

        /// <summary>
        /// Метод получения содержимого документа
        /// </summary>
        public override MemoryStream GetDocumentContent(string messageId, string documentId)
        {
            // Content, print form and EDM archive differ only in the suffix added to the document
            // URL; GetStream buffers the whole body.
            return Run($"Получение контента по messageId {messageId} и documentId {documentId}",
                () => GetStream(BoxUrl(DocumentPath, messageId, documentId) + "/content"));
        }

        /// <summary>
        /// Метод получения печатной формы документа
        /// </summary>
        public override MemoryStream GetPrintform(string messageId, string documentId)
        {
            return Run($"Получение печатной формы по messageId {messageId} и documentId {documentId}",
                () => GetStream(BoxUrl(DocumentPath, messageId, documentId) + "/printform"));
        }

        /// <summary>
        /// Метод получения архива документа по формату ЭДО
        /// </summary>
        public override MemoryStream GetEdmZip(string messageId, string documentId)
        {
            return Run($"Получение архива документа по messageId {messageId} и documentId {documentId}",
                () => GetStream(BoxUrl(DocumentPath, messageId, documentId) + "/zip"));
        }

        /// <summary>
        /// Метод отправки сообщения
        /// </summary>
        /// <param name="message">Отправляемое сообщение</param>
        public override DataModel.MessageSendingResponse SendMessage(Message message)
        {
            return Run("Отправка сообщения", () =>
            {
                // The recipient's box id is required, and a missing counterparty, System or BoxId
                // throws before any request is sent; UnitCode is later read from the same System.
                var toBoxId = message.Counterparty?.System?.BoxId ?? throw new Exception("Не определён получатель сообщения");
                var documents = new List<object>();
                foreach (var document in message.Documents ?? new List<Document>())
                {
                    // Дополнительные реквизиты передаются под именами шлюза из AdditionalAttributesMapping.
                    var attributes = new Dictionary<string, object>();
                    // Each mapping entry pairs a gateway attribute name (key) with a
                    // DataModel.AdditionalAttributes property name (value) that is read by
                    // reflection; null values and names with no such property are left out, so
                    // only filled attributes are sent.
                    foreach (var attribute in DhGatewayAdapterMapping.AdditionalAttributesMapping)
                    {
                        var value = document.AdditionalAttributes == null ? null : typeof(DataModel.AdditionalAttributes).GetProperty(attribute.Value)?.GetValue(document.AdditionalAttributes);
                        if (value != null)
                        {
                            attributes.Add(attribute.Key, value);
                        }
                    }

                    // This anonymous object is serialized by Newtonsoft inside Send, which writes
                    // the byte arrays in content and signature as base64 strings. The document
                    // type is found by searching DocumentTypeMapping by value.
                    // needRecipientSignature is true only for SIGN_REQUIRED.
                    documents.Add(new
                    {
                        documentType = DhGatewayAdapterMapping.DocumentTypeMapping.FirstOrDefault(x => x.Value == document.DocumentType).Key.ToString(),
                        content = document.Content,
                        signature = document.Signature?.Content,
                        customId = document.CustomId,
                        fileName = document.FileName,
                        comment = document.Comment,
                        needRecipientSignature = document.DocumentStatus == DocumentStatus.SIGN_REQUIRED,
                        additionalAttributes = attributes
                    });
                }

                // The message is posted to the messages of the configured box, and the recipient
                // box and unit code go in the body.
                var response = Post<DhGatewayExternalTypes.MessageSendingResponse>(BoxUrl(MessagesPath), new
                {
                    toBoxId = toBoxId,
                    toUnitCode = message.Counterparty.System.UnitCode,
                    documents = documents
                });

                // A missing documents list becomes an empty one; customId comes back with each
                // gateway id, so the caller can match sent documents to their new ids.
                return new DataModel.MessageSendingResponse
                {
                    MessageId = response.messageId,
                    Documents = (response.documents ?? new List<DhGatewayExternalTypes.DocumentSendingResponse>())
                        .Select(d => new DataModel.DocumentSendingResponse { DocumentId = d.documentId, CustomId = d.customId }).ToList()
                };
            });
        }

        /// <summary>
        /// Метод отправки подписи под документом
        /// </summary>
        public override void SendAcceptance(string messageId, string documentId, string signature)
        {
            // All Send* methods post to the document URL plus the action name with a JSON body;
            // the response body is ignored, and only a failure status matters, which Send turns
            // into an exception.
            SendAction("Отправка подписи документа", messageId, documentId, "acceptance", new { signature = signature });
        }

        /// <summary>
        /// Метод отправки уточнения или отказа
        /// </summary>
        public override void SendClarification(string messageId, string documentId, string content, string signature, ClarificationType clarificationType = ClarificationType.CLARIFICATION)
        {
            // The clarification kind is sent as the enum member's name.
            SendAction("Отправка уточнения", messageId, documentId, "clarification",
                new { content = content, signature = signature, clarificationType = clarificationType.ToString() });
        }

        /// <summary>
        /// Метод отправки квитанции
        /// </summary>
        public override void SendReceipt(string messageId, string documentId, string content, string signature)
        {
            SendAction("Отправка квитанции", messageId, documentId, "receipt", new { content = content, signature = signature });
        }

        /// <summary>
        /// Метод отправки запроса на аннулирование
        /// </summary>
        public override void SendRevocation(string messageId, string documentId, string content, string signature)
        {
            SendAction("Отправка запроса на аннулирование", messageId, documentId, "revocation", new { content = content, signature = signature });
        }

        /// <summary>
        /// Метод отправки титула покупателя
        /// </summary>
        public override void SendTitle(string messageId, string documentId, string content, string signature)
        {
            SendAction("Отправка титула покупателя", messageId, documentId, "title", new { content = content, signature = signature });
        }

        /// <summary>
        /// Метод создания квитанции к документу
        /// </summary>
        public override MemoryStream CreateReceipt(string messageId, string documentId, Signer signer)
        {
            // The Create* methods post to the same action name followed by /generate and return
            // the bytes the gateway produces, as a stream positioned at its start.
            return Generate("Формирование квитанции", messageId, documentId, "receipt", new { signer = signer });
        }

        /// <summary>
        /// Метод создания уточнения или отказа
        /// </summary>
        public override MemoryStream CreateClarification(string messageId, string documentId, string comment, Signer signer, ClarificationType clarificationType = ClarificationType.CLARIFICATION)
        {
            return Generate("Формирование уточнения", messageId, documentId, "clarification",
                new { signer = signer, comment = comment, clarificationType = clarificationType.ToString() });
        }

        /// <summary>
        /// Метод создания запроса на аннулирование
        /// </summary>
        public override MemoryStream CreateRevocation(string messageId, string documentId, string comment, Signer signer)
        {
            return Generate("Формирование запроса на аннулирование", messageId, documentId, "revocation", new { signer = signer, comment = comment });
        }

        /// <summary>
        /// Метод создания титула покупателя
        /// </summary>
        public override MemoryStream CreateTitle(string messageId, string documentId, string reason, Signer signer)
        {
            return Generate("Формирование титула покупателя", messageId, documentId, "title", new { signer = signer, reason = reason });
        }

        /// <summary>
        /// Метод корректировки пакета документов
        /// </summary>
        /// <param name="editPacketRequest">Запрос на изменение пакета документов</param>
        public override void EditPacket(EditPacketRequest editPacketRequest)
        {
            Run("Изменение пакета документов", () =>
            {
                // Unlike SendMessage, content and signature are base64-encoded here into string
                // fields; an entry may carry only a documentId.
                var request = new PacketUpdatingRequest
                {
                    addDocs = editPacketRequest.AddDocuments.Select(d => new DocumentInPacketUpdatingRequest
                    {
                        documentId = d.DocumentId,
                        content = d.Content == null ? null : Convert.ToBase64String(d.Content),
                        contentFileName = d.FileName,
                        signature = d.Signature?.Content == null ? null : Convert.ToBase64String(d.Signature.Content),
                        signatureFileName = d.Signature?.FileName
                    }).ToList(),
                    removeDocs = new List<DocumentInPacketUpdatingRequest>()
                };
                // The request goes to the packet path of the given document within the message;
                // Run is used for its logging and error wrapping, and the response is discarded.
                return Send(HttpMethod.Post, BoxUrl(DocumentPath, editPacketRequest.MessageId, editPacketRequest.DocumentId) + "/packet", request);
            });
        }

        /// <summary>
        /// Метод определения пакета для сообщения
        /// </summary>
        /// <param name="messageId">Идентификатор сообщения</param>
        /// <returns>Множество идентификаторов сообщений, составляющих один пакет</returns>
        public override HashSet<string> GetPacket(string messageId)
        {
            return Run("Определение пакета для сообщения", () =>
            {
                var messages = new HashSet<string>();
                // The first page is requested with an empty key.
                string indexKey = "";
                // Страницы читаются, пока шлюз возвращает ключ следующей страницы.
                do
                {
                    var page = Get<DocumentsByPacketIdResponse>(BoxUrl(PacketPath, messageId) + "?afterIndexKey=" + Uri.EscapeDataString(indexKey));
                    // Several documents from the same message add one id, because the set ignores
                    // duplicates; a page with no documents adds nothing.
                    messages.UnionWith((page.documents ?? new List<DocumentsResponse>()).Select(d => d.messageId));
                    // A null or empty key ends the loop, so pages returning keys "k1", "k2" and
                    // then none cost three requests.
                    indexKey = page.indexKey;
                } while (!string.IsNullOrEmpty(indexKey));
                return messages;
            });
        }

        /// <summary>
        /// Метод получения контрагентов
        /// </summary>
        /// <param name="counterpartyStatus">Статус контрагента</param>
        /// <returns>Список контрагентов</returns>
        public override List<Counterparty> GetCounterparties(CounterpartyStatus? counterpartyStatus = null)
        {
            return Run("Получение списка контрагентов", () =>
            {
                var counterparties = new List<Counterparty>();
                // No status means an empty parameter and no filter; otherwise the gateway name is
                // found by value with First, which throws InvalidOperationException if the status
                // has no entry.
                var status = counterpartyStatus != null ? DhGatewayAdapterMapping.CounterpartyStatusMapping.First(v => v.Value == counterpartyStatus).Key.ToString() : "";
                string afterIndex = "";
                CounteragentsResponse page;
                do
                {
                    // afterIndex is empty for the first page and afterwards holds the index of the
                    // last counteragent seen.
                    page = Get<CounteragentsResponse>(BoxUrl(CounteragentsPath) + $"?status={status}&afterIndex={Uri.EscapeDataString(afterIndex)}");
                    foreach (var c in page.counteragents ?? new List<CounteragentInfo>())
                    {
                        var counterparty = ParseMember(c.member);
                        // The status name is parsed into the gateway enum and mapped; an unknown
                        // name throws and aborts the whole list through Run.
                        counterparty.CounterpartyStatus = DhGatewayAdapterMapping.CounterpartyStatusMapping[Enum.Parse<DhGatewayCounterpartyStatus>(c.counteragentStatus)];
                        counterparties.Add(counterparty);
                        afterIndex = c.counteragentIndex;
                    }
                } while (page.hasNext == true);
                return counterparties;
            });
        }

        /// <summary>
        /// Метод получения контрагента по идентификатору участника ЭДО
        /// </summary>
        public override Counterparty GetCounterparty(string edoParticipantId)
        {
            // Members are looked up by participant id outside any box.
            return Run("Получение контрагента по идентификатору",
                () => ParseMember(Get<Member>(Url(MemberPath, edoParticipantId))));
        }

        /// <summary>
        /// Метод получения организаций по ИНН, КПП
        /// </summary>
        public override List<Counterparty> GetOrganizations(string inn, string kpp = "")
        {
            // A null inn or kpp is sent as empty; the response is a bare JSON array of members.
            return Run("Получение списка организаций по ИНН, КПП", () =>
                Get<List<Member>>(Url(MembersPath) + $"?inn={Uri.EscapeDataString(inn ?? "")}&kpp={Uri.EscapeDataString(kpp ?? "")}")
                    .Select(ParseMember).ToList());
        }

        /// <summary>
        /// Метод получения подразделений организации; без идентификатора - подразделения своей организации
        /// </summary>
        public override List<Department> GetDepartments(string counterpartyId = null)
        {
            // Without a counterparty id, the own EdoParticipantId from the options is used; each
            // department's id is taken from its system block.
            return Run("Получение подразделений организации", () =>
                (Get<DepartmentListResponse>(Url(DepartmentsPath, counterpartyId ?? options.EdoParticipantId)).departments ?? new List<DepartmentResponse>())
                    .Select(d => ParseDepartment(d, d.system?.departmentId)).ToList());
        }

        /// <summary>
        /// Метод получения подразделения организации
        /// </summary>
        public override Department GetDepartment(string departmentId, string counterpartyId = null)
        {
            // The requested departmentId is used as the result's Id instead of a value from the
            // response, and it is escaped into the URL.
            return Run("Получение подразделения организации", () =>
                ParseDepartment(Get<DepartmentResponse>(Url(DepartmentsPath, counterpartyId ?? options.EdoParticipantId) + "/" + Uri.EscapeDataString(departmentId)), departmentId));
        }

        #endregion

        #region Внутренние методы

        /// <summary>
        /// Метод получения авторизационного маркера по логину и паролю
        /// </summary>
        private bool InitAuthToken()
        {
            SimLogger?.LogInfo("Получение авторизационного маркера DhGateway");
            // The credentials are checked before any request is made.
            if (string.IsNullOrEmpty(options.Login) || string.IsNullOrEmpty(options.Password))
            {
                throw new Exception("Невозможно авторизоваться в DhGateway. Не указаны логин и пароль");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, options.ApiUrl + AuthPath);
            // The token request carries the client key but no Authorization header; login and
            // password go as a JSON body.
            request.Headers.Add("X-Client-Key", options.ApiKey);
            request.Content = new StringContent(JsonConvert.SerializeObject(new
            {
                login = options.Login,
                password = options.Password
            }), Encoding.UTF8, "application/json");

            var response = _httpClient.Send(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка получения авторизационного маркера: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }

            // The whole response body is stored as the token without parsing; Send later prefixes
            // it with "Bearer ".
            AuthToken = response.Content.ReadAsStringAsync().Result;
            return !string.IsNullOrEmpty(AuthToken);
        }

        /// <summary>
        /// Выполняет операцию; ошибка записывается в лог и передаётся дальше с названием операции
        /// </summary>
        private T Run<T>(string title, Func<T> action)
        {
            // The title is logged before the operation runs, and the same title prefixes any error
            // message.
            SimLogger?.LogDebug(title);
            try
            {
                return action();
            }
            catch (Exception e)
            {
                // Nested failures keep their chain: for example, a GetMessage that fails in Send
                // gives "[ERROR] Получение сообщения по Id > Ошибка: GET <url> > Ошибка: NotFound
                // ..." with the original exception inside.
                string msg = $"[ERROR] {title} > Ошибка: {e.Message}; Внутренняя ошибка: {e.InnerException?.Message}.";
                SimLogger?.LogDebug(msg);
                throw new Exception(msg, e);
            }
        }

        private string Url(string path, params string[] parts)
        {
            // Each part is escaped, with null turned into "", and then substituted by position;
            // ApiUrl is prefixed unchanged, which is why every template starts with "/".
            return options.ApiUrl + string.Format(path, parts.Select(p => (object)Uri.EscapeDataString(p ?? "")).ToArray());
        }

        private string BoxUrl(string path, params string[] parts)
        {
            // The box id is prepended so that it fills {0}; with BoxId "b7", BoxUrl(MessagePath,
            // "m1") gives ApiUrl + "/api/v1/boxes/b7/messages/m1".
            return Url(path, parts.Prepend(options.BoxId).ToArray());
        }

        /// <summary>
        /// Отправляет запрос с маркером; ответ с ошибкой становится исключением
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string url, object body = null)
        {
            // A new HttpRequestMessage is built for every call, because a request message cannot
            // be sent twice.
            var req = new HttpRequestMessage(method, url);
            req.Headers.Add("X-Client-Key", options.ApiKey);
            // The current AuthToken is sent as is; this method never requests a new one.
            req.Headers.Add("Authorization", "Bearer " + AuthToken);
            if (body != null)
            {
                // JObject.FromObject serializes with Newtonsoft, so the body must serialize to a
                // JSON object; byte arrays become base64 strings.
                req.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }

            // HttpClient.Send is synchronous and blocks the calling thread until the response
            // arrives.
            var response = _httpClient.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                // The error text carries the method, URL, status code, reason phrase and response
                // body.
                throw new Exception($"{method} {url} > Ошибка: {response.StatusCode} {response.ReasonPhrase} {response.Content.ReadAsStringAsync().Result}");
            }
            return response;
        }

        private T Get<T>(string url)
        {
            return Parse<T>(Send(HttpMethod.Get, url));
        }

        private T Post<T>(string url, object body)
        {
            return Parse<T>(Send(HttpMethod.Post, url, body));
        }

        private static T Parse<T>(HttpResponseMessage response)
        {
            // The body is read synchronously.
            var jvalue = response.Content.ReadAsStringAsync().Result;
            if (string.IsNullOrEmpty(jvalue))
            {
                // An empty body is rejected before deserialization.
                throw new Exception("Пустой ответ шлюза");
            }
            // A body that deserializes to null, such as the literal null, also throws, and the raw
            // text is included.
            return JsonConvert.DeserializeObject<T>(jvalue) ?? throw new Exception("Не удалось распарсить ответ шлюза: " + jvalue);
        }

        private MemoryStream GetStream(string url)
        {
            // The whole body is buffered into memory, and the stream is set to its start for the
            // reader.
            var ms = new MemoryStream(Send(HttpMethod.Get, url).Content.ReadAsByteArrayAsync().Result);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        private void SendAction(string title, string messageId, string documentId, string action, object body)
        {
            // Only the status of the response is checked, inside Send.
            Run(title, () => Send(HttpMethod.Post, BoxUrl(DocumentPath, messageId, documentId) + "/" + action, body));
        }

        /// <summary>
        /// Шлюз формирует XML служебного документа по подписанту и комментарию
        /// </summary>
        private MemoryStream Generate(string title, string messageId, string documentId, string action, object body)
        {
            return Run(title, () =>
            {
                // The XML the gateway generates is returned as raw bytes.
                var ms = new MemoryStream(Send(HttpMethod.Post, BoxUrl(DocumentPath, messageId, documentId) + "/" + action + "/generate", body).Content.ReadAsByteArrayAsync().Result);
                ms.Seek(0, SeekOrigin.Begin);
                return ms;
            });
        }

        #region Парсеры

        /// <summary>
        /// A missing counteragent gives a null Counterparty, and a missing document list gives an
        /// empty one.
        /// </summary>
        private Message ParseMessage(string messageId, Member counteragent, List<DocumentReceivingResponse> documents, string eventId)
        {
            return new Message
            {
                EventId = eventId,
                MessageId = messageId,
                Counterparty = counteragent == null ? null : ParseMember(counteragent),
                Documents = (documents ?? new List<DocumentReceivingResponse>()).Select(d => ParseDocument(d.documentId, d.parentDocumentId, d.documentType,
                    d.documentDirection, d.documentStatus, d.fromDepartmentId, d.toDepartmentId, d.customId, d.deliveryTimestamp, d.fileName, d.additionalAttributes)).ToList()
            };
        }

        /// <summary>
        /// Тип, статус и направление читаются по имени в перечисления шлюза и переводятся через DhGatewayAdapterMapping
        /// </summary>
        private Document ParseDocument(string documentId, string parentDocumentId, string documentType, string documentDirection, string documentStatus,
            string fromDepartmentId, string toDepartmentId, string customId, string deliveryTimestamp, string fileName, DhGatewayExternalTypes.AdditionalAttributes attributes)
        {
            // Enum.Parse throws on null or unknown names, and each mapping indexer throws
            // KeyNotFoundException for an unmapped value; either failure aborts the whole message
            // through the calling Run. Without attributes, AdditionalAttributes stays null.
            return new Document
            {
                DocumentId = documentId,
                ParentDocumentId = parentDocumentId,
                DocumentType = DhGatewayAdapterMapping.DocumentTypeMapping[Enum.Parse<DhGatewayDocumentType>(documentType)],
                DocumentDirection = DhGatewayAdapterMapping.DocumentDirectionMapping[Enum.Parse<DhGatewayDocumentDirection>(documentDirection)],
                DocumentStatus = DhGatewayAdapterMapping.DocumentStatusMapping[Enum.Parse<DhGatewayDocumentStatus>(documentStatus)],
                FromDepartmentId = fromDepartmentId,
                ToDepartmentId = toDepartmentId,
                CustomId = customId,
                DeliveryTimestamp = ParseDate(deliveryTimestamp),
                FileName = fileName,
                AdditionalAttributes = attributes == null ? null : new DataModel.AdditionalAttributes
                {
                    DocumentDate = ParseDate(attributes.documentDate),
                    DocumentNumber = attributes.documentNumber,
                    Grounds = attributes.grounds,
                    SumDoc = (decimal?)attributes.sumDoc,
                    SumVat = (decimal?)attributes.sumVat,
                    ContractType = attributes.contractType,
                    ContractDate = ParseDate(attributes.contractDate),
                    ContractNumber = attributes.contractNumber,
                    CurrencyCode = attributes.currencyCode
                }
            };
        }

        private static DateTime? ParseDate(string value)
        {
            // Empty or null text gives null; other text is parsed with the invariant culture, and
            // unparsable text throws FormatException.
            return string.IsNullOrEmpty(value) ? null : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        private Counterparty ParseMember(Member member)
        {
            // System and Business are always created, even when the member has no such blocks;
            // their fields are then null.
            return new Counterparty
            {
                System = new DataModel.System
                {
                    BoxId = member.system?.boxId,
                    UnitCode = member.system?.unitCode,
                    EdoParticipantId = member.system?.edoParticipantId,
                    OrgId = member.system?.orgId
                },
                Business = new Business
                {
                    FullName = member.business?.fullName,
                    ShortName = member.business?.shortName,
                    Inn = member.business?.inn,
                    Kpp = member.business?.kpp
                }
            };
        }

        private Department ParseDepartment(DepartmentResponse department, string departmentId)
        {
            // Kpp is turned from text into a number: empty gives null, and non-digit text throws
            // FormatException. Id comes from the caller, not from the response.
            return new Department
            {
                Id = departmentId,
                ParentId = department.system?.parentId,
                FullName = department.business?.fullName,
                ShortName = department.business?.shortName,
                Kpp = string.IsNullOrEmpty(department.business?.kpp) ? null : long.Parse(department.business.kpp)
            };
        }

        #endregion

        #endregion
    }
}
