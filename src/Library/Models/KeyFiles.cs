/*
 * Holds a recipient's identifying strings, data-provider fields and one boolean flag; it carries
 * settable properties and no logic.
 */
namespace Library.Models
{
    public class KeyFiles
    {
        public string recipientid { get; set; }
        public string entrerpriseid { get; set; }
        public string companycode { get; set; }
        public string serverid { get; set; }
        public bool isLogixBoard { get; set; }
        public string DataProvider { get; set; }
        public string DataSource { get; set; }
    }
}
