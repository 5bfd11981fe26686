/*
 * An extension method that returns the reference unchanged, or throws ArgumentNullException when
 * it is null, so a null check can sit inline inside an expression.
 */
using System;

namespace Analytics
{
    public static class Utils
    {
        public static T NotNull<T>(this T item) where T : class
        {
            if (item == null)
                throw new ArgumentNullException();
            return item;
        }
    }
}
