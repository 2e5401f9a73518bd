namespace Library.Models
{
    /// <summary>
    /// Row shape that maps only a message purpose id column.
    /// </summary>
    public class tblRecipientCountMsg
    {
        public int msgpurposeid { get; set; }
    }
}
