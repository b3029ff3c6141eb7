/*
 * Declares an asynchronous operation that yields a string.
 */
using System.Threading.Tasks;

namespace RalroNex
{
    public interface IAuth0
    {
        Task<string> CreateAuth0();
    }
}
