/*
 * One row of export history, holding the model's name, size, date, status text, key and a colour
 * string.
 */
namespace BelroVio.Model
{
    /// <summary>
    /// 导出记录的一行。
    /// </summary>
    public class ExportLog
    {
        public string ModelName { get; set; }
        public string ModelSize { get; set; }
        public string ModelDate { get; set; }
        public string Status { get; set; }
        public string ModelKey;
        public string Color;

        /// <summary>
        /// timestamp is stored as ModelDate and statusText as Status, so argument order does not
        /// follow property order.
        /// </summary>
        public ExportLog(string modelName, string modelSize, string modelKey, string timestamp, string statusText, string colorHex)
        {
            ModelName = modelName;
            ModelSize = modelSize;
            ModelKey = modelKey;
            ModelDate = timestamp;
            Status = statusText;
            Color = colorHex;
        }
    }
}
