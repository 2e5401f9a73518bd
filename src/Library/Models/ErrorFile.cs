namespace Library.Models
{
    public class ErrorFile
    {
        public string filename { get; set; }
        public RecipientIntegrationModel model { get; set; }
    }
}
