/*
 * Flag helpers for enums that cast through object to Int32, or to UInt32 for uint-backed types in
 * Add and Remove. Has and Is return false when a cast fails, unless a debugger is attached. Add
 * and Remove wrap any failure in ArgumentException.
 */
using CyvaNex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNex
{
    public static class EnumerationExtensions
    {
        // Enum Extension Methods
        public static Boolean Has<T>(this System.Enum type, T value)
        {
            try
            {
                // True when every bit of value is set, so a value of 0 is always true. The
                // unboxing cast throws for enums not backed by int, which yields false.
                return (((Int32)(Object)type & (Int32)(Object)value) == (Int32)(Object)value);
            }
            catch when(!DXGame.IsDebuggerAttached)
            {
                return false;
            }
        }
        public static List<T> GetFlagsActivated<T>(this T value) where T : System.Enum
        {
            // The declared non-zero members whose bits are all set in value: Effect_Border |
            // Effect_Water gives both, None gives none.
            long v = Convert.ToInt64(value);
            return Enum.GetValues(typeof(T)).Cast<T>().Where(f => { long b = Convert.ToInt64(f); return b != 0 && (v & b) == b; }).ToList();
        }
        public static Boolean Is<T>(this System.Enum type, T value)
        {
            try
            {
                // Exact equality, not a bit test: Flags A|B is not A.
                return (Int32)(Object)type == (Int32)(Object)value;
            }
            catch when(!DXGame.IsDebuggerAttached)
            {
                return false;
            }
        }
        public static T Add<T>(this System.Enum type, T value)
        {
            try
            {
                // uint-backed enums take the unsigned path; all others go through Int32. For
                // example, 1 | 4 gives 5.
                if(Enum.GetUnderlyingType(typeof(T)) == typeof(UInt32))
                    return (T)(Object)((UInt32)(Object)type | (UInt32)(Object)value);

                return (T)(Object)((Int32)(Object)type | (Int32)(Object)value);
            }
            catch(Exception ex)
            {
                throw new ArgumentException(
                    string.Format(
                        "Could not append value from enumerated type '{0}'.",
                        typeof(T).Name
                        ), ex);
            }
        }
        public static T Remove<T>(this System.Enum type, T value)
        {
            try
            {
                if (Enum.GetUnderlyingType(typeof(T)) == typeof(UInt32))
                    return (T)(Object)((UInt32)(Object)type & ~(UInt32)(Object)value);

                // Clears value's bits: 5 with 4 removed gives 1.
                return (T)(Object)((Int32)(Object)type & ~(Int32)(Object)value);
            }
            catch(Exception ex)
            {
                throw new ArgumentException(
                    string.Format(
                        "Could not remove value from enumerated type '{0}'.",
                        typeof(T).Name
                        ), ex);
            }
        }
    }
}
