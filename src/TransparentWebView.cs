/*
 * A WebView subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace DoDaWord
{
    public class TransparentWebView : WebView
    {
        public TransparentWebView() : base()
        {
        }
    }
}
