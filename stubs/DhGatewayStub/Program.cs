// STAND-IN: a local replacement for the maker's DhGateway HTTP service, which cannot be had here.
// It serves exactly the paths DhGatewayAdapter calls, on 127.0.0.1 at the port given as the first
// argument. Members (organizations and boxes), departments, users and counteragent relations come
// from dhgateway-seed.json; messages, documents, events and packets are made by the calls.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Stubs;

namespace DhGatewayStub
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args) =>
            GatewayState.Build(args, "dhgateway-seed.json", "/api/v1/auth/token", seedPath => new GatewayState(seedPath));
    }

    internal class User
    {
        public string Login, Password, BoxId;
    }

    internal class Doc
    {
        public string DocumentId = Guid.NewGuid().ToString(), ParentDocumentId, DocumentType, Status, ReceiptStatus = "UNKNOWN_STATUS";
        public string CustomId, FileName, PacketId;
        public byte[] Content = Array.Empty<byte>(), Signature;
        public JsonObject Attributes;
        public DateTime Delivered = DateTime.UtcNow;
    }

    internal class Msg
    {
        public string MessageId = Guid.NewGuid().ToString(), FromBoxId, ToBoxId;
        public List<Doc> Docs = new();
    }

    internal class Evt
    {
        public string EventId = Guid.NewGuid().ToString();
        public Msg Message;
        /// <summary>The documents that the event brought: all of a new message, or one added later.</summary>
        public List<Doc> Docs;
    }

    internal class GatewayState : StubBase<User>
    {
        private const int PageSize = 2;

        /// <summary>
        /// The buyer title made for each titled document type.
        /// </summary>
        private static readonly Dictionary<string, string> TitleTypes = new()
        {
            { "TORG12", "TORG12_BUYER_TITLE" },
            { "ACT", "ACT_BUYER_TITLE" },
            { "UPD_820", "UPD_820_BUYER_TITLE" },
            { "UPD_820_REVISION", "UPD_820_BUYER_TITLE" },
            { "UCD_820", "UCD_820_BUYER_TITLE" },
            { "UCD_820_REVISION", "UCD_820_BUYER_TITLE" },
        };

        private static readonly string[] CounteragentStatuses = { "UNKNOWN", "ACTIVE", "INVITES_ME", "INVITED_BY_ME", "REJECTED" };

        private readonly JsonArray members, counteragents;
        private readonly HashSet<string> documentTypes;
        private readonly List<User> users = new();
        private readonly Dictionary<string, Msg> messages = new();
        private readonly Dictionary<string, List<Evt>> events = new();

        public GatewayState(string seedPath)
        {
            var seed = JsonNode.Parse(File.ReadAllText(seedPath));
            members = seed["members"].AsArray();
            counteragents = seed["counteragents"].AsArray();
            ApiClients.UnionWith(seed["apiClients"].AsArray().Select(k => k.ToString()));
            documentTypes = seed["documentTypes"].AsArray().Select(k => k.ToString()).ToHashSet();
            foreach (var u in seed["users"].AsArray())
            {
                users.Add(new User { Login = u["login"].ToString(), Password = u["password"].ToString(), BoxId = u["boxId"].ToString() });
            }
        }

        protected override User Authorize(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            var user = header.StartsWith("Bearer ") ? UserOfToken(header[7..]) : null;
            if (user == null || !ApiClients.Contains(ctx.Request.Headers["X-Client-Key"].ToString()))
            {
                throw new HttpError(401, "Не указан или неверен маркер либо ключ клиента");
            }
            if (ctx.Request.RouteValues.TryGetValue("boxId", out var boxId) && (string)boxId != user.BoxId)
            {
                throw new HttpError(403, $"Нет доступа к ящику {boxId}");
            }
            return user;
        }

        protected override void MapRoutes()
        {
            App.MapPost("/api/v1/auth/token", async ctx =>
            {
                var body = await JsonNode.ParseAsync(ctx.Request.Body);
                await SignIn(ctx.Request.Headers["X-Client-Key"].ToString(),
                    users.FirstOrDefault(x => x.Login == body?["login"]?.ToString() && x.Password == body?["password"]?.ToString())).ExecuteAsync(ctx);
            });

            const string box = "/api/v1/boxes/{boxId}";
            const string message = box + "/messages/{messageId}";
            const string document = message + "/documents/{documentId}";
            Get(box + "/events/last", (q, u) =>
            {
                var last = BoxEvents(u.BoxId).LastOrDefault() ?? throw new HttpError(404, "В ящике нет событий");
                return Json(RenderEvent(u.BoxId, last));
            });
            Get(box + "/messages", (q, u) => Json(GetBatch(u.BoxId, q("fromEventId"), int.Parse(q("batchSize")))));
            Post(box + "/messages", (q, u, body) => Json(SendMessage(u.BoxId, Parse(body))));
            Get(message, (q, u) =>
            {
                var msg = FindMessage(u, q("messageId"));
                return Json(RenderMessage(u.BoxId, msg, msg.Docs));
            });
            Get(message + "/packet", (q, u) => Json(GetPacket(u, FindMessage(u, q("messageId")), q("afterIndexKey"))));
            Get(document, (q, u) =>
            {
                var msg = FindMessage(u, q("messageId"));
                var doc = RenderDocument(u.BoxId, msg, FindDoc(msg, q("documentId")));
                doc.Remove("parentDocumentId");
                doc.Remove("packetId");
                return Json(new JsonObject { ["messageId"] = msg.MessageId, ["counteragent"] = Counteragent(u.BoxId, msg), ["document"] = doc });
            });
            Get(document + "/content", (q, u) => Results.Bytes(FindDoc(FindMessage(u, q("messageId")), q("documentId")).Content));
            Get(document + "/printform", (q, u) => Results.Text(PrintForm(FindMessage(u, q("messageId")), q("documentId")), "text/plain", Encoding.UTF8));
            Get(document + "/zip", (q, u) => Results.Bytes(Zip(FindMessage(u, q("messageId")), q("documentId")), "application/zip"));
            Post(document + "/packet", (q, u, body) => { UpdatePacket(u, FindMessage(u, q("messageId")), q("documentId"), Parse(body)); return Results.Ok(); });
            Post(document + "/{action}", (q, u, body) =>
            {
                var msg = FindMessage(u, q("messageId"));
                DocumentAction(msg, FindDoc(msg, q("documentId")), q("action"), Parse(body));
                return Results.Ok();
            });
            Post(document + "/{action}/generate", (q, u, body) =>
            {
                var msg = FindMessage(u, q("messageId"));
                return Xml(Generate(u, msg, FindDoc(msg, q("documentId")), q("action"), Parse(body)));
            });
            Get(box + "/counteragents", (q, u) => Json(GetCounteragents(u.BoxId, q("status"), q("afterIndex"))));
            Get("/api/v1/members", (q, u) =>
            {
                if (string.IsNullOrEmpty(q("inn"))) throw new HttpError(400, "Не заполнен ИНН");
                return Json(new JsonArray(members.Where(m => m["business"]["inn"]?.ToString() == q("inn")
                    && (string.IsNullOrEmpty(q("kpp")) || m["business"]["kpp"]?.ToString() == q("kpp"))).Select(RenderMember).ToArray()));
            });
            Get("/api/v1/members/{edoParticipantId}", (q, u) => Json(RenderMember(FindMember(q("edoParticipantId")))));
            Get("/api/v1/members/{edoParticipantId}/departments", (q, u) =>
            {
                var departments = FindMember(q("edoParticipantId"))["departments"]?.AsArray() ?? new JsonArray();
                return Json(new JsonObject { ["departments"] = departments.DeepClone(), ["totalCount"] = departments.Count });
            });
            Get("/api/v1/members/{edoParticipantId}/departments/{departmentId}", (q, u) =>
                Json(FindMember(q("edoParticipantId"))["departments"]?.AsArray().FirstOrDefault(d => d["system"]["departmentId"].ToString() == q("departmentId"))?.DeepClone()
                    ?? throw new HttpError(404, $"Подразделение {q("departmentId")} не найдено")));
        }

        #region Members and access

        private JsonNode FindMember(string edoParticipantId) =>
            members.FirstOrDefault(m => m["system"]["edoParticipantId"].ToString() == edoParticipantId) ?? throw new HttpError(404, $"Участник {edoParticipantId} не найден");

        private JsonNode MemberByBox(string boxId) => members.FirstOrDefault(m => m["system"]["boxId"].ToString() == boxId);

        private static JsonNode RenderMember(JsonNode member) => new JsonObject
        {
            ["system"] = member["system"].DeepClone(),
            ["business"] = member["business"].DeepClone()
        };

        private List<Evt> BoxEvents(string boxId)
        {
            if (!events.TryGetValue(boxId, out var list)) events[boxId] = list = new List<Evt>();
            return list;
        }

        private JsonObject GetCounteragents(string boxId, string status, string afterIndex)
        {
            if (!string.IsNullOrEmpty(status) && !CounteragentStatuses.Contains(status)) throw new HttpError(400, $"Неизвестный статус {status}");
            var all = counteragents.Select((c, i) => (c, index: (i + 1).ToString("D6")))
                .Where(x => x.c["boxId"].ToString() == boxId && (string.IsNullOrEmpty(status) || x.c["status"].ToString() == status))
                .Where(x => string.CompareOrdinal(x.index, afterIndex ?? "") > 0).ToList();
            return new JsonObject
            {
                ["hasNext"] = all.Count > PageSize,
                ["counteragents"] = new JsonArray(all.Take(PageSize).Select(x => (JsonNode)new JsonObject
                {
                    ["counteragentIndex"] = x.index,
                    ["counteragentStatus"] = x.c["status"].ToString(),
                    ["member"] = RenderMember(MemberByBox(x.c["counteragentBoxId"].ToString()))
                }).ToArray())
            };
        }

        #endregion

        #region Messages and events

        private Msg FindMessage(User user, string messageId)
        {
            var msg = messages.GetValueOrDefault(messageId ?? "");
            if (msg == null || (msg.FromBoxId != user.BoxId && msg.ToBoxId != user.BoxId)) throw new HttpError(404, $"Сообщение {messageId} не найдено");
            return msg;
        }

        private static Doc FindDoc(Msg msg, string documentId) =>
            msg.Docs.FirstOrDefault(d => d.DocumentId == documentId) ?? throw new HttpError(404, $"Документ {documentId} не найден в сообщении {msg.MessageId}");

        private JsonObject GetBatch(string boxId, string fromEventId, int batchSize)
        {
            if (batchSize <= 0) throw new HttpError(400, "Размер пачки должен быть больше 0");
            var list = BoxEvents(boxId);
            int start = 0;
            if (!string.IsNullOrEmpty(fromEventId))
            {
                start = list.FindIndex(e => e.EventId == fromEventId) + 1;
                if (start == 0) throw new HttpError(400, $"Событие {fromEventId} не найдено");
            }
            return new JsonObject
            {
                ["hasNext"] = list.Count - start > batchSize,
                ["messageList"] = new JsonArray(list.Skip(start).Take(batchSize).Select(e => (JsonNode)RenderEvent(boxId, e)).ToArray())
            };
        }

        private JsonObject RenderEvent(string boxId, Evt e)
        {
            var node = RenderMessage(boxId, e.Message, e.Docs);
            node["eventId"] = e.EventId;
            return node;
        }

        private JsonObject RenderMessage(string boxId, Msg msg, IEnumerable<Doc> docs) => new()
        {
            ["messageId"] = msg.MessageId,
            ["counteragent"] = Counteragent(boxId, msg),
            ["documents"] = new JsonArray(docs.Select(d => (JsonNode)RenderDocument(boxId, msg, d)).ToArray())
        };

        private JsonNode Counteragent(string boxId, Msg msg) => RenderMember(MemberByBox(msg.FromBoxId == boxId ? msg.ToBoxId : msg.FromBoxId));

        private static JsonObject RenderDocument(string boxId, Msg msg, Doc d) => new()
        {
            ["documentId"] = d.DocumentId,
            ["parentDocumentId"] = d.ParentDocumentId,
            ["documentType"] = d.DocumentType,
            ["documentDirection"] = msg.FromBoxId == msg.ToBoxId ? "INTERNAL" : msg.FromBoxId == boxId ? "OUTBOUND" : "INBOUND",
            ["documentStatus"] = d.Status,
            ["receiptStatus"] = d.ReceiptStatus,
            ["customId"] = d.CustomId,
            ["deliveryTimestamp"] = d.Delivered.ToString("o"),
            ["packetId"] = d.PacketId,
            ["fileName"] = d.FileName,
            ["additionalAttributes"] = d.Attributes?.DeepClone()
        };

        private void AddEvent(Msg msg, List<Doc> docs)
        {
            foreach (var boxId in new[] { msg.FromBoxId, msg.ToBoxId }.Distinct())
            {
                BoxEvents(boxId).Add(new Evt { Message = msg, Docs = docs });
            }
        }

        private JsonObject SendMessage(string fromBoxId, JsonNode body)
        {
            var toBoxId = body["toBoxId"]?.ToString();
            if (MemberByBox(toBoxId ?? "") == null) throw new HttpError(400, $"Ящик получателя {toBoxId} не найден");
            var sent = body["documents"]?.AsArray();
            if (sent == null || sent.Count == 0) throw new HttpError(400, "В сообщении нет документов");

            var msg = new Msg { FromBoxId = fromBoxId, ToBoxId = toBoxId };
            foreach (var d in sent)
            {
                var type = d["documentType"]?.ToString();
                if (!documentTypes.Contains(type ?? "")) throw new HttpError(400, $"Тип документа {type} не поддерживается для отправки");
                // Attribute names arrive as the adapter names them and are kept in the gateway's lower camel case.
                var attributes = new JsonObject();
                foreach (var a in d["additionalAttributes"]?.AsObject() ?? new JsonObject())
                {
                    attributes[char.ToLowerInvariant(a.Key[0]) + a.Key[1..]] = a.Value?.DeepClone();
                }
                var signature = d["signature"]?.ToString();
                msg.Docs.Add(new Doc
                {
                    DocumentType = type,
                    Content = Convert.FromBase64String(d["content"]?.ToString() ?? ""),
                    Signature = string.IsNullOrEmpty(signature) ? null : Convert.FromBase64String(signature),
                    CustomId = d["customId"]?.ToString(),
                    FileName = d["fileName"]?.ToString(),
                    Status = d["needRecipientSignature"]?.GetValue<bool>() == true ? "SIGN_REQUIRED" : "PROCESSED",
                    Attributes = attributes.Count == 0 ? null : attributes
                });
            }
            messages[msg.MessageId] = msg;
            AddEvent(msg, msg.Docs.ToList());
            return new JsonObject
            {
                ["messageId"] = msg.MessageId,
                ["documents"] = new JsonArray(msg.Docs.Select(d => (JsonNode)new JsonObject
                {
                    ["documentId"] = d.DocumentId,
                    ["documentStatus"] = d.Status,
                    ["receiptStatus"] = d.ReceiptStatus,
                    ["customId"] = d.CustomId
                }).ToArray())
            };
        }

        /// <summary>
        /// Each action adds its signed document under the parent and may change the parent's status.
        /// </summary>
        private void DocumentAction(Msg msg, Doc doc, string action, JsonNode body)
        {
            string type;
            switch (action)
            {
                case "acceptance":
                    if (doc.Status != "SIGN_REQUIRED") throw new HttpError(409, $"Документ {doc.DocumentId} не ожидает подписи");
                    type = "SIGNATURE";
                    doc.Status = "PROCESSED";
                    break;
                case "clarification":
                    type = body["clarificationType"]?.ToString() switch
                    {
                        "REJECTION" => "XML_SIGNATURE_REJECTION",
                        "CLARIFICATION" => "CORRECTION_REQUEST",
                        var other => throw new HttpError(400, $"Неизвестный вид уточнения {other}")
                    };
                    if (type == "XML_SIGNATURE_REJECTION") doc.Status = "PROCESSED";
                    break;
                case "receipt":
                    type = "RECEIPT";
                    doc.ReceiptStatus = "PROCESSED";
                    break;
                case "revocation":
                    type = "REVOCATION_REQUEST";
                    break;
                case "title":
                    type = TitleTypes.GetValueOrDefault(doc.DocumentType) ?? throw new HttpError(400, $"Для типа {doc.DocumentType} нет титула покупателя");
                    doc.Status = "PROCESSED";
                    break;
                default:
                    throw new HttpError(404, $"Неизвестное действие {action}");
            }
            var signature = body["signature"]?.ToString();
            var content = body["content"]?.ToString();
            var added = new Doc
            {
                DocumentType = type,
                ParentDocumentId = doc.DocumentId,
                Content = Convert.FromBase64String(content ?? signature ?? ""),
                Signature = content == null || signature == null ? null : Convert.FromBase64String(signature),
                FileName = $"{type}_{doc.DocumentId}.{(content == null ? "sig" : "xml")}",
                Status = "PROCESSED",
                PacketId = doc.PacketId
            };
            msg.Docs.Add(added);
            AddEvent(msg, new List<Doc> { added });
        }

        /// <summary>
        /// Documents named by id join the packet of the document; documents sent with content are
        /// added to its message inside that packet.
        /// </summary>
        private void UpdatePacket(User user, Msg msg, string documentId, JsonNode body)
        {
            var doc = FindDoc(msg, documentId);
            doc.PacketId ??= Guid.NewGuid().ToString();
            var boxDocs = messages.Values.Where(m => m.FromBoxId == user.BoxId || m.ToBoxId == user.BoxId).SelectMany(m => m.Docs).ToList();
            var added = new List<Doc>();
            foreach (var a in body["addDocs"]?.AsArray() ?? new JsonArray())
            {
                var existing = boxDocs.FirstOrDefault(d => d.DocumentId == a["documentId"]?.ToString());
                if (existing != null)
                {
                    existing.PacketId = doc.PacketId;
                }
                else if (!string.IsNullOrEmpty(a["content"]?.ToString()))
                {
                    var signature = a["signature"]?.ToString();
                    added.Add(new Doc
                    {
                        DocumentType = "NONFORMALIZED",
                        Content = Convert.FromBase64String(a["content"].ToString()),
                        FileName = a["contentFileName"]?.ToString(),
                        Signature = string.IsNullOrEmpty(signature) ? null : Convert.FromBase64String(signature),
                        Status = "PROCESSED",
                        PacketId = doc.PacketId
                    });
                }
                else
                {
                    throw new HttpError(400, $"Документ {a["documentId"]} не найден и не передан");
                }
            }
            foreach (var r in body["removeDocs"]?.AsArray() ?? new JsonArray())
            {
                (boxDocs.FirstOrDefault(d => d.DocumentId == r["documentId"]?.ToString()) ?? throw new HttpError(404, $"Документ {r["documentId"]} не найден")).PacketId = null;
            }
            if (added.Count > 0)
            {
                msg.Docs.AddRange(added);
                AddEvent(msg, added);
            }
        }

        /// <summary>
        /// The documents of the message and of every packet its documents are in, a page at a time.
        /// </summary>
        private JsonObject GetPacket(User user, Msg msg, string afterIndexKey)
        {
            var packets = msg.Docs.Where(d => d.PacketId != null).Select(d => d.PacketId).ToHashSet();
            var all = messages.Values.Where(m => m.FromBoxId == user.BoxId || m.ToBoxId == user.BoxId)
                .SelectMany(m => m.Docs.Where(d => m == msg || packets.Contains(d.PacketId)).Select(d => (m, d, key: $"{d.Delivered.Ticks:D20}_{d.DocumentId}")))
                .OrderBy(x => x.key, StringComparer.Ordinal)
                .Where(x => string.CompareOrdinal(x.key, afterIndexKey ?? "") > 0).ToList();
            var page = all.Take(PageSize).ToList();
            return new JsonObject
            {
                ["indexKey"] = all.Count > PageSize ? page.Last().key : null,
                ["documents"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject { ["messageId"] = x.m.MessageId, ["documentId"] = x.d.DocumentId }).ToArray())
            };
        }

        #endregion

        #region Print form, zip and generated XML

        private string PrintForm(Msg msg, string documentId)
        {
            var doc = FindDoc(msg, documentId);
            var sb = new StringBuilder();
            sb.AppendLine("Печатная форма документа");
            sb.AppendLine($"Документ: {doc.DocumentId}");
            sb.AppendLine($"Тип: {doc.DocumentType}");
            sb.AppendLine($"Файл: {doc.FileName}");
            sb.AppendLine($"Отправитель: {MemberByBox(msg.FromBoxId)?["business"]["fullName"]}");
            sb.AppendLine($"Получатель: {MemberByBox(msg.ToBoxId)?["business"]["fullName"]}");
            sb.AppendLine($"Статус: {doc.Status}");
            foreach (var child in msg.Docs.Where(d => d.ParentDocumentId == doc.DocumentId))
            {
                sb.AppendLine($"{child.DocumentType}: {child.DocumentId}");
            }
            sb.AppendLine();
            sb.Append(Encoding.UTF8.GetString(doc.Content));
            return sb.ToString();
        }

        /// <summary>
        /// The archive holds the document, its signature and the documents made for it.
        /// </summary>
        private static byte[] Zip(Msg msg, string documentId)
        {
            var doc = FindDoc(msg, documentId);
            return ZipOf(msg.Docs.Where(d => d == doc || d.ParentDocumentId == doc.DocumentId)
                .SelectMany(d => new[] { (name: d.FileName ?? d.DocumentId, data: d.Content), (name: (d.FileName ?? d.DocumentId) + ".sig", data: d.Signature) })
                .Where(entry => entry.data != null));
        }

        private XDocument Generate(User user, Msg msg, Doc doc, string action, JsonNode body)
        {
            var signer = body["signer"] ?? throw new HttpError(400, "Не указан подписант");
            if (string.IsNullOrEmpty(signer["Surname"]?.ToString()) && string.IsNullOrEmpty(signer["CertificateThumbprint"]?.ToString()))
            {
                throw new HttpError(400, "Подписант не заполнен");
            }
            string root = action switch
            {
                "receipt" => "Receipt",
                "clarification" => body["clarificationType"]?.ToString() == "REJECTION" ? "SignatureRejection" : "CorrectionRequest",
                "revocation" => "RevocationRequest",
                "title" => TitleTypes.GetValueOrDefault(doc.DocumentType) ?? throw new HttpError(400, $"Для типа {doc.DocumentType} нет титула покупателя"),
                _ => throw new HttpError(404, $"Неизвестное действие {action}")
            };
            var text = body["comment"]?.ToString() ?? body["reason"]?.ToString();
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(root,
                    new XAttribute("MessageId", msg.MessageId), new XAttribute("DocumentId", doc.DocumentId), new XAttribute("BoxId", user.BoxId),
                    new XAttribute("Created", DateTime.UtcNow.ToString("s")),
                    new XElement("Signer", new[] { "Surname", "FirstName", "Patronymic", "Position", "Inn", "RegistrationIndividualEntrepreneur", "CertificateThumbprint" }
                        .Where(n => !string.IsNullOrEmpty(signer[n]?.ToString())).Select(n => new XAttribute(n, signer[n].ToString()))),
                    text == null ? null : new XElement(action == "title" ? "Reason" : "Comment", text)));
        }

        #endregion
    }
}
