/*
 * Runs the shared job tests against the DIADOC adapter and adds checks specific to it. These cover
 * paging by count, formal and non-formal sends with metadata, refusals and upload failure. They
 * also cover content calls that first answer with RetryAfter, acceptance patches, XML receipts,
 * certificate signers, correction titles and directory lookups. RecipientCounterparty is the
 * single ACTIVE counterparty, so every send first lists counterparties. Where this adapter behaves
 * differently from the gateway, as in the status after a rejection or the extra document on a UPD
 * send, these tests fix the Diadoc behaviour.
 */
using System.IO.Compression;
using RalbeRa.Standard.EdmIntegration.AdapterFactory;
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.EdmIntegration.Interfaces;
using Xunit;

namespace RalbeRa.Standard.EdmIntegration.Tests
{
    public sealed class DiadocAdapterTests : AdapterJobTests
    {
        protected override Stand Start() => Stand.Diadoc();
        protected override EdmAdapters Kind => EdmAdapters.DIADOC;
        /// <summary>
        /// Text that has to appear in a buyer title generated by this adapter for a UPD.
        /// </summary>
        protected override string BuyerTitleName => "UniversalTransferDocumentBuyerTitle";

        protected override IEdmAdapterOptions SenderOptions(string password = null) => Stand.DiadocOptions(stand.Url, password: password ?? "romashka-pass");

        /// <summary>
        /// The recipient's own login, password and box; this adapter reads the same messages from
        /// the other side.
        /// </summary>
        protected override IEdmAdapterOptions RecipientOptions() => Stand.DiadocOptions(stand.Url, "buh@lyutik.example", "lyutik-pass", "box-lyutik@diadoc.local");

        /// <summary>
        /// Single throws unless exactly one counterparty is ACTIVE, so the Stand has to offer just
        /// one.
        /// </summary>
        protected override Counterparty RecipientCounterparty() => adapter.GetCounterparties(CounterpartyStatus.ACTIVE).Single();

        [Fact]
        public void MessagesKeepTheirEventIdsAndPageByCount()
        {
            var ids = Enumerable.Range(1, 3).Select(i => Send(Stand.Doc(DocumentType.NONFORMALIZED, "письмо " + i, "n" + i)).MessageId).ToList();

            // Reading two from the start; each message has to carry a non-empty EventId, because
            // the next page is requested from it.
            var first = adapter.GetMessages(null, 2);
            Assert.Equal(ids.Take(2), first.MessageList.Select(m => m.MessageId));
            Assert.All(first.MessageList, m => Assert.False(string.IsNullOrEmpty(m.EventId)));

            // Resuming from the last EventId returns the one remaining message, and its EventId is
            // also the box's last event.
            var rest = adapter.GetMessages(first.MessageList.Last().EventId, 2);
            Assert.Equal(ids[2], rest.MessageList.Single().MessageId);
            Assert.Equal(rest.MessageList.Single().EventId, adapter.GetLastEventId());

            // The empty string also means from the start. The recipient sees all three messages in
            // send order, from the sender's INN, as INBOUND.
            var inbox = Recipient().GetMessages("", 10).MessageList;
            Assert.Equal(ids, inbox.Select(m => m.MessageId));
            Assert.Equal("7701000001", inbox[0].Counterparty.Business.Inn.ToString());
            Assert.Equal(DocumentDirection.INBOUND, inbox[0].Documents[0].DocumentDirection);
        }

        [Fact]
        public void EmptyBoxHasNoLastEvent()
        {
            // A fresh box has no events, so asking for the last one throws instead of returning
            // nothing.
            Assert.ThrowsAny<Exception>(() => adapter.GetLastEventId());
        }

        [Fact]
        public void SendsFormalAndNonFormalDocumentsWithMetadata()
        {
            var act = Stand.Doc(DocumentType.ACT_NONFORM, "акт", "act-7");
            // The VAT sum is checked here; the currency code is checked in the gateway tests.
            act.AdditionalAttributes = new AdditionalAttributes { DocumentNumber = "7", DocumentDate = new DateTime(2026, 3, 15), SumDoc = 1200.5m, SumVat = 200.08m };
            var contract = Stand.Doc(DocumentType.CONTRACT_NONFORM, "договор", "contract-1");
            // A contract with only a sum and a contract type set; its sum is read back below.
            contract.AdditionalAttributes = new AdditionalAttributes { SumDoc = 5000m, ContractType = "Поставка" };

            var sent = Send(Stand.Doc(DocumentType.UPD_820, "<УПД/>", "upd-1"), act, contract);

            // CustomIds come back in send order for all three documents.
            Assert.Equal(new[] { "upd-1", "act-7", "contract-1" }, sent.Documents.Select(d => d.CustomId));
            var message = adapter.GetMessage(sent.MessageId);
            Assert.Equal("box-lyutik@diadoc.local", message.Counterparty.System.BoxId);
            var readAct = adapter.GetDocument(sent.MessageId, sent.Documents[1].DocumentId);
            Assert.Equal(DocumentType.ACT_NONFORM, readAct.DocumentType);
            Assert.Equal("act-7.xml", readAct.FileName);
            Assert.Equal(DocumentStatus.SIGN_REQUIRED, readAct.DocumentStatus);
            Assert.Equal(DocumentDirection.OUTBOUND, readAct.DocumentDirection);
            Assert.Equal(1200.5m, readAct.AdditionalAttributes.SumDoc);
            Assert.Equal(200.08m, readAct.AdditionalAttributes.SumVat);
            Assert.Equal(new DateTime(2026, 3, 15), readAct.AdditionalAttributes.DocumentDate);
            // DeliveryTimestamp is set in UTC at send time, so it has to fall within the last
            // minute.
            Assert.InRange(readAct.DeliveryTimestamp.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(5000m, adapter.GetDocument(sent.MessageId, sent.Documents[2].DocumentId).AdditionalAttributes.SumDoc);
            // Sending a UPD also places an OTHER document in the message, linked to the UPD as its
            // parent.
            Assert.Contains(message.Documents, d => d.DocumentType == DocumentType.OTHER && d.ParentDocumentId == sent.Documents[0].DocumentId);
        }

        [Fact]
        public void RefusesMessagesWithoutDocumentsOrWithUnsupportedTypes()
        {
            Assert.ThrowsAny<Exception>(() => Send());
            Assert.ThrowsAny<Exception>(() => Send(Stand.Doc(DocumentType.RECEIPT, "квитанция", "r")));
            // No Counterparty is set, so the message is refused even though its document is valid.
            Assert.ThrowsAny<Exception>(() => adapter.SendMessage(new Message { Documents = new List<Document> { Stand.Doc(DocumentType.UPD_820, "x") } }));
            // One unsupported document refuses the whole message.
            Assert.ThrowsAny<Exception>(() => Send(Stand.Doc(DocumentType.UPD_820, "<УПД/>", "upd-1"), Stand.Doc(DocumentType.RECEIPT, "квитанция", "r")));
            // No event exists after all four attempts, so none of them sent anything, not even the
            // valid UPD in the mixed message.
            Assert.ThrowsAny<Exception>(() => adapter.GetLastEventId());
        }

        [Fact]
        public async Task FailedShelfUploadIsReported()
        {
            // Built while the Stand is still running, because RecipientCounterparty queries it.
            var message = new Message { Counterparty = RecipientCounterparty(), Documents = new List<Document> { Stand.Doc(DocumentType.UPD_820, "<УПД/>") } };
            // The Stand is disposed before the send, so uploading the file fails.
            await stand.DisposeAsync();

            var error = Assert.ThrowsAny<Exception>(() => adapter.SendMessage(message));
            // ToString includes inner exceptions, so the upload-failure text is found wherever it
            // sits in the exception chain.
            Assert.Contains("Не удалось загрузить файл на полку", error.ToString());
        }

        [Fact]
        public void ReadsContentPrintformAndZip()
        {
            var (messageId, documentId) = SendOne();

            Assert.Equal("<Файл>УПД</Файл>", Stand.Text(adapter.GetDocumentContent(messageId, documentId)));
            // The first call to each of the two methods throws with a RetryAfter entry in its
            // Data.
            foreach (var generate in new Func<MemoryStream>[] { () => adapter.GetPrintform(messageId, documentId), () => adapter.GetEdmZip(messageId, documentId) })
            {
                Assert.True(Assert.ThrowsAny<Exception>(generate).Data.Contains("RetryAfter"));
            }
            // The repeated calls succeed: the print form mentions the document id, and the zip
            // holds the content first and a .sig entry second.
            Assert.Contains(documentId, Stand.Text(adapter.GetPrintform(messageId, documentId)));
            using var zip = new ZipArchive(adapter.GetEdmZip(messageId, documentId));
            Assert.Equal("<Файл>УПД</Файл>", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
            Assert.EndsWith(".sig", zip.Entries[1].Name);
            // An unknown document id inside a real message throws.
            Assert.ThrowsAny<Exception>(() => adapter.GetDocumentContent(messageId, "unknown"));
        }

        [Fact]
        public void AcceptanceSignsTheDocument()
        {
            var (messageId, documentId) = SendOne();
            var recipient = Recipient();

            recipient.SendAcceptance(messageId, documentId, Convert.ToBase64String("подпись"u8.ToArray()));

            // The recipient's acceptance turns the original into PROCESSED.
            Assert.Equal(DocumentStatus.PROCESSED, recipient.GetDocument(messageId, documentId).DocumentStatus);
            // GetMessages with an empty start and a batch of 1 returns the first event, the send.
            // Reading on from that event returns exactly one message, a patch whose single
            // document is OTHER.
            var patch = adapter.GetMessages(adapter.GetMessages("", 1).MessageList[0].EventId, 5).MessageList.Single();
            Assert.Equal(DocumentType.OTHER, patch.Documents.Single().DocumentType);
        }

        [Fact]
        public void XmlWithoutDeclarationIsSentWhole()
        {
            var (messageId, documentId) = SendOne();
            var recipient = Recipient();

            // An XML body with no declaration, sent as the receipt content.
            recipient.SendReceipt(messageId, documentId, Convert.ToBase64String("<Receipt Number=\"7\"/>"u8.ToArray()), Convert.ToBase64String("s"u8.ToArray()));

            var receipt = recipient.GetMessage(messageId).Documents.Single(d => d.DocumentType == DocumentType.RECEIPT);
            // The stored receipt is the XML written out again, so it is compared in that form,
            // with a space before the slash, rather than as the bytes that were sent.
            Assert.Contains("<Receipt Number=\"7\" />", Stand.Text(recipient.GetDocumentContent(messageId, receipt.DocumentId)));
        }

        [Fact]
        public void RejectionWithCertificateSignerChangesStatus()
        {
            var (messageId, documentId) = SendOne();
            var recipient = Recipient();

            // A certificate signer instead of the person signer used elsewhere.
            var rejection = recipient.CreateClarification(messageId, documentId, "Отказ", Stand.WithCertificate(), ClarificationType.REJECTION);
            var xml = Stand.Text(rejection);
            Assert.Contains("SignatureRejection", xml);
            // With the certificate signer, the XML contains A1B2C3D4 and no Position element.
            Assert.Contains("A1B2C3D4", xml);
            Assert.DoesNotContain("<Position", xml);
            recipient.SendClarification(messageId, documentId, Stand.Base64(rejection), Convert.ToBase64String("s"u8.ToArray()), ClarificationType.REJECTION);

            var documents = recipient.GetMessage(messageId).Documents;
            Assert.Contains(documents, d => d.DocumentType == DocumentType.XML_SIGNATURE_REJECTION);
            // Unlike the gateway, this adapter leaves the original as UNKNOWN_STATUS after a
            // rejection.
            Assert.Equal(DocumentStatus.UNKNOWN_STATUS, documents.First(d => d.DocumentId == documentId).DocumentStatus);
        }

        [Fact]
        public void ReceiptAndRevocationWithCertificateCarryIt()
        {
            var (messageId, documentId) = SendOne();

            // Receipt and revocation also contain A1B2C3D4 when built with a certificate signer; a
            // rejection built from the sender side contains its text.
            Assert.Contains("A1B2C3D4", Stand.Text(adapter.CreateReceipt(messageId, documentId, Stand.WithCertificate())));
            Assert.Contains("A1B2C3D4", Stand.Text(adapter.CreateRevocation(messageId, documentId, "Аннулировать", Stand.WithCertificate())));
            Assert.Contains("Отказ", Stand.Text(adapter.CreateClarification(messageId, documentId, "Отказ", Stand.Person(), ClarificationType.REJECTION)));
        }

        [Fact]
        public void CorrectionDocumentGetsItsOwnTitleAndNonFormalNone()
        {
            var ucd = SendOne(DocumentType.UCD_820);
            // A UCD gets the correction-document buyer title, and the title names the document id.
            var title = Stand.Text(Recipient().CreateTitle(ucd.messageId, ucd.documentId, "Согласовано", Stand.Person()));
            Assert.Contains("UniversalCorrectionDocumentBuyerTitle", title);
            Assert.Contains(ucd.documentId, title);

            var nonformal = SendOne(DocumentType.NONFORMALIZED);
            // NONFORMALIZED has no title, and CreateTitle throws here from the sender's side as
            // well.
            Assert.ThrowsAny<Exception>(() => adapter.CreateTitle(nonformal.messageId, nonformal.documentId, "x", Stand.Person()));
        }

        [Fact]
        public void CounterpartiesAllAndByStatus()
        {
            Assert.Equal(3, adapter.GetCounterparties().Count);
            // One ACTIVE counterparty, the recipient, and one REJECTED counterparty with its own
            // box; none has the INVITED_BY_ME status.
            Assert.Equal("7702000002", adapter.GetCounterparties(CounterpartyStatus.ACTIVE).Single().Business.Inn.ToString());
            Assert.Equal("box-romashka-north@diadoc.local", adapter.GetCounterparties(CounterpartyStatus.REJECTED).Single().System.BoxId);
            Assert.Empty(adapter.GetCounterparties(CounterpartyStatus.INVITED_BY_ME));
        }

        [Fact]
        public void CounterpartyAndOrganizationsByInnKpp()
        {
            // The counterparty found by this id carries OrgId org-lyutik, which the department
            // test uses as an organisation id.
            Assert.Equal("org-lyutik", adapter.GetCounterparty("2BM-7702000002-770201001000000000002").System.OrgId);
            Assert.Equal(2, adapter.GetOrganizations("7701000001").Count);
            Assert.Equal(290101001, adapter.GetOrganizations("7701000001", "290101001").Single().Business.Kpp);
            // An organisation without a KPP reports 0 instead of null.
            Assert.Equal(0, adapter.GetOrganizations("500100000003").Single().Business.Kpp);
            // An empty INN and an unknown counterparty id both throw.
            Assert.ThrowsAny<Exception>(() => adapter.GetOrganizations(""));
            Assert.ThrowsAny<Exception>(() => adapter.GetCounterparty("2BM-unknown"));
        }

        [Fact]
        public void DepartmentsOfOwnAndOtherOrganization()
        {
            // The sender's own organisation has two departments, and org-lyutik has none.
            Assert.Equal(2, adapter.GetDepartments().Count);
            Assert.Empty(adapter.GetDepartments("org-lyutik"));
            var store = adapter.GetDepartment("dep-romashka-store");
            Assert.Equal("dep-romashka-sales", store.ParentId);
            // The child department's Kpp is null; it is not taken from the parent.
            Assert.Null(store.Kpp);
            // Here the organisation is given as an org id, not the participant id the gateway
            // takes, and the department is found with its Kpp.
            Assert.Equal(770101002, adapter.GetDepartment("dep-romashka-sales", "org-romashka").Kpp);
            Assert.ThrowsAny<Exception>(() => adapter.GetDepartment("unknown"));
        }
    }
}
