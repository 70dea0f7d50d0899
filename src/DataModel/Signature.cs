namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Подпись
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// Вложение
        /// </summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName { get; set; }
    }
}
