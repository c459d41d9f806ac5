
namespace VideoOS.Central.Server
{
    /// <summary>
    /// Interface for token validation classes
    /// </summary>
    public interface ITokenValidation
    {
        /// <summary>
        /// Request a validation of a token
        /// </summary>
        /// <param name="token">Token string to reqest validation of</param>
        /// <returns>Token interface if valid, otherwise null</returns>
        IToken RequestToken(string token);
    }
}
