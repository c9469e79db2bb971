/*
 * Exposes file existence checks and deletion as static delegates that platform code must assign
 * before use.
 */
using System;

namespace DoDaWord.Common.IO
{
    public class File
    {
        #region Properties
        #region Static
        public static System.Func<string, bool> Exists
        {
            get;
            set;
        }

        public static System.Action<string> Delete
        {
            get;
            set;
        }
        #endregion Static
        #endregion Properties
    }
}
