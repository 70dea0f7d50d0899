/*
 * Holds the job tests shared by both adapter kinds; they run through the two sealed subclasses,
 * which supply the Stand, the options, the recipient counterparty and the expected title name.
 * Before each test, InitializeAsync starts the Stand and only then signs the sender in through the
 * factory, because the subclasses build their options from stand.Url. After each test,
 * DisposeAsync disposes the Stand. Send and SendOne address every message to
 * RecipientCounterparty, and Recipient signs the other side in against the same Stand, so both
 * ends of a document flow can be exercised.
 */
using RalbeRa.Standard.EdmIntegration.AdapterFactory;
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.EdmIntegration.Interfaces;
using Xunit;

namespace RalbeRa.Standard.EdmIntegration.Tests
{
    /// <summary>
    /// Jobs that both adapters do alike, each against its own stand-in started for the test.
    /// </summary>
    public abstract class AdapterJobTests : IAsyncLifetime
    {
        protected Stand stand;
        /// <summary>
        /// The sender's adapter, already signed in when each test begins.
        /// </summary>
        protected AbstractEdmAdapter adapter;

        protected abstract Stand Start();
        protected abstract EdmAdapters Kind { get; }
        /// <summary>
        /// A null password means the subclass's correct one; SignsInAndRenewsToken passes a wrong
        /// one to check that sign-in fails.
        /// </summary>
        protected abstract IEdmAdapterOptions SenderOptions(string password = null);
        protected abstract IEdmAdapterOptions RecipientOptions();
        protected abstract Counterparty RecipientCounterparty();
        protected abstract string BuyerTitleName { get; }

        public Task InitializeAsync()
        {
            stand = Start();
            adapter = Stand.FromFactory(SenderOptions(), Kind);
            return Task.CompletedTask;
        }

        public async Task DisposeAsync() => await stand.DisposeAsync();

        protected AbstractEdmAdapter Recipient() => Stand.FromFactory(RecipientOptions(), Kind);

        /// <summary>
        /// Called with no documents, this builds a message with an empty list, which the refusal
        /// tests rely on.
        /// </summary>
        protected MessageSendingResponse Send(params Document[] documents) => adapter.SendMessage(new Message
        {
            Counterparty = RecipientCounterparty(),
            Documents = documents.ToList()
        });

        /// <summary>
        /// Sends one document with fixed content and custom id upd-1; the content tests later
        /// compare against exactly this text.
        /// </summary>
        protected (string messageId, string documentId) SendOne(DocumentType type = DocumentType.UPD_820)
        {
            var sent = Send(Stand.Doc(type, "<Файл>УПД</Файл>", "upd-1"));
            return (sent.MessageId, sent.Documents.Single().DocumentId);
        }

        [Fact]
        public void SignsInAndRenewsToken()
        {
            // The sign-in in InitializeAsync already stored a token, so the renewed one has to
            // differ from it.
            var first = adapter.AuthToken;
            var token = adapter.GetAuthToken();
            Assert.False(string.IsNullOrEmpty(token));
            Assert.NotEqual(first, token);
            Assert.True(adapter.InitCore());
            // A wrong password makes FromFactory itself throw, with Unauthorized in the message.
            var error = Assert.ThrowsAny<Exception>(() => Stand.FromFactory(SenderOptions("wrong"), Kind));
            Assert.Contains("Unauthorized", error.Message);
        }

        [Fact]
        public void ReceiptClarificationRevocationAndTitleAreGeneratedAndSent()
        {
            var (messageId, documentId) = SendOne();
            var recipient = Recipient();
            // Fixed bytes in base64, passed wherever a detached signature is required.
            string signature = Convert.ToBase64String("подпись"u8.ToArray());

            var receipt = recipient.CreateReceipt(messageId, documentId, Stand.Person());
            Assert.Contains("Иванов", Stand.Text(receipt));
            recipient.SendReceipt(messageId, documentId, Stand.Base64(receipt), signature);

            var correction = recipient.CreateClarification(messageId, documentId, "Неверная сумма", Stand.Person());
            Assert.Contains("Неверная сумма", Stand.Text(correction));
            recipient.SendClarification(messageId, documentId, Stand.Base64(correction), signature);

            // The revocation comes from the sender side; the receipt, clarification and title come
            // from the recipient.
            var revocation = adapter.CreateRevocation(messageId, documentId, "Ошибка в документе", Stand.Person());
            Assert.Contains("Ошибка в документе", Stand.Text(revocation));
            adapter.SendRevocation(messageId, documentId, Stand.Base64(revocation), signature);

            var title = recipient.CreateTitle(messageId, documentId, "Товар принят", Stand.Person());
            Assert.Contains(BuyerTitleName, Stand.Text(title));
            Assert.Contains("Товар принят", Stand.Text(title));
            recipient.SendTitle(messageId, documentId, Stand.Base64(title), signature);

            // Read back from the sender's side. Every generated document has to point to the
            // original through ParentDocumentId, and the original has to end as PROCESSED.
            var documents = adapter.GetMessage(messageId).Documents;
            foreach (var type in new[] { DocumentType.RECEIPT, DocumentType.CORRECTION_REQUEST, DocumentType.REVOCATION_REQUEST, DocumentType.UPD_820_BUYER_TITLE })
            {
                Assert.Contains(documents, d => d.DocumentType == type && d.ParentDocumentId == documentId);
            }
            Assert.Equal(DocumentStatus.PROCESSED, documents.First(d => d.DocumentId == documentId).DocumentStatus);
        }

        [Fact]
        public void EditPacketJoinsMessagesIntoOnePacket()
        {
            var first = SendOne();
            var second = SendOne(DocumentType.NONFORMALIZED);
            // Before any edit, a message forms a packet on its own.
            Assert.Equal(new[] { first.messageId }, adapter.GetPacket(first.messageId));

            adapter.EditPacket(new EditPacketRequest
            {
                MessageId = first.messageId,
                DocumentId = first.documentId,
                AddDocuments = { new DocumentEditPacketRequest { MessageId = second.messageId, DocumentId = second.documentId } }
            });

            // Asking through the second message returns both ids, so either member gives the whole
            // packet.
            Assert.Equal(new HashSet<string> { first.messageId, second.messageId }, adapter.GetPacket(second.messageId));
        }
    }
}
