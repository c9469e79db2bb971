/*
 * IHttpClientMgr is the factory WebApiClient fetches through DependencyService for each request;
 * IWebClient is a synchronous string download and upload contract with headers and encoding.
 */
using DoDaWord.Common.IO;

namespace DoDaWord.Common.Model
{
    public interface IHttpClientMgr
    {
        IHttpClient Create();
    }

    public interface IWebClient : System.IDisposable
    {
        string DownloadString(string address);
        string UploadString(string address, string data);

        System.Net.WebHeaderCollection Headers { get; set; }
        System.Text.Encoding Encoding { get; set; }
    }
}
