/*
 * Platform service contract with a single call that rates the app.
 */
namespace DoDaWord.Common
{
    public interface IAppRater
    {
        void RateApp();
    }
}
