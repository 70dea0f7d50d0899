using System;
using System.Collections.Generic;
using System.Linq;
using RalbeRa.Standard.EdmIntegration.Adapters;
using RalbeRa.Standard.EdmIntegration.Interfaces;

namespace RalbeRa.Standard.EdmIntegration.AdapterFactory
{
    /// <summary>
    /// Фабрика адаптеров
    /// </summary>
    public class AdapterFactory : IDisposable
    {
        /// <summary>
        /// The adapter last returned by either GetEdmAdapter overload. Dispose disposes it along
        /// with the list.
        /// </summary>
        private AbstractEdmAdapter? edmAdapter;
        /// <summary>
        /// Filled by InitAdapters and searched by name in GetEdmAdapter(EdmAdapters).
        /// </summary>
        private readonly List<AbstractEdmAdapter> edmAdapterList = new();
        private AdapterFactoryOptions options = new();

        /// <summary>
        /// Настройки фабрики адаптеров
        /// </summary>
        public AdapterFactoryOptions Options => options ??
            throw new Exception("Настройки не инициализированы. Null");

        /// <summary>
        /// Конструктор без настроек
        /// </summary>
        public AdapterFactory()
        {
        }

        /// <summary>
        /// Конструктор с папкой настроек
        /// </summary>
        /// <param name="optionsFolderPath"></param>
        public AdapterFactory(string optionsFolderPath)
        {
            // Loads through Options, so the default AdapterFactoryOptions receives the file's
            // values. A missing or empty file throws.
            Options.LoadFromFile(optionsFolderPath);
        }

        /// <summary>
        /// Конструктор с настройками
        /// </summary>
        /// <param name="factoryOptions"></param>
        public AdapterFactory(AdapterFactoryOptions factoryOptions)
        {
            // A null argument is stored as is, and Options then throws on first use.
            options = factoryOptions;
        }

        /// <summary>
        /// Инициализация адаптеров в соответствии с настройками
        /// </summary>
        public void InitAdapters()
        {
            // Names are compared exactly, case included, with "DIADOC" and "DHGATEWAY". Any other
            // name adds no adapter.
            foreach (IEdmAdapterOptions item in Options.EdmAdapterOptionsList)
            {
                if (item.AdapterName == "DIADOC")
                {
                    edmAdapterList.Add(new DiadocAdapter(item));
                }

                if (item.AdapterName == "DHGATEWAY")
                {
                    edmAdapterList.Add(new DhGatewayAdapter(item));
                }
            }
        }

        /// <summary>
        /// Получить адаптер по типу адаптера
        /// </summary>
        /// <param name="edmAdapterKind">Тип адаптера</param>
        /// <returns></returns>
        public AbstractEdmAdapter GetEdmAdapter(EdmAdapters edmAdapterKind)
        {
            // The enum member name must equal AdapterName, e.g. EdmAdapters.DHGATEWAY looks for
            // "DHGATEWAY". The first match wins, and no match throws.
            string adapterName = Enum.GetName(typeof(EdmAdapters), edmAdapterKind);
            edmAdapter = edmAdapterList.FirstOrDefault(a => a.Options.AdapterName == adapterName);
            return edmAdapter ?? throw new Exception($"Адаптер {adapterName} не проинициализирован");
        }

        /// <summary>
        /// Получить адаптер из настроек и занести его в настройки фабрики
        /// </summary>
        /// <param name="options">Настройки адаптера</param>
        /// <returns>Адаптер</returns>
        public AbstractEdmAdapter GetEdmAdapter(IEdmAdapterOptions options)
        {
            // A new adapter is built on every call. Adapters in the list from InitAdapters are not
            // reused, and an adapter from an earlier call is not returned for an unknown name.
            edmAdapter = null;
            if (options.AdapterName == "DIADOC")
            {
                edmAdapter = new DiadocAdapter(options);
            }

            if (options.AdapterName == "DHGATEWAY")
            {
                edmAdapter = new DhGatewayAdapter(options);
            }

            //заменяем настройки адаптера с тем же названием в коллекции настроек фабрики
            if (Options.EdmAdapterOptionsList.Any(o => o.AdapterName == options.AdapterName))
            {
                IEdmAdapterOptions option = Options.EdmAdapterOptionsList.First(o =>
                    o.AdapterName == options.AdapterName);
                // Only the first entry with this name is removed. Further entries with the same
                // name stay in the list.
                Options.EdmAdapterOptionsList.Remove(option);
            }

            // The options are added before the check below, so the entry stays in the factory
            // settings even when that check throws.
            Options.EdmAdapterOptionsList.Add(options);

            return edmAdapter ??
                throw new Exception($"Адаптер не инициализирован. Название адаптера: {options.AdapterName}");
        }

        /// <summary>
        /// Сохранить настройки фабрики в файл
        /// </summary>
        /// <param name="optionsFolderPath">папка файла</param>
        public void SaveOptionsToFile(string optionsFolderPath = "")
        {
            // An empty path means AppContext.BaseDirectory.
            Options.SaveToFile(optionsFolderPath);
        }

        /// <summary>
        /// Получить настройки фабрики из файла
        /// </summary>
        /// <param name="optionsFolderPath">папка файла</param>
        public void LoadOptionsFromFile(string optionsFolderPath = "")
        {
            Options.LoadFromFile(optionsFolderPath);
        }

        /// <summary>
        /// Disposes the last returned adapter and every adapter built by InitAdapters.
        /// </summary>
        public void Dispose()
        {
            edmAdapter?.Dispose();
            foreach (AbstractEdmAdapter? item in edmAdapterList)
            {
                item.Dispose();
            }
        }
    }
}
