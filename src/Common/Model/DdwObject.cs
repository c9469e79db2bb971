/*
 * Returns the PropertyInfo named by a lambda such as x => x.Name, first unwrapping the conversion
 * added when a value-type property is boxed to object.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace DoDaWord.Common.Model
{
    public class DdwObject
    {
        public static PropertyInfo getPropertyInfo<T>(Expression<Func<T, object>> expression)
        {
            LambdaExpression lamb = expression;
            MemberExpression memEx = lamb.Body is UnaryExpression ?
                                     (MemberExpression)((UnaryExpression)lamb.Body).Operand :
                                     (MemberExpression)lamb.Body;
            return memEx != null ? (PropertyInfo)memEx.Member : null;
        }
    }
}
