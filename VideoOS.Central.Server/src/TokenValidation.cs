using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Web;
using System.Net;
using System.Xml;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Implementation of a mechanism to check for a token validity.
    /// </summary>
    /// <remarks>
    /// A good token is cached for some time since there is a fair amount of work to determine if a token is valid.
    /// </remarks>
    public class TokenValidation : ITokenValidation
    {
        /// <summary>
        /// cache of tokens already checked.
        /// </summary>
        protected Dictionary<string, IToken> _tokenCache;
        /// <summary>
        /// A cache cleanup timer, we do not want to keep too many unused tokens for too long.
        /// </summary>
        protected System.Timers.Timer _cacheCleanupTimer;
        /// <summary>
        /// Used in cache cleanup only. (Must not block cleanup task).
        /// </summary>
        protected int _syncPoint;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TokenValidation()
        {
            _syncPoint = 0;
            _tokenCache = new Dictionary<string, IToken>();

            _cacheCleanupTimer = new System.Timers.Timer();
            _cacheCleanupTimer.AutoReset = true;
            _cacheCleanupTimer.Interval = 1000 * 60; //cleanup every 60 seconds
            _cacheCleanupTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCacheCleanupTimerEvent);
            _cacheCleanupTimer.Start();
        }

        /// <summary>
        /// Check the given token for validity.
        /// </summary>
        /// <param name="token">token to check</param>
        /// <returns>token or null if not valid</returns>
        public IToken RequestToken(string token)
        {
            string[] parts = token.Split('#');

            if (parts.Length == 4)
            {
                //check existing tokens (if not found or expired create a new one)
                lock (_tokenCache)
                {
                    IToken foundToken;
                    if (_tokenCache.TryGetValue(token, out foundToken))
                        if (!foundToken.IsExpired())
                            return new Token(foundToken);
                        else
                            _tokenCache.Remove(token);
                }

                IToken newToken = DoRequest(parts[2], token);

                if (newToken != null)
                {
                    lock (_tokenCache)
                    {
                        if (!_tokenCache.ContainsKey(token))
                            _tokenCache.Add(token, newToken);
                        return new Token(newToken);
                    }
                }

                newToken = DoRequest(parts[3], token);

                if (newToken != null)
                {
                    lock (_tokenCache)
                    {
                        if (!_tokenCache.ContainsKey(token))
                            _tokenCache.Add(token, newToken);
                        return new Token(newToken);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the gateway to determine if the token is valid.
        /// </summary>
        /// <param name="address">the ip address of the gateway host, a configured server</param>
        /// <param name="token">token to check for validity</param>
        /// <returns>new token or null if not valid</returns>
        protected IToken DoRequest(string address, string token)
        {
            try
            {
                string xmlString = "";

                string tokenArg = HttpUtility.UrlEncode(token);

                Uri uri = new Uri("http://" + address + "/tokenvalidation.xml?token=" + tokenArg);

                //only a server of the configuration is asked, by the name it has there
                string host = address.Split(':')[0];
                if (String.Compare(uri.Host, host, true) != 0 || Managers.ServerConfigManager.Instance.getConfigHost(host) == null)
                    return null;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = true;
                request.MaximumAutomaticRedirections = 10; //more than 10 are not common and could be a sign of more serious problems
                request.Method = "GET";
                request.ProtocolVersion = new Version("1.1");
                request.Timeout = (int)(new TimeSpan(0, 0, 30).TotalMilliseconds);
                request.ContentType = "text/xml";
                request.Accept = "*/*";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    System.IO.Stream webStream = response.GetResponseStream();

                    if (webStream != null)
                    {
                        using (System.IO.StreamReader resultReader = new System.IO.StreamReader(webStream))
                        {
                            string current = null;
                            while ((current = resultReader.ReadLine()) != null)
                            {
                                xmlString += current + "\r\n";
                            }
                        }
                    }
                }

                XmlDocument rawDoc = new XmlDocument();
                rawDoc.XmlResolver = null;

                rawDoc.LoadXml(xmlString);

                XmlElement user = rawDoc.SelectSingleNode("methodresponse/user") as XmlElement;
                XmlElement pass = rawDoc.SelectSingleNode("methodresponse/pass") as XmlElement;

                if (!String.IsNullOrEmpty(user.InnerText))
                    return new Token(token, user.InnerText, pass.InnerText);
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Perform a cache cleanup, based on a timer event.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        protected void OnCacheCleanupTimerEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            if (Interlocked.CompareExchange(ref _syncPoint, 1, 0) == 0)
            {
                lock (_tokenCache)
                {
                    List<string> deleteList = new List<string>();
                    foreach (var item in _tokenCache)
                    {
                        if (item.Value.IsExpired())
                            deleteList.Add(item.Key);
                    }
                    foreach (string key in deleteList)
                        _tokenCache.Remove(key);
                }
                _syncPoint = 0;
            }
        }
    }
}
