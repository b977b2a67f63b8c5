using System.Collections;
namespace TaxIM.Bean
{
    /// <summary>
    /// Plain company record. Every field is null until it is set, and qyjsgnid is an untyped
    /// ArrayList.
    /// </summary>
    public class QyItem
    {
        public string qyjs { get; set; }
        public string qysh { get; set; }
        public string glm { get; set; }
        public string qymc { get; set; }
        public string qyid { get; set; }
        public string qydh { get; set; }
        public string qycz { get; set; }
        public string ssfj { get; set; }
        public ArrayList qyjsgnid { get; set; }
        public string lxr { get; set; }
        public string addr { get; set; }
        public string caxlh { get; set; }
        public string uuid { get; set; }
        public QyItem()
        {
        }

    }
}
