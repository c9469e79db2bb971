/*
 * Holds build-wide constants: the client version string and the server base address.
 */
namespace DoDaWord.Common
{
    public class Globals
    {
        public const string c_strVersion = "2.0.49.1";

        #region Real Client
        public const string _c_serverUri = "https://www.wordgame.example/";
        #endregion Real Client
    }
}
