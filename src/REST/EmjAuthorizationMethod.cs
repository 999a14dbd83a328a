namespace O365Comm.REST
{
    /// <summary>
    /// The way a request is authorized.
    /// </summary>
    public enum EmjAuthorizationMethod
    {
        None,
        AccessToken,
        Cookie,
        Credentials
    }

    /// <summary>
    /// Provides the access token that authorizes a request.
    /// </summary>
    public interface IAuthenticationTokenProvider
    {
        /// <summary>
        /// The access token, refreshed first when it has less than the given minutes left.
        /// </summary>
        System.Threading.Tasks.Task<string> GetAccessTokenAsync(System.Threading.CancellationToken cancellationToken, int margin);
    }
}
