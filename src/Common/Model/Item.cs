/*
 * Base for model objects, giving each a random negative Id when constructed.
 */
using DoDaWord.Common.Parser;
using System;

namespace DoDaWord.Common.Model
{
    public class Item
    {
        public int Id { get; set; }

        public Item()
        {
            Id = -1;
            // Next(int.MaxValue) + 1 lies in 1..int.MaxValue, so Id ends between -int.MaxValue and
            // -1.
            Id *= _s_random.Next(int.MaxValue) + 1;
        }
        protected static Random _s_random = new Random((int)DateTime.Now.Ticks);
    }
}
