/*
 * Orders strings ordinally by UTF-16 code unit; when one string is a prefix of the other, the
 * shorter one sorts first.
 */
using System.Collections.Generic;

namespace DoDaWord.Common
{
    public class MyStringComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            int ret = 0;
            // Stops at the first differing character; for example, "cab" against "car" gives -1 at
            // index 2.
            for (int i = 0, n = System.Math.Min(x.Length, y.Length); i < n && ret == 0; i++)
            {
                if (x[i] < y[i])
                {
                    ret = -1;
                }
                else if (x[i] > y[i])
                {
                    ret = 1;
                }
                else
                {
                    ret = 0;
                }
            }
            // The shared prefix is equal, so length decides: "car" precedes "cars", and equal
            // lengths give 0.
            if (ret == 0)
            {
                if (x.Length < y.Length)
                {
                    ret = -1;
                }
                if (x.Length > y.Length)
                {
                    ret = 1;
                }
            }
            return ret;
        }
    }
}
