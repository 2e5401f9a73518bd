/*
 * Hosts the outbound adaptor service as a console process. CreateHost builds a WCF ServiceHost
 * from appSettings: a message-secured WSHttpBinding, a custom user-name validator, and a service
 * certificate read from the application folder. Main opens that host and blocks on a shared
 * ManualResetEvent. The event is set by Enter or Ctrl+C, and then the host is closed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using System.Xml;
using TalmeRo.eHub.Common;

namespace TalmeRo.eAdaptorOutboundService
{
    public static class Program
    {
        // The host's part of what IIS does with the .svc: the service at ServiceAddress, callers checked by user name.
        public static ServiceHost CreateHost()
        {
            var settings = ConfigurationManager.AppSettings;
            // Message security protects each SOAP message itself rather than the transport. The
            // unbounded message size and reader quotas let large message batches through without a
            // quota fault.
            var binding = new WSHttpBinding(SecurityMode.Message)
            {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // With no security context session and no negotiation, each call carries its user name
            // token on its own, and the client must already hold the service certificate.
            binding.Security.Message.EstablishSecurityContext = false;
            binding.Security.Message.NegotiateServiceCredential = false;

            var host = new ServiceHost(typeof(eAdaptorOutboundService), new Uri(settings["ServiceAddress"]));
            // An empty relative address puts the endpoint at the ServiceAddress base itself.
            host.AddServiceEndpoint(typeof(IeAdapterStreamedService), binding, "");

            var credentials = new ServiceCredentials();
            credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new eAdaptorUserNamePasswordValidator();
            // CertificateFile is resolved against the application base folder, so a relative name
            // works whatever the working directory. A missing file or wrong password throws here,
            // before Open.
            credentials.ServiceCertificate.Certificate = new X509Certificate2(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["CertificateFile"]), settings["CertificatePassword"]);
            // The default ServiceCredentials is removed first because the behavior collection
            // holds only one item per type and throws on a duplicate Add.
            host.Description.Behaviors.Remove<ServiceCredentials>();
            host.Description.Behaviors.Add(credentials);
            return host;
        }

        static void Main()
        {
            var stop = new ManualResetEvent(false);
            // Setting e.Cancel stops Ctrl+C from ending the process at once, so the host is still
            // closed below.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // The thread is a background thread so it never keeps the process alive. If ReadLine
            // returns null at end of input, the thread just ends and the host keeps running.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();

            using (var host = CreateHost())
            {
                host.Open();
                Console.WriteLine("eAdaptorOutboundService listening at " + host.BaseAddresses[0] + "; press Enter or Ctrl+C to stop.");
                stop.WaitOne();
                // The using block still disposes the host if Open or the wait throws.
                host.Close();
            }
        }
    }
}
