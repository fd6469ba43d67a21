/*
 * Carries the client's token string that every schedule call receives.
 */
namespace Encore.DataContainers.Security
{
    public class AuthToken
    {
        public string Value { get; set; }
    }
}
