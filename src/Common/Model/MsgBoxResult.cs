/*
 * Carries a message box object, its result strings and a bottom button string.
 */
using DoDaWord.Common.IO;
using System.Collections.Generic;

namespace DoDaWord.Common.Model
{
    public class MsgBoxResult
    {
        public object MsgBox { get; set; }
        public IEnumerable<string> ResultStrs { get; set; }
        public string BtnBottomStr { get; set; }
    }
}
