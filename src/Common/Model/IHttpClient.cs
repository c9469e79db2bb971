/*
 * Disposable HTTP client contract whose POST and GET calls return the response as a string.
 */
using System.Threading.Tasks;

namespace DoDaWord.Common.Model
{
    public interface IHttpClient : System.IDisposable
    {
        Task<string> PostAsync(string uri, string contentType, string data);
        Task<string> GetAsync(string uri);
    }
}
