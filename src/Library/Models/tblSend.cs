namespace Library.Models
{
    /// <summary>
    /// Row of tblSend: a target uri and enterprise id for a message purpose.
    /// </summary>
    public class tblSend
    {
        public int id { get; set; }
        public int msgpurpose_id { get; set; }
        public string uri { get; set; }
        public string enterprise_id { get; set; }
    }
}
