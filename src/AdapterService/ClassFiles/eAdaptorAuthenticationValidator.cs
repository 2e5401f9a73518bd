/*
 * Checks WCF client credentials against the ServiceUserName and ServicePassword app settings,
 * rejecting any mismatch with a fault.
 */
using System.Configuration;
using System.IdentityModel.Selectors;
using System.ServiceModel;

namespace TalmeRo.eAdaptorOutboundService
{
    public class eAdaptorUserNamePasswordValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            if (!ValidatePassword(userName, password)) { throw new FaultException("ClientID or Password invalid."); }
        }
        private bool ValidatePassword(string userName, string password)
        {
            // Both values must match exactly, with case-sensitive string equality, and both
            // settings are reread on every call.
            return userName == ConfigurationManager.AppSettings["ServiceUserName"] && password == ConfigurationManager.AppSettings["ServicePassword"];
        }
    }
}
