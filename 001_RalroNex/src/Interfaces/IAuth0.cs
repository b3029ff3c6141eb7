#nullable enable

using System.Threading.Tasks;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to the functions that the Auth0 supports
    /// </summary>
    public interface IAuth0
    {
        /// <summary>
        /// Recieve an Auth0 token
        /// </summary>
        Task<string> CreateAuth0();
    }
}
