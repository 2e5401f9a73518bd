// Stand-in for the procedure DLLs that the service loads from AppPath by reflection (tblProcedure: dllFile,
// className, procedureName). The real procedures are outside code; this one delivers the file into the folder
// named by the message purpose's first send.
using Library.Models;
using Serilog.Core;
using System.IO;

namespace SampleProcedure
{
    public static class FileDelivery
    {
        public static (bool, string) Deliver(string file, Logger log, RecipientIntegrationModel model)
        {
            if (model.sends == null || model.sends.Count == 0)
                return (false, "No send configured for " + Path.GetFileName(file));

            var folder = model.sends[0].uri;
            if (!Directory.Exists(folder))
                return (false, "Destination folder not found: " + folder);

            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            log.Information("Delivered " + file + " to " + folder);
            return (true, "Delivered to " + folder);
        }
    }
}
