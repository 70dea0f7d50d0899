// STAND-IN: a local replacement for the Diadoc HTTP API, which cannot be reached from here.
// It serves only what DiadocAdapter calls, on 127.0.0.1 at the port given as the first argument.
// Organizations, boxes, departments, users, counteragent relations and document types come from
// diadoc-seed.json; messages, entities, events, packets and shelf files are made by the calls.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Stubs;

namespace DiadocStub
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args) =>
            DiadocState.Build(args, "diadoc-seed.json", "/V3/Authenticate", seedPath => new DiadocState(seedPath));
    }

    internal class User
    {
        public string Id, Login, Password, OrgId;
    }

    internal class Entity
    {
        public string EntityId = Guid.NewGuid().ToString(), EntityType = "Attachment", AttachmentType, ParentEntityId, FileName, PacketId;
        public string CustomDocumentId, TypeNamedId, Function, Version, RecipientResponseStatus, SignerBoxId;
        public bool IsDocument, NeedRecipientSignature;
        public byte[] Content = Array.Empty<byte>();
        public JsonArray Metadata = new();
        public long Ticks = DateTime.UtcNow.Ticks;
    }

    internal class Msg
    {
        public string MessageId = Guid.NewGuid().ToString(), FromBoxId, ToBoxId;
        public long Ticks = DateTime.UtcNow.Ticks;
        public List<Entity> Entities = new();
    }

    internal class Evt
    {
        public string EventId = Guid.NewGuid().ToString(), MessageId;
        /// <summary>Null for the event of a new message; the new entities for a patch.</summary>
        public List<Entity> Patch;
    }

    internal class DiadocState : StubBase<User>
    {
        private const int PageSize = 100;

        /// <summary>
        /// The buyer title that a recipient title makes for each titled document type.
        /// </summary>
        private static readonly Dictionary<string, string> TitleTypes = new()
        {
            { "XmlTorg12", "XmlTorg12BuyerTitle" },
            { "XmlAcceptanceCertificate", "XmlAcceptanceCertificateBuyerTitle" },
            { "UniversalTransferDocument", "UniversalTransferDocumentBuyerTitle" },
            { "UniversalTransferDocumentRevision", "UniversalTransferDocumentBuyerTitle" },
            { "UniversalCorrectionDocument", "UniversalCorrectionDocumentBuyerTitle" },
            { "UniversalCorrectionDocumentRevision", "UniversalCorrectionDocumentBuyerTitle" },
        };

        private readonly JsonArray organizations, counteragents, documentTypes;
        private readonly List<User> users = new();
        private readonly Dictionary<string, Msg> messages = new();
        private readonly Dictionary<string, List<Evt>> events = new();
        private readonly Dictionary<string, SortedDictionary<int, byte[]>> shelfParts = new();
        private readonly Dictionary<string, byte[]> shelf = new();
        private readonly HashSet<string> generationStarted = new();

        public DiadocState(string seedPath)
        {
            var seed = JsonNode.Parse(File.ReadAllText(seedPath));
            organizations = seed["Organizations"].AsArray();
            counteragents = seed["Counteragents"].AsArray();
            documentTypes = seed["DocumentTypes"].AsArray();
            ApiClients.UnionWith(seed["ApiClients"].AsArray().Select(k => k.ToString()));
            foreach (var u in seed["Users"].AsArray())
            {
                users.Add(new User { Id = u["UserId"].ToString(), Login = u["Login"].ToString(), Password = u["Password"].ToString(), OrgId = u["OrgId"].ToString() });
            }
        }

        protected override User Authorize(HttpContext ctx)
        {
            var token = Regex.Match(ctx.Request.Headers.Authorization.ToString(), @"ddauth_token=(\S+)").Groups[1].Value;
            return UserOfToken(token) ?? throw new HttpError(401, "Не указан или неверен авторизационный маркер");
        }

        protected override void MapRoutes()
        {
            App.MapPost("/V3/Authenticate", async ctx => await Authenticate(ctx, await JsonNode.ParseAsync(ctx.Request.Body)).ExecuteAsync(ctx));
            Get("/GetOrganization", (q, u) => Json(FindOrganization(q)));
            Get("/GetOrganizationsByInnKpp", (q, u) => Json(new JsonObject
            {
                ["Organizations"] = new JsonArray(organizations.Where(o => o["Inn"].ToString() == q("Inn")
                    && (string.IsNullOrEmpty(q("Kpp")) || o["Kpp"]?.ToString() == q("Kpp"))).Select(o => o.DeepClone()).ToArray())
            }));
            Get("/V2/GetCounteragents", (q, u) => Json(GetCounteragents(q, u)));
            Get("/V2/GetDocumentTypes", (q, u) => { OwnBox(u, q("boxId")); return Json(GetDocumentTypes()); });
            Get("/GetContent", (q, u) => Results.Text(UserDataXsd(q("typeNamedId"), q("function"), q("version"), int.Parse(q("titleIndex"))), "application/xml"));
            Get("/GetLastEvent", (q, u) =>
            {
                var last = BoxEvents(OwnBox(u, q("boxId"))).LastOrDefault();
                return last == null ? Results.Text("") : Json(RenderEvent(q("boxId"), last));
            });
            Get("/V7/GetNewEvents", (q, u) => Json(GetNewEvents(OwnBox(u, q("boxId")), q("afterEventId"), q("limit"))));
            Get("/V5/GetMessage", (q, u) => Json(RenderMessage(q("boxId"), FindMessage(u, q("boxId"), q("messageId")))));
            Get("/V4/GetEntityContent", (q, u) => Results.Bytes(FindEntity(FindMessage(u, q("boxId"), q("messageId")), q("entityId")).Content));
            Get("/GeneratePrintForm", (q, u) => Generated("print " + q("documentId"), Results.Text(PrintForm(q("boxId"), FindMessage(u, q("boxId"), q("messageId")), q("documentId")), "text/plain", Encoding.UTF8)));
            Get("/GenerateDocumentZip", (q, u) => Generated("zip " + q("documentId"), Json(new JsonObject { ["ZipFileNameOnShelf"] = DocumentZip(u, FindMessage(u, q("boxId"), q("messageId")), q("documentId")) })));
            Get("/ShelfDownload", (q, u) => Results.Bytes(shelf.GetValueOrDefault(ShelfName(u, q("nameOnShelf"))) ?? throw new HttpError(404, "Нет файла на полке")));
            Post("/ShelfUpload", (q, u, body) => { ShelfUpload(u, q("nameOnShelf"), int.Parse(q("partIndex")), q("isLastPart") == "1", body); return Results.Ok(); });
            Post("/V3/PostMessage", (q, u, body) => Json(PostMessage(u, Parse(body))));
            Post("/V3/PostMessagePatch", (q, u, body) => Json(PostMessagePatch(u, Parse(body))));
            Post("/V3/GetDocflowsByPacketId", (q, u, body) => Json(GetDocflowsByPacketId(OwnBox(u, q("boxId")), Parse(body))));

            // Generated XML: the signer comes from details or a certificate (V1), or from signer XML (V2).
            foreach (var (path, root, textKey) in new[]
            {
                ("GenerateReceiptXml", "Receipt", null),
                ("GenerateInvoiceCorrectionRequestXml", "CorrectionRequest", "ErrorMessage"),
                ("GenerateSignatureRejectionXml", "SignatureRejection", "ErrorMessage"),
                ("V2/GenerateRevocationRequestXml", "RevocationRequest", "Comment"),
            })
            {
                Post("/" + path, (q, u, body) =>
                {
                    var json = Parse(body);
                    var signer = json["Signer"] ?? json;
                    return Xml(ServiceXml(u, root, q("boxId"), q("messageId"), q("attachmentId"), SignerFromJson(signer), textKey == null ? null : json[textKey]?.ToString()));
                });
            }
            foreach (var (path, root) in new[]
            {
                ("V2/GenerateReceiptXml", "Receipt"),
                ("V2/GenerateInvoiceCorrectionRequestXml", "CorrectionRequest"),
                ("V2/GenerateSignatureRejectionXml", "SignatureRejection"),
            })
            {
                Post("/" + path, (q, u, body) =>
                {
                    var json = Parse(body);
                    return Xml(ServiceXml(u, root, q("boxId"), json["MessageId"]?.ToString(), json["AttachmentId"]?.ToString(),
                        SignerFromXml(Convert.FromBase64String(json["SignerContent"].ToString())), json["ErrorMessage"]?.ToString()));
                });
            }
            Post("/GenerateTitleXml", (q, u, body) => Xml(TitleXml(u, q, body)));
        }

        #region Organizations and access

        private IResult Authenticate(HttpContext ctx, JsonNode body) => SignIn(
            Regex.Match(ctx.Request.Headers.Authorization.ToString(), @"ddauth_api_client_id=(\S+)").Groups[1].Value,
            users.FirstOrDefault(x => x.Login == body?["login"]?.ToString() && x.Password == body?["password"]?.ToString()));

        private JsonNode FindOrganization(Func<string, string> q)
        {
            JsonNode org = null;
            if (!string.IsNullOrEmpty(q("boxId"))) org = OrgByBox(q("boxId"));
            else if (!string.IsNullOrEmpty(q("orgId"))) org = organizations.FirstOrDefault(o => o["OrgId"].ToString() == q("orgId"));
            else if (!string.IsNullOrEmpty(q("fnsParticipantId"))) org = organizations.FirstOrDefault(o => o["FnsParticipantId"].ToString() == q("fnsParticipantId"));
            return org?.DeepClone() ?? throw new HttpError(404, "Организация не найдена");
        }

        private JsonNode OrgByBox(string boxId) =>
            organizations.FirstOrDefault(o => o["Boxes"].AsArray().Any(b => b["BoxId"].ToString() == boxId));

        /// <summary>
        /// The box must belong to the organization of the signed-in user.
        /// </summary>
        private string OwnBox(User user, string boxId)
        {
            if (OrgByBox(boxId ?? "")?["OrgId"].ToString() != user.OrgId)
            {
                throw new HttpError(403, $"Нет доступа к ящику {boxId}");
            }
            return boxId;
        }

        private List<Evt> BoxEvents(string boxId)
        {
            if (!events.TryGetValue(boxId, out var list)) events[boxId] = list = new List<Evt>();
            return list;
        }

        private JsonObject GetCounteragents(Func<string, string> q, User user)
        {
            if (q("myOrgId") != user.OrgId) throw new HttpError(403, "Нет доступа к организации " + q("myOrgId"));
            var status = q("counteragentStatus");
            var all = counteragents.Select((c, i) => (c, key: (i + 1).ToString("D6")))
                .Where(x => x.c["OrgId"].ToString() == user.OrgId)
                .Where(x => string.IsNullOrEmpty(status) || x.c["Status"].ToString() == status
                    || (status == "Rejected" && x.c["Status"].ToString() is "RejectsMe" or "IsRejectedByMe"))
                .ToList();
            var page = all.Where(x => string.CompareOrdinal(x.key, q("afterIndexKey")) > 0).Take(PageSize);
            return new JsonObject
            {
                ["TotalCount"] = all.Count,
                ["Counteragents"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject
                {
                    ["IndexKey"] = x.key,
                    ["CurrentStatus"] = x.c["Status"].ToString(),
                    ["Organization"] = organizations.First(o => o["OrgId"].ToString() == x.c["CounteragentOrgId"].ToString()).DeepClone()
                }).ToArray())
            };
        }

        #endregion

        #region Document types

        private JsonObject GetDocumentTypes()
        {
            var types = documentTypes.DeepClone();
            foreach (var type in types.AsArray())
                foreach (var function in type["Functions"].AsArray())
                    foreach (var version in function["Versions"].AsArray())
                        foreach (var title in version["Titles"].AsArray().Where(t => t["UserDataRoot"] != null))
                        {
                            title["UserDataXsdUrl"] = $"/GetContent?typeNamedId={type["Name"]}&function={function["Name"]}" +
                                $"&version={version["Version"]}&titleIndex={title["Index"]}&contentType=UserContractXsd";
                        }
            return new JsonObject { ["DocumentTypes"] = types };
        }

        private JsonNode FindVersion(string typeNamedId, string function, string version) =>
            documentTypes.FirstOrDefault(t => t["Name"].ToString() == typeNamedId)?["Functions"].AsArray()
                .FirstOrDefault(f => function == null || f["Name"].ToString() == function)?["Versions"].AsArray()
                .FirstOrDefault(v => version == null || v["Version"].ToString() == version);

        /// <summary>
        /// The user-data schema of a title: it fixes the root element of the user contract.
        /// </summary>
        private string UserDataXsd(string typeNamedId, string function, string version, int titleIndex)
        {
            var root = FindVersion(typeNamedId, function, version)?["Titles"].AsArray()
                .FirstOrDefault(t => (int)t["Index"] == titleIndex)?["UserDataRoot"]?.ToString()
                ?? throw new HttpError(404, "Нет контракта данных для титула");
            // The schema declares only the root element, with no type, so any content under a root
            // of that name passes validation in TitleXml; the Diadoc service instead returns the
            // full user-data schema of the title, which also checks the elements and attributes
            // inside the root.
            return $"<?xml version=\"1.0\" encoding=\"utf-8\"?><xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"{root}\" /></xs:schema>";
        }

        #endregion

        #region Messages and events

        private Msg FindMessage(User user, string boxId, string messageId)
        {
            OwnBox(user, boxId);
            var msg = messages.GetValueOrDefault(messageId ?? "");
            if (msg == null || (msg.FromBoxId != boxId && msg.ToBoxId != boxId)) throw new HttpError(404, $"Сообщение {messageId} не найдено");
            return msg;
        }

        private static Entity FindEntity(Msg msg, string entityId) =>
            msg.Entities.FirstOrDefault(e => e.EntityId == entityId) ?? throw new HttpError(404, $"Сущность {entityId} не найдена в сообщении {msg.MessageId}");

        private JsonObject GetNewEvents(string boxId, string afterEventId, string limit)
        {
            var list = BoxEvents(boxId);
            int start = 0;
            if (!string.IsNullOrEmpty(afterEventId))
            {
                start = list.FindIndex(e => e.EventId == afterEventId) + 1;
                if (start == 0) throw new HttpError(400, $"Событие {afterEventId} не найдено");
            }
            int take = string.IsNullOrEmpty(limit) ? PageSize : Math.Clamp(int.Parse(limit), 1, PageSize);
            return new JsonObject
            {
                ["TotalCount"] = list.Count - start,
                ["Events"] = new JsonArray(list.Skip(start).Take(take).Select(e => (JsonNode)RenderEvent(boxId, e)).ToArray())
            };
        }

        private JsonObject RenderEvent(string boxId, Evt e)
        {
            var msg = messages[e.MessageId];
            var node = new JsonObject { ["EventId"] = e.EventId, ["MessageId"] = e.MessageId, ["IndexKey"] = e.EventId };
            if (e.Patch == null) node["Message"] = RenderMessage(boxId, msg);
            else node["Patch"] = new JsonObject
            {
                ["MessageId"] = msg.MessageId,
                ["Entities"] = new JsonArray(e.Patch.Select(x => (JsonNode)RenderEntity(boxId, msg, x)).ToArray())
            };
            return node;
        }

        private JsonObject RenderMessage(string boxId, Msg msg) => new()
        {
            ["MessageId"] = msg.MessageId,
            ["FromBoxId"] = msg.FromBoxId,
            ["FromTitle"] = OrgByBox(msg.FromBoxId)?["ShortName"]?.ToString(),
            ["ToBoxId"] = msg.ToBoxId,
            ["ToTitle"] = OrgByBox(msg.ToBoxId)?["ShortName"]?.ToString(),
            ["TimestampTicks"] = msg.Ticks,
            ["Entities"] = new JsonArray(msg.Entities.Select(x => (JsonNode)RenderEntity(boxId, msg, x)).ToArray())
        };

        private static JsonObject RenderEntity(string boxId, Msg msg, Entity e)
        {
            var node = new JsonObject
            {
                ["EntityId"] = e.EntityId,
                ["EntityType"] = e.EntityType,
                ["AttachmentType"] = e.AttachmentType ?? "UnknownAttachmentType",
                ["ParentEntityId"] = e.ParentEntityId,
                ["FileName"] = e.FileName,
                ["PacketId"] = e.PacketId,
                ["SignerBoxId"] = e.SignerBoxId,
                ["NeedRecipientSignature"] = e.NeedRecipientSignature,
                ["RawCreationDate"] = e.Ticks,
                ["Content"] = new JsonObject { ["Size"] = e.Content.Length }
            };
            if (e.IsDocument)
            {
                node["DocumentInfo"] = new JsonObject
                {
                    ["MessageId"] = msg.MessageId,
                    ["EntityId"] = e.EntityId,
                    ["DocumentType"] = e.AttachmentType,
                    ["TypeNamedId"] = e.TypeNamedId,
                    ["Function"] = e.Function,
                    ["Version"] = e.Version,
                    ["CustomDocumentId"] = e.CustomDocumentId,
                    ["FileName"] = e.FileName,
                    ["CounteragentBoxId"] = msg.FromBoxId == boxId ? msg.ToBoxId : msg.FromBoxId,
                    ["DocumentDirection"] = msg.FromBoxId == msg.ToBoxId ? "Internal" : msg.FromBoxId == boxId ? "Outbound" : "Inbound",
                    ["RecipientResponseStatus"] = e.RecipientResponseStatus,
                    ["DeliveryTimestamp"] = null,
                    ["DeliveryTimestampTicks"] = msg.Ticks,
                    ["Metadata"] = e.Metadata.DeepClone()
                };
            }
            return node;
        }

        private JsonObject PostMessage(User user, JsonNode body)
        {
            var fromBoxId = OwnBox(user, body["FromBoxId"]?.ToString());
            var toBoxId = body["ToBoxId"]?.ToString();
            if (OrgByBox(toBoxId ?? "") == null) throw new HttpError(400, $"Ящик получателя {toBoxId} не найден");
            var attachments = body["DocumentAttachments"]?.AsArray();
            if (attachments == null || attachments.Count == 0) throw new HttpError(400, "В сообщении нет документов");

            var msg = new Msg { FromBoxId = fromBoxId, ToBoxId = toBoxId };
            foreach (var a in attachments)
            {
                var type = a["TypeNamedId"]?.ToString();
                var version = FindVersion(type, null, null) ?? throw new HttpError(400, $"Тип документа {type} не поддерживается");
                var function = documentTypes.First(t => t["Name"].ToString() == type)["Functions"][0]["Name"].ToString();
                var nameOnShelf = a["Signed_Content"]?["Content"]?.ToString();
                var content = shelf.GetValueOrDefault(ShelfName(user, "__userId__/" + nameOnShelf)) ?? throw new HttpError(400, $"Файл {nameOnShelf} не найден на полке");
                var metadata = a["Metadata"]?.AsArray() ?? new JsonArray();
                bool needSignature = a["NeedRecipientSignature"]?.GetValue<bool>() == true;
                var doc = new Entity
                {
                    IsDocument = true,
                    AttachmentType = type,
                    TypeNamedId = type,
                    Function = function,
                    Version = version["Version"].ToString(),
                    Content = content,
                    FileName = metadata.FirstOrDefault(m => m["Key"].ToString() == "FileName")?["Value"]?.ToString() ?? nameOnShelf,
                    CustomDocumentId = a["CustomDocumentId"]?.ToString(),
                    NeedRecipientSignature = needSignature,
                    RecipientResponseStatus = needSignature ? "WaitingForRecipientSignature" : "RecipientResponseStatusNotAcceptable",
                    Metadata = (JsonArray)metadata.DeepClone(),
                    SignerBoxId = fromBoxId
                };
                msg.Entities.Add(doc);
                var signature = a["Signed_Content"]?["Signature"]?.ToString();
                if (!string.IsNullOrEmpty(signature))
                {
                    msg.Entities.Add(new Entity { EntityType = "Signature", ParentEntityId = doc.EntityId, Content = Convert.FromBase64String(signature), SignerBoxId = fromBoxId });
                }
            }
            messages[msg.MessageId] = msg;
            foreach (var box in new[] { fromBoxId, toBoxId }.Distinct())
            {
                BoxEvents(box).Add(new Evt { MessageId = msg.MessageId });
            }
            return RenderMessage(fromBoxId, msg);
        }

        /// <summary>
        /// Each list of the patch adds its entities under the parent document and may change the
        /// parent's recipient response status; packet commands move documents between packets.
        /// </summary>
        private JsonObject PostMessagePatch(User user, JsonNode body)
        {
            var boxId = body["BoxId"]?.ToString();
            var msg = FindMessage(user, boxId, body["MessageId"]?.ToString());
            var added = new List<Entity>();
            int commands = 0;

            foreach (var s in body["Signatures"]?.AsArray() ?? new JsonArray())
            {
                var parent = FindEntity(msg, s["ParentEntityId"]?.ToString());
                added.Add(new Entity { EntityType = "Signature", ParentEntityId = parent.EntityId, Content = Convert.FromBase64String(s["Signature"].ToString()), SignerBoxId = boxId });
                parent.RecipientResponseStatus = "WithRecipientSignature";
            }
            foreach (var (list, attachmentType, status) in new[]
            {
                ("Receipts", "Receipt", null),
                ("CorrectionRequests", "InvoiceCorrectionRequest", null),
                ("XmlSignatureRejections", "XmlSignatureRejection", "RecipientSignatureRequestRejected"),
                ("RevocationRequests", "RevocationRequest", null),
                ("XmlTorg12BuyerTitles", null, "WithRecipientSignature"),
                ("XmlAcceptanceCertificateBuyerTitles", null, "WithRecipientSignature"),
                ("UniversalTransferDocumentBuyerTitles", null, "WithRecipientSignature"),
                ("RecipientTitles", null, "WithRecipientSignature"),
            })
            {
                foreach (var a in body[list]?.AsArray() ?? new JsonArray())
                {
                    var parent = FindEntity(msg, a["ParentEntityId"]?.ToString());
                    var type = attachmentType ?? TitleTypes.GetValueOrDefault(parent.AttachmentType ?? "")
                        ?? throw new HttpError(400, $"Для типа {parent.AttachmentType} нет титула получателя");
                    var entity = new Entity
                    {
                        AttachmentType = type,
                        ParentEntityId = parent.EntityId,
                        Content = Convert.FromBase64String(a["SignedContent"]["Content"].ToString()),
                        FileName = $"{type}_{parent.EntityId}.xml",
                        SignerBoxId = boxId
                    };
                    added.Add(entity);
                    var signature = a["SignedContent"]["Signature"]?.ToString();
                    if (!string.IsNullOrEmpty(signature))
                    {
                        added.Add(new Entity { EntityType = "Signature", ParentEntityId = entity.EntityId, Content = Convert.FromBase64String(signature), SignerBoxId = boxId });
                    }
                    if (status != null) parent.RecipientResponseStatus = status;
                }
            }
            foreach (var c in body["EditDocumentPacketCommands"]?.AsArray() ?? new JsonArray())
            {
                var document = FindEntity(msg, c["DocumentId"]?.ToString());
                document.PacketId ??= Guid.NewGuid().ToString();
                foreach (var d in c["AddDocumentsToPacket"]?.AsArray() ?? new JsonArray())
                {
                    FindEntity(FindMessage(user, boxId, d["MessageId"]?.ToString()), d["EntityId"]?.ToString()).PacketId = document.PacketId;
                }
                foreach (var d in c["RemoveDocumentsFromPacket"]?.AsArray() ?? new JsonArray())
                {
                    FindEntity(FindMessage(user, boxId, d["MessageId"]?.ToString()), d["EntityId"]?.ToString()).PacketId = null;
                }
                commands++;
            }
            if (added.Count == 0 && commands == 0) throw new HttpError(400, "Пустой патч сообщения");

            msg.Entities.AddRange(added);
            foreach (var box in new[] { msg.FromBoxId, msg.ToBoxId }.Distinct())
            {
                BoxEvents(box).Add(new Evt { MessageId = msg.MessageId, Patch = added });
            }
            return RenderMessage(boxId, msg);
        }

        private JsonObject GetDocflowsByPacketId(string boxId, JsonNode body)
        {
            var packetId = body["packetId"]?.ToString();
            var after = body["afterIndexKey"]?.ToString() ?? "";
            var docs = messages.Values.Where(m => m.FromBoxId == boxId || m.ToBoxId == boxId)
                .SelectMany(m => m.Entities.Where(e => e.IsDocument && e.PacketId == packetId).Select(e => (m, e)))
                .Select(x => (x.m, x.e, key: $"{x.e.Ticks:D20}_{x.e.EntityId}"))
                .OrderBy(x => x.key, StringComparer.Ordinal)
                .Where(x => string.CompareOrdinal(x.key, after) > 0).Take(PageSize);
            return new JsonObject
            {
                ["Documents"] = new JsonArray(docs.Select(x => (JsonNode)new JsonObject
                {
                    ["IndexKey"] = x.key,
                    ["Document"] = new JsonObject
                    {
                        ["DocumentId"] = new JsonObject { ["MessageId"] = x.m.MessageId, ["EntityId"] = x.e.EntityId },
                        ["PacketId"] = packetId
                    }
                }).ToArray())
            };
        }

        #endregion

        #region Shelf, print form and zip

        private static string ShelfName(User user, string name) => (name ?? "").Replace("__userId__", user.Id);

        private void ShelfUpload(User user, string nameOnShelf, int partIndex, bool isLastPart, byte[] data)
        {
            var name = ShelfName(user, nameOnShelf);
            if (!shelfParts.TryGetValue(name, out var parts)) shelfParts[name] = parts = new SortedDictionary<int, byte[]>();
            parts[partIndex] = data;
            if (isLastPart)
            {
                if (parts.Keys.Count != partIndex + 1) throw new HttpError(400, $"Не все части файла {nameOnShelf} загружены");
                shelf[name] = parts.Values.SelectMany(p => p).ToArray();
                shelfParts.Remove(name);
            }
        }

        /// <summary>
        /// The first request for a print form or an archive starts its generation and gets an empty
        /// reply with Retry-After; the next request gets the result.
        /// </summary>
        private IResult Generated(string key, IResult result) => generationStarted.Add(key) ? new RetryAfter() : result;

        private sealed class RetryAfter : IResult
        {
            public Task ExecuteAsync(HttpContext ctx)
            {
                ctx.Response.Headers.RetryAfter = "1";
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// This stub builds the print form as plain UTF-8 text: a header with the document's type,
        /// file, parties and status, one line per child entity, then the document content decoded
        /// as text. The Diadoc service generates the print form as a PDF file.
        /// </summary>
        private string PrintForm(string boxId, Msg msg, string documentId)
        {
            var doc = FindEntity(msg, documentId);
            var sb = new StringBuilder();
            sb.AppendLine("Печатная форма документа");
            sb.AppendLine($"Документ: {doc.EntityId}");
            sb.AppendLine($"Тип: {doc.AttachmentType}");
            sb.AppendLine($"Файл: {doc.FileName}");
            sb.AppendLine($"Отправитель: {OrgByBox(msg.FromBoxId)?["FullName"]}");
            sb.AppendLine($"Получатель: {OrgByBox(msg.ToBoxId)?["FullName"]}");
            sb.AppendLine($"Статус: {doc.RecipientResponseStatus}");
            foreach (var child in msg.Entities.Where(e => e.ParentEntityId == doc.EntityId))
            {
                sb.AppendLine($"{(child.EntityType == "Signature" ? "Подпись" : child.AttachmentType)}: {child.EntityId}");
            }
            sb.AppendLine();
            sb.Append(Encoding.UTF8.GetString(doc.Content));
            return sb.ToString();
        }

        /// <summary>
        /// The archive holds the document, its signatures and the attachments made for it.
        /// </summary>
        private string DocumentZip(User user, Msg msg, string documentId)
        {
            var doc = FindEntity(msg, documentId);
            var entries = msg.Entities.Where(e => e.ParentEntityId == doc.EntityId).Select(child =>
                (child.EntityType == "Signature" ? $"{doc.FileName ?? doc.EntityId}.{child.EntityId}.sig" : child.FileName ?? child.EntityId, child.Content));
            var name = $"{user.Id}/zip_{Guid.NewGuid()}.zip";
            shelf[name] = ZipOf(entries.Prepend((doc.FileName ?? doc.EntityId, doc.Content)));
            return name;
        }

        #endregion

        #region Generated XML

        private static XElement SignerFromJson(JsonNode signer)
        {
            var details = signer["SignerDetails"];
            var certificate = signer["SignerCertificate"]?.ToString();
            return new XElement("Signer",
                Attr("Surname", details?["Surname"]), Attr("FirstName", details?["FirstName"]), Attr("Patronymic", details?["Patronymic"]),
                Attr("JobTitle", details?["JobTitle"]), Attr("Inn", details?["Inn"]),
                Attr("SoleProprietorRegistrationCertificate", details?["SoleProprietorRegistrationCertificate"]),
                Attr("CertificateThumbprint", signer["SignerCertificateThumbprint"]),
                string.IsNullOrEmpty(certificate) ? null : new XAttribute("CertificateBytes", certificate));
        }

        private static XAttribute Attr(string name, JsonNode value) =>
            string.IsNullOrEmpty(value?.ToString()) ? null : new XAttribute(name, value.ToString());

        private static XElement SignerFromXml(byte[] content)
        {
            var signer = XDocument.Load(new MemoryStream(content)).Root;
            if (signer?.Name != "Signer") throw new HttpError(400, "Неверный XML подписанта");
            return new XElement(signer);
        }

        /// <summary>
        /// The receipt, correction request, rejection or revocation request made here is a small
        /// element holding the message and attachment ids, the box, the creation time, the signer
        /// and an optional comment; the Diadoc service generates these service documents in the
        /// formats set by the Russian tax service.
        /// </summary>
        private XDocument ServiceXml(User user, string root, string boxId, string messageId, string attachmentId, XElement signer, string text)
        {
            var doc = FindEntity(FindMessage(user, boxId, messageId), attachmentId);
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(root,
                    new XAttribute("MessageId", messageId), new XAttribute("AttachmentId", doc.EntityId), new XAttribute("BoxId", boxId),
                    new XAttribute("Created", DateTime.UtcNow.ToString("s")),
                    signer,
                    text == null ? null : new XElement("Comment", text)));
        }

        /// <summary>
        /// The user contract must match the user-data schema of the title; the title carries it whole.
        /// </summary>
        private XDocument TitleXml(User user, Func<string, string> q, byte[] body)
        {
            var boxId = q("boxId");
            var msg = FindMessage(user, boxId, q("letterId"));
            var doc = FindEntity(msg, q("documentId"));
            if (doc.TypeNamedId != q("documentTypeNamedId")) throw new HttpError(400, $"Документ {doc.EntityId} не типа {q("documentTypeNamedId")}");

            var schemas = new XmlSchemaSet();
            schemas.Add(null, XmlReader.Create(new StringReader(UserDataXsd(q("documentTypeNamedId"), q("documentFunction"), q("documentVersion"), int.Parse(q("titleIndex"))))));
            var userContract = XDocument.Load(new MemoryStream(body));
            var errors = new List<string>();
            userContract.Validate(schemas, (s, e) => errors.Add(e.Message));
            if (errors.Count > 0) throw new HttpError(400, "Контракт данных не соответствует схеме: " + string.Join("; ", errors));

            // The title returned here only wraps the validated user contract, unchanged, in a
            // Title element with the document's type, function, version and ids; the Diadoc
            // service instead builds the recipient title from the user contract in the format set
            // by the Russian tax service.
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("Title",
                    new XAttribute("DocumentTypeNamedId", doc.TypeNamedId), new XAttribute("Function", doc.Function),
                    new XAttribute("Version", doc.Version), new XAttribute("TitleIndex", q("titleIndex")),
                    new XAttribute("LetterId", msg.MessageId), new XAttribute("DocumentId", doc.EntityId), new XAttribute("BoxId", boxId),
                    userContract.Root));
        }

        #endregion
    }
}
