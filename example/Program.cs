// The library's example: the factory reads CommonEdmAdapter_Options.json beside the program, and
// for each adapter the program prints its counterparties, sends one message to the first of them
// and prints that message as GetMessage reads it back.
using RalbeRa.Standard.EdmIntegration.AdapterFactory;
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.SimLogger;

using var factory = new AdapterFactory(AppContext.BaseDirectory);
factory.InitAdapters();

foreach (var kind in new[] { EdmAdapters.DIADOC, EdmAdapters.DHGATEWAY })
{
    var adapter = factory.GetEdmAdapter(kind);
    adapter.SimLogger = new Logger(factory.Options.LoggerOptions);
    Console.WriteLine($"== {kind}");

    var counterparties = adapter.GetCounterparties();
    foreach (var c in counterparties)
    {
        Console.WriteLine($"  {c.CounterpartyStatus,-14} {c.Business.ShortName} ИНН {c.Business.Inn} ящик {c.System.BoxId}");
    }

    var sent = adapter.SendMessage(new Message
    {
        Counterparty = counterparties[0],
        Documents = new List<Document>
        {
            new()
            {
                DocumentType = DocumentType.NONFORMALIZED,
                FileName = "letter.txt",
                CustomId = "example-1",
                Content = "Добрый день! Направляем документ."u8.ToArray(),
                DocumentStatus = DocumentStatus.SIGN_REQUIRED,
                AdditionalAttributes = new AdditionalAttributes { DocumentNumber = "1", DocumentDate = DateTime.Today }
            }
        }
    });

    var message = adapter.GetMessage(sent.MessageId);
    Console.WriteLine($"  message {message.MessageId} to {message.Counterparty.Business.ShortName}");
    foreach (var d in message.Documents)
    {
        Console.WriteLine($"    {d.DocumentType} {d.DocumentId} {d.DocumentDirection} {d.DocumentStatus} {d.FileName} №{d.AdditionalAttributes?.DocumentNumber}");
    }
}
