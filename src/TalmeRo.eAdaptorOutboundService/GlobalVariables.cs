/*
 * Process-wide static state: settings, paths, mail recipients, failed files and an error text. Any
 * code in the service can read or replace these values.
 */
using Library;
using Library.Models;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace TalmeRo.eAdaptorOutboundService
{
    public static class GlobalVariables
    {
        public static NameValueCollection appsettings { get; set; }
        public static string Errorlogfile { get; set; }
        public static bool EnableFileDeletion { get; set; }
        public static string AppPath { get; set; }
        public static List<string> Emails { get; set; }
        public static List<ErrorFile> ErrorFiles { get; set; }
        public static string msgerror { get; set; }
        public static bool Enable_Email_Monitoring
        {
            // Reads the setting on every access, so appsettings must be assigned before the first
            // read.
            get { return appsettings["Enable_Email_Monitoring"].ToSafeBoolean(); }
        }
    }
}
