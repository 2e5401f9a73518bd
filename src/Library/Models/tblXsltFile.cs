namespace Library.Models
{
    /// <summary>
    /// Row shape that maps only the msgpurpose_id column of tblXsltFile.
    /// </summary>
    public class tblXsltFile
    {
        public int msgpurpose_id { get; set; }
    }
}
