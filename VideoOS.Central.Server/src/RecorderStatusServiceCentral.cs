/*
 * Wraps the status service of one recorder, obtained from a CommandService, and passes the
 * service's current login token on every call. When a call fails with a token-invalid or
 * missing-token message, it logs in again with the stored server guid and retries once. The retry
 * is not guarded, so a second failure reaches the caller, and any other error is rethrown at once.
 * StopStatusSession differs: it swallows every failure.
 */
using System;
using VideoOS.Common.CommandApi;

using VideoOS.Common.Proxy.Recorder.Status;

namespace VideoOS.Central.Server
{
    public class RecorderStatusServiceCentral
    {
        public CommandService scs;
        public RecorderStatusService rss;
        Guid instanceId = Guid.Empty;

        /// <summary>
        /// serverGuid is the id passed to Login whenever the token has to be renewed.
        /// </summary>
        public RecorderStatusServiceCentral(CommandService cmdService, Guid recorderId, Guid serverGuid)
        {
            rss = cmdService.GetRecorderStatusService(recorderId);
            instanceId = serverGuid;
            this.scs = cmdService;
        }

        /// <summary>
        /// True when a proxy was obtained; this says nothing about whether the login token is still
        /// valid.
        /// </summary>
        internal bool Connected
        {
            get
            {
                return rss != null;
            }
        }

        /// <summary>
        /// Compares exact message texts; any other wording is rethrown to the caller.
        /// </summary>
        void CheckTokenRefreshOrRethrowException(Exception e)
        {
            if (e.Message == "Token invalid" || e.Message == "No token supplied")
                scs.Login(instanceId);
            else
                throw e;
        }

        public Guid StartStatusSession()
        {
            try
            {
                return rss.StartStatusSession(scs.LoginToken);
            }
            catch (Exception e)
            {
                CheckTokenRefreshOrRethrowException(e);
                // The retry reads scs.LoginToken again after Login rather than reusing the token
                // that failed.
                return rss.StartStatusSession(scs.LoginToken);
            }
        }

        public void StopStatusSession(Guid sessionId)
        {
            try
            {
                rss.StopStatusSession(scs.LoginToken, sessionId);
            }
            catch (Exception)
            {
                // No need to renew token if a stop is invalid (fails). The session will time out on the recording server anyway.
            }
        }

        public void SubscribeDeviceStatus(Guid sessionId, Guid[] ids)
        {
            try
            {
                rss.SubscribeDeviceStatus(scs.LoginToken, sessionId, ids);
            }
            catch (Exception e)
            {
                CheckTokenRefreshOrRethrowException(e);
                rss.SubscribeDeviceStatus(scs.LoginToken, sessionId, ids);
            }
        }

        public void SubscribeEventStatus(Guid sessionId, Guid[] ids)
        {
            try
            {
                rss.SubscribeEventStatus(scs.LoginToken, sessionId, ids);
            }
            catch (Exception e)
            {
                CheckTokenRefreshOrRethrowException(e);
                rss.SubscribeEventStatus(scs.LoginToken, sessionId, ids);
            }
        }

        public void SubscribeConfigurationStatus(Guid sessionId, bool subscribe)
        {
            try
            {
                rss.SubscribeConfigurationStatus(scs.LoginToken, sessionId, subscribe);
            }
            catch (Exception e)
            {
                CheckTokenRefreshOrRethrowException(e);
                rss.SubscribeConfigurationStatus(scs.LoginToken, sessionId, subscribe);
            }
        }

        /// <summary>
        /// After a token renewal the wait can reach two timeouts plus the login time.
        /// </summary>
        public StatusBase[] GetStatus(Guid sessionId, int millisecondsTimeout)
        {
            try
            {
                return rss.GetStatus(scs.LoginToken, sessionId, millisecondsTimeout);
            }
            catch (Exception e)
            {
                CheckTokenRefreshOrRethrowException(e);
                return rss.GetStatus(scs.LoginToken, sessionId, millisecondsTimeout);
            }
        }
    }
}
