/*
 * Runs the shared job tests against the DHGATEWAY adapter and adds checks specific to it: paging
 * by batch, document attributes, refusals, file reading, acceptance, rejection, packet editing and
 * directory lookups. The sender signs in with its own credentials and the recipient with another
 * login and box on the same Stand. RecipientCounterparty looks the recipient up by participant id,
 * so every send depends on that lookup succeeding. Expected counts, ids and KPP values are the
 * ones the gateway Stand returns.
 */
using System.IO.Compression;
using RalbeRa.Standard.EdmIntegration.AdapterFactory;
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.EdmIntegration.Interfaces;
using Xunit;

namespace RalbeRa.Standard.EdmIntegration.Tests
{
    public sealed class DhGatewayAdapterTests : AdapterJobTests
    {
        /// <summary>
        /// Participant id of the recipient organisation, used both to address messages and in the
        /// lookup tests.
        /// </summary>
        private const string Lyutik = "2AE-7702000002-770201001";

        protected override Stand Start() => Stand.DhGateway();
        protected override EdmAdapters Kind => EdmAdapters.DHGATEWAY;
        protected override string BuyerTitleName => "UPD_820_BUYER_TITLE";

        /// <summary>
        /// Only the password can be overridden here; every other option keeps the sender values
        /// from DhGatewayOptions.
        /// </summary>
        protected override IEdmAdapterOptions SenderOptions(string password = null) => Stand.DhGatewayOptions(stand.Url, password: password ?? "romashka-secret");

        /// <summary>
        /// A different login, password and box, so this adapter sees the same messages from the
        /// receiving side.
        /// </summary>
        protected override IEdmAdapterOptions RecipientOptions() => Stand.DhGatewayOptions(stand.Url, "operator@lyutik.example", "lyutik-secret", "gw-box-lyutik");

        protected override Counterparty RecipientCounterparty() => adapter.GetCounterparty(Lyutik);

        [Fact]
        public void MessagesKeepTheirEventIdsAndPageByBatch()
        {
            // Before any send, an empty box returns no messages, asking for the last event id
            // throws, and a batch size of 0 is refused.
            Assert.Empty(adapter.GetMessages("", 5).MessageList);
            Assert.ThrowsAny<Exception>(() => adapter.GetLastEventId());
            Assert.ThrowsAny<Exception>(() => adapter.GetMessages("", 0));

            var ids = Enumerable.Range(1, 3).Select(i => Send(Stand.Doc(DocumentType.NONFORMALIZED, "письмо " + i, "n" + i)).MessageId).ToList();

            // Three messages sent and two asked for: the first page holds two and HasNext is true.
            var first = adapter.GetMessages("", 2);
            Assert.True(first.HasNext);
            Assert.Equal(ids.Take(2), first.MessageList.Select(m => m.MessageId));
            // Paging resumes after the last EventId of the previous page. The one remaining
            // message ends the stream, and its EventId is also the box's last event.
            var rest = adapter.GetMessages(first.MessageList.Last().EventId, 2);
            Assert.False(rest.HasNext);
            Assert.Equal(ids[2], rest.MessageList.Single().MessageId);
            Assert.Equal(rest.MessageList.Single().EventId, adapter.GetLastEventId());

            // A null start reads from the beginning, as the empty string did above. The recipient
            // sees all three messages in send order, from the sender's INN, as INBOUND.
            var inbox = Recipient().GetMessages(null, 10).MessageList;
            Assert.Equal(ids, inbox.Select(m => m.MessageId));
            Assert.Equal(7701000001, inbox[0].Counterparty.Business.Inn);
            Assert.Equal(DocumentDirection.INBOUND, inbox[0].Documents[0].DocumentDirection);
        }

        [Fact]
        public void SendsDocumentsWithAttributesAndReadsThemBack()
        {
            var act = Stand.Doc(DocumentType.ACT_NONFORM, "акт", "act-7");
            // Every attribute set here is compared again after the document is read back.
            act.AdditionalAttributes = new AdditionalAttributes { DocumentNumber = "7", DocumentDate = new DateTime(2026, 3, 15), SumDoc = 1200.5m, CurrencyCode = 643 };

            var sent = Send(Stand.Doc(DocumentType.UPD_820, "<УПД/>", "upd-1"), act);

            // CustomIds come back in the order the documents were sent.
            Assert.Equal(new[] { "upd-1", "act-7" }, sent.Documents.Select(d => d.CustomId));
            var message = adapter.GetMessage(sent.MessageId);
            // The message's counterparty is the recipient's box.
            Assert.Equal("gw-box-lyutik", message.Counterparty.System.BoxId);
            Assert.Equal(DocumentType.UPD_820, message.Documents[0].DocumentType);
            var readAct = adapter.GetDocument(sent.MessageId, sent.Documents[1].DocumentId);
            Assert.Equal(DocumentType.ACT_NONFORM, readAct.DocumentType);
            // The file name is the custom id with .xml appended.
            Assert.Equal("act-7.xml", readAct.FileName);
            // A freshly sent document is waiting for a signature and is OUTBOUND from the sender's
            // side.
            Assert.Equal(DocumentStatus.SIGN_REQUIRED, readAct.DocumentStatus);
            Assert.Equal(DocumentDirection.OUTBOUND, readAct.DocumentDirection);
            Assert.Equal("7", readAct.AdditionalAttributes.DocumentNumber);
            Assert.Equal(new DateTime(2026, 3, 15), readAct.AdditionalAttributes.DocumentDate);
            Assert.Equal(1200.5m, readAct.AdditionalAttributes.SumDoc);
            Assert.Equal(643, readAct.AdditionalAttributes.CurrencyCode);
        }

        [Fact]
        public void RefusesBadMessagesAndUnknownIds()
        {
            // Refused in turn: a message with no documents, a RECEIPT sent as an ordinary
            // document, an unknown message id, and an unknown document id inside a real message.
            Assert.ThrowsAny<Exception>(() => Send());
            Assert.ThrowsAny<Exception>(() => Send(Stand.Doc(DocumentType.RECEIPT, "квитанция", "r")));
            Assert.ThrowsAny<Exception>(() => adapter.GetMessage("unknown"));
            var (messageId, _) = SendOne();
            Assert.ThrowsAny<Exception>(() => adapter.GetDocument(messageId, "unknown"));
        }

        [Fact]
        public void ReadsContentPrintformAndZip()
        {
            var (messageId, documentId) = SendOne();

            // The content comes back exactly as SendOne sent it.
            Assert.Equal("<Файл>УПД</Файл>", Stand.Text(adapter.GetDocumentContent(messageId, documentId)));
            Assert.Contains("upd-1.xml", Stand.Text(adapter.GetPrintform(messageId, documentId)));
            // The zip holds the file and its .sig entry, in that order.
            using var zip = new ZipArchive(adapter.GetEdmZip(messageId, documentId));
            Assert.Equal(new[] { "upd-1.xml", "upd-1.xml.sig" }, zip.Entries.Select(e => e.Name));
        }

        [Fact]
        public void AcceptanceSignsTheDocumentOnce()
        {
            var (messageId, documentId) = SendOne();
            var recipient = Recipient();
            string signature = Convert.ToBase64String("подпись"u8.ToArray());

            // Acceptance by the recipient marks the original as PROCESSED and adds a SIGNATURE
            // child to the message.
            recipient.SendAcceptance(messageId, documentId, signature);

            Assert.Equal(DocumentStatus.PROCESSED, adapter.GetDocument(messageId, documentId).DocumentStatus);
            Assert.Contains(adapter.GetMessage(messageId).Documents, d => d.DocumentType == DocumentType.SIGNATURE && d.ParentDocumentId == documentId);
            // A second acceptance of the same document throws.
            Assert.ThrowsAny<Exception>(() => recipient.SendAcceptance(messageId, documentId, signature));
        }

        [Fact]
        public void RejectionIsGeneratedAndSentAndTitleNeedsATitledType()
        {
            var (messageId, documentId) = SendOne();
            var recipient = Recipient();

            // With REJECTION, CreateClarification produces a SignatureRejection XML instead of a
            // correction request.
            var rejection = recipient.CreateClarification(messageId, documentId, "Отказ", Stand.Person(), ClarificationType.REJECTION);
            Assert.Contains("SignatureRejection", Stand.Text(rejection));
            recipient.SendClarification(messageId, documentId, Stand.Base64(rejection), Convert.ToBase64String("s"u8.ToArray()), ClarificationType.REJECTION);

            var documents = recipient.GetMessage(messageId).Documents;
            Assert.Contains(documents, d => d.DocumentType == DocumentType.XML_SIGNATURE_REJECTION);
            // After a rejection this adapter reports the original as PROCESSED.
            Assert.Equal(DocumentStatus.PROCESSED, documents.First(d => d.DocumentId == documentId).DocumentStatus);

            var nonformal = SendOne(DocumentType.NONFORMALIZED);
            // NONFORMALIZED has no buyer title, so CreateTitle throws.
            Assert.ThrowsAny<Exception>(() => recipient.CreateTitle(nonformal.messageId, nonformal.documentId, "x", Stand.Person()));
        }

        [Fact]
        public void EditPacketAddsAFileToTheMessage()
        {
            var (messageId, documentId) = SendOne();

            // Given FileName and Content instead of ids, EditPacket adds a file to this same
            // message instead of joining another message to the packet.
            adapter.EditPacket(new EditPacketRequest
            {
                MessageId = messageId,
                DocumentId = documentId,
                AddDocuments = { new DocumentEditPacketRequest { FileName = "приложение.txt", Content = "приложение"u8.ToArray() } }
            });

            Assert.Contains(adapter.GetMessage(messageId).Documents, d => d.FileName == "приложение.txt");
        }

        [Fact]
        public void CounterpartiesAllAndByStatus()
        {
            Assert.Equal(3, adapter.GetCounterparties().Count);
            var active = adapter.GetCounterparties(CounterpartyStatus.ACTIVE);
            // Of the three counterparties, two are ACTIVE; they come back in this order and each
            // carries that status.
            Assert.Equal(new long?[] { 7702000002, 500100000003 }, active.Select(c => c.Business.Inn));
            Assert.All(active, c => Assert.Equal(CounterpartyStatus.ACTIVE, c.CounterpartyStatus));
            Assert.Empty(adapter.GetCounterparties(CounterpartyStatus.REJECTED));
        }

        [Fact]
        public void CounterpartyAndOrganizationsByInnKpp()
        {
            // The counterparty found by participant id carries its own OrgId.
            Assert.Equal("gw-org-lyutik", adapter.GetCounterparty(Lyutik).System.OrgId);
            // Two organisations share this INN, and adding a KPP narrows the result to one. An
            // empty INN and an unknown participant id both throw.
            Assert.Equal(2, adapter.GetOrganizations("7701000001").Count);
            Assert.Equal(290101001, adapter.GetOrganizations("7701000001", "290101001").Single().Business.Kpp);
            Assert.ThrowsAny<Exception>(() => adapter.GetOrganizations(""));
            Assert.ThrowsAny<Exception>(() => adapter.GetCounterparty("2AE-unknown"));
        }

        [Fact]
        public void DepartmentsOfOwnAndOtherOrganization()
        {
            // With no argument, the sender's own departments come back in this order; the
            // recipient organisation has none.
            Assert.Equal(new[] { "gw-dep-sales", "gw-dep-store" }, adapter.GetDepartments().Select(d => d.Id));
            Assert.Empty(adapter.GetDepartments(Lyutik));
            var store = adapter.GetDepartment("gw-dep-store");
            Assert.Equal("gw-dep-sales", store.ParentId);
            // The child department's Kpp is null; it is not copied from the parent.
            Assert.Null(store.Kpp);
            // When the organisation's participant id is given, the same lookup finds the
            // department with its Kpp set.
            Assert.Equal(770101002, adapter.GetDepartment("gw-dep-sales", "2AE-7701000001-770101001").Kpp);
            Assert.ThrowsAny<Exception>(() => adapter.GetDepartment("unknown"));
        }
    }
}
