using System;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Interface for token classes
    /// </summary>
    public interface IToken
    {
        /// <summary>
        /// Expose token string
        /// </summary>
        string TokenString { get; }

        /// <summary>
        /// Get user name for this session
        /// </summary>
        string User { get; }

        /// <summary>
        /// Get password for this session
        /// </summary>
        string Pass { get; }

        /// <summary>
        /// Get time when token expires
        /// </summary>
        DateTime ExpireTime { get; }

        /// <summary>
        /// Determine if token has expired
        /// </summary>
        /// <returns>True when expired</returns>
        bool IsExpired();
    }
}
