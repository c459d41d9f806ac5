/*
 * Holds a token string with its user, password and expiry time, none of which can be changed after
 * construction. The three-argument constructor sets the expiry four minutes after creation, the
 * copy constructor takes the source's expiry as it is, and IsExpired compares that expiry with the
 * local clock.
 */
using System;

namespace VideoOS.Central.Server
{
    public class Token : IToken
    {
	    private string _tokenString;
	    private string _user;
	    private string _pass;
        /// <summary>
        /// Both constructors overwrite this default.
        /// </summary>
        private DateTime _expireTime = DateTime.MaxValue;
        
        public Token(string tokenString, string user, string pass)
        {
		    _tokenString = tokenString;
            _user = user;
            _pass = pass;
		    _expireTime = DateTime.Now + new TimeSpan(0, 4, 0);
        }

        public Token(IToken token)
        {
            _tokenString = token.TokenString;
            _user = token.User;
            _pass = token.Pass;
            // A copy keeps the original expiry, so copying does not extend the token's life.
            _expireTime = token.ExpireTime;
        }

        public string TokenString
        {
            get
            {
                return _tokenString;
            }
        }

        public string User
        {
            get
            {
                return _user;
            }
        }

        public string Pass
        {
            get
            {
                return _pass;
            }
        }

        public DateTime ExpireTime
        {
            get
            {
                return _expireTime;
            }
        }

        public bool IsExpired()
        {
            // Expired only once the current local time is strictly past the expiry time.
            if (DateTime.Now > ExpireTime)
            {
                return true;
            }
            return false;
        }
    }	
}
