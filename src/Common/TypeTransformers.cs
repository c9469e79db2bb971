/*
 * Maps each model push-address kind to the web API kind of the same name, and the static
 * constructor builds the map once.
 */
using System.Collections.Generic;
using DoDaWord.Common.Model;

namespace DoDaWord.Common
{
    public class TypeTransformers
    {
        /// <summary>
        /// Indexing with a key other than the four added ones throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<Model.PushAddrType, WebApi.PushAddrType> s_toWebApiAddrType;
        static TypeTransformers()
        {
            var dict = new Dictionary<Model.PushAddrType, WebApi.PushAddrType>();
            dict.Add(Model.PushAddrType.Droid, WebApi.PushAddrType.Droid);
            dict.Add(Model.PushAddrType.Ios, WebApi.PushAddrType.Ios);
            dict.Add(Model.PushAddrType.Win, WebApi.PushAddrType.Win);
            dict.Add(Model.PushAddrType.Items, WebApi.PushAddrType.Items);
            s_toWebApiAddrType = dict;
        }
    }
}
