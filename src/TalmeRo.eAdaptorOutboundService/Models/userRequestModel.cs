/*
 * Holds a folder address with FTP credentials as plain string properties.
 */
namespace TalmeRo.eAdaptorOutboundService.Models
{
    public class userRequestModel
    {
        public string FolderAddress { get; set; }
        public string ftpUsername { get; set; }
        public string ftppassword { get; set; }

    }
}
