/*
 * Contract for an asynchronous read that takes a parameter string and returns text.
 */
using System.Threading.Tasks;

namespace FENDANIA
{
    public interface IMBWBlueConnector
    {
        Task<string> Read(string parameters);
    }
}
