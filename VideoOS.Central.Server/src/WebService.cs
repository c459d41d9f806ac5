/*
 * Hosts the map command service over WCF. The constructor builds a ServiceHost around one
 * MapCommand object, bound with basic HTTP on port 22331 under the machine's name, and Open and
 * Close start and stop it. The visual element manager and a new token validator are handed to that
 * command object.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using VideoOS.Central.Server.Managers;

namespace VideoOS.Central.Server
{
    public class WebService
    {
        private readonly IVisualElementManager _visualElementManager;
        private ITokenValidation _tokenValidation;
        private ServiceHost _mapServiceHost;

        /// <summary>
        /// This value is used for every message and reader quota, including nesting depth, so
        /// messages of up to 500,000,000 bytes are accepted.
        /// </summary>
        private readonly int MESSAGE_BUFFER_SIZE = 500000000;

        public WebService(IVisualElementManager visualElementManager)
        {
            _visualElementManager = visualElementManager;
            _tokenValidation = new TokenValidation();
            MapCommand commands = new MapCommand(_visualElementManager, _tokenValidation);
            Uri baseAddress = new Uri("http://" + System.Environment.MachineName + ":22331/Central/MapService");
            // Hosting a ready-made instance makes every call use the same MapCommand object. WCF
            // requires such a service class to run in single-instance mode, or opening fails.
            _mapServiceHost = new ServiceHost(commands, new Uri[] { baseAddress });
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = MESSAGE_BUFFER_SIZE;
            binding.MaxBufferSize = MESSAGE_BUFFER_SIZE;
            binding.MaxBufferPoolSize = MESSAGE_BUFFER_SIZE;
            binding.ReaderQuotas.MaxArrayLength = MESSAGE_BUFFER_SIZE;
            binding.ReaderQuotas.MaxBytesPerRead = MESSAGE_BUFFER_SIZE;
            binding.ReaderQuotas.MaxNameTableCharCount = MESSAGE_BUFFER_SIZE;
            binding.ReaderQuotas.MaxDepth = MESSAGE_BUFFER_SIZE;
            binding.ReaderQuotas.MaxStringContentLength = MESSAGE_BUFFER_SIZE;
            _mapServiceHost.AddServiceEndpoint(typeof(IMapCommand), binding, baseAddress);
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            // Publishes the service metadata through HTTP GET at the base address.
            smb.HttpGetEnabled = true;
            _mapServiceHost.Description.Behaviors.Add(smb);
        }

        public void Open()
        {
            _mapServiceHost.Open();
        }

        /// <summary>
        /// A closed ServiceHost cannot be opened again, so restarting needs a new WebService.
        /// </summary>
        public void Close()
        {
            _mapServiceHost.Close();
        }
    }
}
