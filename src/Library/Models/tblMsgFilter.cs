namespace Library.Models
{
    /// <summary>
    /// Row of tblMsgFilter; the tests seed one with msgpurpose_id -1.
    /// </summary>
    public class tblMsgFilter
    {
        public int id { get; set; }
        public int msgpurpose_id { get; set; }
        public string recipient_id { get; set; }
        public int status { get; set; }
    }
}
