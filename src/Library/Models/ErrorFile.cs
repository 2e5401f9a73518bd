namespace Library.Models
{
    public class ErrorFile
    {
        public string filename { get; set; }
        public RecipientIntegrationModel model { get; set; }

        // One error per file, however many passes find it failing.
        public override bool Equals(object obj)
        {
            // Only the file name counts. The model is ignored, and names compare case-sensitively.
            return obj is ErrorFile other && other.filename == filename;
        }

        public override int GetHashCode()
        {
            // A null filename hashes like an empty one, so two nulls stay equal.
            return (filename ?? "").GetHashCode();
        }
    }
}
