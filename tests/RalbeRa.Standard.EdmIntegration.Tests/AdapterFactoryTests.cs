/*
 * Checks that AdapterFactory can save its options, read them back and hand out EDM adapters.
 * Factory builds a factory straight from in-memory options. The other tests go through
 * SaveOptionsToFile and then the constructor that reads a folder, so each of them saves first and
 * constructs second. Every test gets its own temporary folder, and Dispose deletes it with its
 * contents, so no settings file is left over for the next test.
 */
using RalbeRa.Standard.EdmIntegration.AdapterFactory;
using RalbeRa.Standard.EdmIntegration.Adapters;
using RalbeRa.Standard.EdmIntegration.Interfaces;
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using Xunit;

namespace RalbeRa.Standard.EdmIntegration.Tests
{
    public sealed class AdapterFactoryTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a fresh empty
        /// folder; the missing-file check depends on that.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("edm-factory-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Inside this namespace the bare name AdapterFactory resolves to the imported namespace,
        /// so the class has to be written AdapterFactory.AdapterFactory.
        /// </summary>
        private static AdapterFactory.AdapterFactory Factory(params IEdmAdapterOptions[] options) =>
            new(new AdapterFactoryOptions(options.ToList()));

        [Fact]
        public void SavedOptionsLoadBackAsTheirOwnClasses()
        {
            var diadoc = Stand.DiadocOptions("http://127.0.0.1:1");
            // Set explicitly so that the final check shows this value survives being written to
            // the file and read back.
            diadoc.ReconnectionAttempts = 5;
            var gateway = Stand.DhGatewayOptions("http://127.0.0.1:2");
            var saving = Factory(diadoc, gateway);
            saving.Options.LoggerOptions.DefaultSenderId = "Склад";
            saving.Options.LoggerOptions.TextFilesOptions.WriteLevels = RecordLevels.Error;
            saving.SaveOptionsToFile(folder);

            // IsType below needs the exact subclass, so each entry has to come back as its own
            // options class and in saved order, not as the interface.
            var loaded = new AdapterFactory.AdapterFactory(folder).Options;

            var readDiadoc = Assert.IsType<DiadocAdapterOptions>(loaded.EdmAdapterOptionsList[0]);
            Assert.Equal(("http://127.0.0.1:1", "box-romashka@diadoc.local", "romashka-pass", 5),
                (readDiadoc.ApiUrl, readDiadoc.BoxId, readDiadoc.Password, readDiadoc.ReconnectionAttempts));
            var readGateway = Assert.IsType<DhGatewayAdapterOptions>(loaded.EdmAdapterOptionsList[1]);
            Assert.Equal(("http://127.0.0.1:2", "gw-box-romashka", "2AE-7701000001-770101001"), (readGateway.ApiUrl, readGateway.BoxId, readGateway.EdoParticipantId));
            Assert.Equal("Склад", loaded.LoggerOptions.DefaultSenderId);
            Assert.Equal(RecordLevels.Error, loaded.LoggerOptions.TextFilesOptions.WriteLevels);
        }

        [Fact]
        public async Task FactoryFromFolderInitialisesBothAdapters()
        {
            await using var diadocStand = Stand.Diadoc();
            await using var gatewayStand = Stand.DhGateway();
            // The saved options point at the two running Stands, so the factory rebuilt from the
            // folder reaches them.
            Factory(Stand.DiadocOptions(diadocStand.Url), Stand.DhGatewayOptions(gatewayStand.Url)).SaveOptionsToFile(folder);

            // Declared after the Stands, so it is disposed before them when the test ends.
            using var factory = new AdapterFactory.AdapterFactory(folder);
            factory.InitAdapters();

            Assert.Equal("DIADOC", factory.GetEdmAdapter(EdmAdapters.DIADOC).Options.AdapterName);
            Assert.Equal(3, factory.GetEdmAdapter(EdmAdapters.DIADOC).GetCounterparties().Count);
            Assert.Equal(3, factory.GetEdmAdapter(EdmAdapters.DHGATEWAY).GetCounterparties().Count);
        }

        [Fact]
        public void KindThatIsNotConfiguredGivesTheFactoryError()
        {
            // The name is lowercase, so InitAdapters registers nothing under DIADOC and the lookup
            // throws a message naming that kind.
            var factory = Factory(new DiadocAdapterOptions { AdapterName = "diadoc" });
            factory.InitAdapters();
            var error = Assert.Throws<Exception>(() => factory.GetEdmAdapter(EdmAdapters.DIADOC));
            Assert.Equal("Адаптер DIADOC не проинициализирован", error.Message);
        }

        [Fact]
        public async Task AdapterFromOptionsReplacesTheSameNamedEntry()
        {
            await using var gatewayStand = Stand.DhGateway();
            var factory = Factory(Stand.DhGatewayOptions("http://127.0.0.1:1"), Stand.DiadocOptions("http://127.0.0.1:1"));
            var options = Stand.DhGatewayOptions(gatewayStand.Url);

            // The adapter is built from the new options, and the factory's list holds that very
            // object in place of the old DHGATEWAY entry, so the count stays 2.
            var adapter = factory.GetEdmAdapter(options);

            Assert.Equal(2, adapter.GetCounterparties(DataModel.CounterpartyStatus.ACTIVE).Count);
            Assert.Same(options, factory.Options.EdmAdapterOptionsList.Single(o => o.AdapterName == "DHGATEWAY"));
            Assert.Equal(2, factory.Options.EdmAdapterOptionsList.Count);
            // A name that matches no adapter kind is refused rather than added to the list.
            Assert.Throws<Exception>(() => factory.GetEdmAdapter(new DhGatewayAdapterOptions { AdapterName = "OTHER" }));
        }

        [Fact]
        public void UnknownKindMissingFileAndEmptyFileAreRefused()
        {
            var factory = Factory();
            var unknown = new DhGatewayAdapterOptions { AdapterName = "OTHER" };
            Assert.Contains("OTHER", Assert.Throws<Exception>(() => factory.GetEdmAdapter(unknown)).Message);

            // Nothing has been saved yet, so the folder is empty and the constructor refuses it.
            Assert.Contains("Нет файла настроек", Assert.Throws<Exception>(() => new AdapterFactory.AdapterFactory(folder)).Message);
            // This is the file name the factory reads. An empty file is found but cannot be
            // parsed, so the load fails with the read error instead of the missing-file error.
            File.WriteAllText(Path.Combine(folder, "CommonEdmAdapter_Options.json"), "");
            Assert.Contains("Не удалось прочитать файл настроек", Assert.Throws<Exception>(() => factory.LoadOptionsFromFile(folder)).Message);
        }
    }
}
