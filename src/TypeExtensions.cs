/*
 * Checks whether a type equals a given type or derives from it as a class; implemented interfaces
 * never match, because IsSubclassOf ignores them.
 */
using System;

namespace CyvaNex
{
    public static class TypeExtensions
    {
        public static bool Is(this Type type, Type typeParent)
        {
            return typeParent == type || type.IsSubclassOf(typeParent);
        }

        public static bool Is<T>(this Type type)
        {
            return typeof(T) == type || type.IsSubclassOf(typeof(T));
        }
    }
}
