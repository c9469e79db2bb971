/*
 * Exposes directory operations as settable static delegates, so platform code must assign the
 * existence check, creation, file listing and current-directory lookup before any caller invokes
 * them; an unassigned one throws NullReferenceException.
 */
using System;
using System.IO;

namespace DoDaWord.Common.IO
{
    public class Directory
    {
        #region Properties
        #region Static
        public static System.Func<string, bool> Exists
        {
            get;
            set;
        }

        public static System.Action<string> CreateDirectory
        {
            get;
            set;
        }

        public static System.Func<string, string[]> GetFiles
        {
            get;
            set;
        }

        public static System.Func<string> GetCurrentDirectory
        {
            get;
            set;
        }
        #endregion Static
        #endregion Properties
    }
}
