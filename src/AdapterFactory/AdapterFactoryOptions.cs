/*
 * Holds the factory settings, which are the list of adapter options and the logger options, and
 * moves them to and from the JSON file CommonEdmAdapter_Options.json in a given folder or, by
 * default, in the application base directory. LoadFromFile clears the adapter list and fills this
 * instance from the file, while SaveToFile writes the public properties under a lock shared by the
 * whole process. Each method records an action and a step before every stage, so a failure is
 * rethrown with a message naming the stage that failed. AdapterFactory reads and replaces entries
 * in EdmAdapterOptionsList and calls both methods through its own wrappers.
 */
using RalbeRa.Standard.EdmIntegration.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace RalbeRa.Standard.EdmIntegration.AdapterFactory
{
    /// <summary>
    /// Настройки фабрики адаптеров
    /// </summary>
    public class AdapterFactoryOptions
    {
        /// <summary>
        /// Prefix of every wrapped error message, set at the start of each load or save; step is
        /// changed before each stage so the prefix shows where it failed.
        /// </summary>
        private string action = string.Empty;
        private string step = string.Empty;

        /// <summary>
        /// Used only by SaveToFile; LoadFromFile passes no settings to PopulateObject.
        /// </summary>
        private readonly JsonSerializerSettings jss = new()
        {
            DateFormatString = "yyyy-MM-dd",
            Formatting = Formatting.Indented,
        };

        /// <summary>
        /// Overwritten by every load and save with the folder in use, so it holds the last folder
        /// touched.
        /// </summary>
        private string _filePath = AppContext.BaseDirectory;
        /// <summary>
        /// Fixed file name, joined to the folder in both methods.
        /// </summary>
        private string _fileName = "CommonEdmAdapter_Options.json";

        /// <summary>
        /// One lock for every instance, so two saves never write the file at once.
        /// </summary>
        private static readonly object locker = new();

        /// <summary>
        /// Список настроек адаптеров ЭДО
        /// </summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<IEdmAdapterOptions> EdmAdapterOptionsList { get; set; } = new List<IEdmAdapterOptions>();

        /// <summary>
        /// Настройки логгера
        /// </summary>
        public SimLoggerInterfaces.Settings.LoggerOptions LoggerOptions { get; set; } = new SimLoggerInterfaces.Settings.LoggerOptions()
        {
            DefaultSenderId = "CommonEdmAdapter",
            TextFilesOptions = new SimLoggerInterfaces.Settings.TextFilesOptions
            {
                Enabled = true,
                WriteLevels = SimLoggerInterfaces.Records.RecordLevels.MaxLevel,
                InternalExceptionsDisplay = SimLoggerInterfaces.Settings.ExceptionsDisplayTypes.OnlyLevel,
                LogsDirectoryAbsolutePath = Path.Combine(AppContext.BaseDirectory, "logs"),
                WriteToCommonFile = true,
                WriteToSeparateFilesByLevel = true,
                MaxLogFileMbSize = 10
            },
            ConsoleLogOptions = new SimLoggerInterfaces.Settings.ConsoleLogOptions
            {
                Enabled = false,
            },
            OtherContainersDirectory = "",
            OtherContainersOptions = null,
        };

        /// <summary>
        /// Public get-only property, so Json.NET writes it into the saved file; on load it has no
        /// setter and keeps its own value.
        /// </summary>
        public string FileName => _fileName;

        /// <summary>
        /// Конструктор без настроек
        /// </summary>
        public AdapterFactoryOptions()
        {
        }

        /// <summary>
        /// Конструктор с папкой настроек
        /// </summary>
        /// <param name="optionsFolderPath"></param>
        public AdapterFactoryOptions(string optionsFolderPath)
        {
            // Throws a wrapped exception when the file is missing or empty, so this constructor
            // fails rather than falling back to defaults.
            LoadFromFile(optionsFolderPath);
        }

        /// <summary>
        /// Конструктор с настройками
        /// </summary>
        /// <param name="edmAdapterOptions"></param>
        public AdapterFactoryOptions(List<IEdmAdapterOptions> edmAdapterOptions)
        {
            // The caller's list object itself is kept, so later changes made through either
            // reference are seen by both.
            EdmAdapterOptionsList = edmAdapterOptions;
        }


        /// <summary>
        /// Получить настройки фабрики из файла
        /// </summary>
        /// <param name="fileOptionsPath">папка файла</param>
        public void LoadFromFile(string fileOptionsPath = "")
        {
            action = $"Загрузка настроек {FileName}";
            // Null or empty input selects the base directory, so a save and a load with no
            // argument use the same file.
            _filePath = string.IsNullOrEmpty(fileOptionsPath) ? AppContext.BaseDirectory : fileOptionsPath;

            string fileFullName = Path.Combine(_filePath, _fileName);
            try
            {
                step = "Проверка доступности файла";
                // A missing file is not treated as empty settings: the else branch throws, and the
                // catch wraps it.
                if (File.Exists(fileFullName))
                {
                    step = "Чтение файла настроек";

                    // fs is never read from; while it is open, other handles may only read the
                    // file, and the read below still succeeds because it also asks only for read
                    // access.
                    using var fs = new FileStream(fileFullName, FileMode.Open, FileAccess.Read, FileShare.Read);

                    step = "Чтение настроек";
                    var jOptions = File.ReadAllText(fileFullName);

                    // An empty file is rejected here before PopulateObject is reached.
                    if (string.IsNullOrEmpty(jOptions))
                    {
                        throw new Exception("Не удалось прочитать файл настроек");
                    }

                    step = "Маппинг сохранённых настроек на текущий экземпляр";
                    // PopulateObject sets only the properties present in the JSON, and absent ones
                    // keep their current values. The adapter list is taken from the file alone.
                    EdmAdapterOptionsList = new List<IEdmAdapterOptions>();
                    // The ItemTypeNameHandling on EdmAdapterOptionsList makes each saved item's
                    // type name choose the concrete class created behind IEdmAdapterOptions.
                    JsonConvert.PopulateObject(jOptions, this);
                }
                else
                {
                    // Thrown while step still holds the check stage, so a missing file reads as:
                    // Загрузка настроек CommonEdmAdapter_Options.json -> Проверка доступности
                    // файла -> Ошибка: Нет файла настроек.
                    throw new Exception("Нет файла настроек");
                }
            }
            catch (Exception xc)
            {
                // The original exception is kept as InnerException, and its own inner message is
                // added to the text when there is one.
                throw new Exception($"{action} -> {step} -> " + $"Ошибка: {xc.Message}; Внутренняя ошибка: {xc.InnerException?.Message};", xc);
            }
        }

        /// <summary>
        /// Сохранить настройки фабрики в файл
        /// </summary>
        /// <param name="fileOptionsPath">папка файла</param>
        public void SaveToFile(string fileOptionsPath = "")
        {
            action = $"Сохранение настроек {FileName}";
            _filePath = string.IsNullOrEmpty(fileOptionsPath) ? AppContext.BaseDirectory : fileOptionsPath;
            string fileFullName = Path.Combine(_filePath, _fileName);

            step = "Блокировка";
            // LoadFromFile takes no lock, so a load can run while a save is writing.
            lock (locker)
            {
                try
                {
                    step = "Сериализация";
                    // Writes the public properties, namely the adapter list, LoggerOptions and
                    // FileName; private fields are not written, and dates use yyyy-MM-dd.
                    var jOptions = JsonConvert.SerializeObject(this, jss);

                    step = "Запись";
                    // Creates the file or overwrites it whole; a folder that does not exist fails
                    // here and is wrapped below.
                    File.WriteAllText(fileFullName, jOptions);
                }
                catch (Exception xc)
                {
                    throw new Exception($"{action} -> {step} -> " + $"Ошибка: {xc.Message}; Внутренняя ошибка: {xc.InnerException?.Message};", xc);
                }
            }
        }
    }
}
