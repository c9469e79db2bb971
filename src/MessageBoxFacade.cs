using System.Linq;

namespace DoDaWord
{
    // Used to easy access from the lambda expression
    public class MessageBoxFacade
    {
        /// <summary>
        /// Settable after construction, so a lambda that captured the facade can read a box
        /// assigned to it later.
        /// </summary>
        public MessageBox MessageBox { get; set; }
    }
}
