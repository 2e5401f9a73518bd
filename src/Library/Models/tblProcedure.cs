namespace Library.Models
{
    /// <summary>
    /// Row of tblProcedure: a DLL file, class name and method name.
    /// </summary>
    public class tblProcedure
    {
        public int Id { get; set; }
        public string dllFile { get; set; }
        public string className { get; set; }
        public string procedureName { get; set; }
    }
}
