using Xamarin.Forms;

namespace DoDaWord.Common.IO
{
    using System.IO;

    /// <summary>
    /// Specifies whether you are creating or opening a file.
    /// </summary>
    public enum FileMode
    {
        /// <summary>
        /// Specifies that the operating system should create a new file.
        /// </summary>
        Create,

        /// <summary>
        /// Specifies that the operating system should open an existing file.
        /// </summary>
        Open
    }
}
