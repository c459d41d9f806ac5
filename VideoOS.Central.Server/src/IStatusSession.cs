/*
 * Internal contract for one status session with a remote site. Connect ties it to a host
 * configuration, a packet queue and a command service, and the session then serves image, event
 * and output requests.
 */
using System;
using System.Collections;
using VideoOS.Central.Shared.Command;
using VideoOS.Common.CommandApi;
using VideoOS.Common.CommandApi.CommandDataContracts;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Session command send from site to VisualClientServer
    /// </summary>
    internal interface IStatusSession
    {
        bool Connect(ConfigHost ch, XQueue packetQueue, CommandService scs, StatusSessionServer sss);

        XQueue Queue();

        void ActivateEvent(Guid eventId);

        /// <summary>
        /// Returns image bytes for a camera at a tick time and hands back header entries through
        /// the out ArrayList.
        /// </summary>
        byte[] GetImage(Guid cameraGuid, long ticks, out ArrayList headers);

        void ActivateOutput(Guid eventId);

        bool Connected { get; }

        CommandService GetSCS();

        string GetDomainUser();

        string GetPassword();
    }
}
