/*
 * Base for per-entity settings, expected to be nested in another class because ToString names the
 * declaring type; copied through a SharpSerializer round trip.
 */
using CyvaNex.Serialization;
using System;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXEntityConfiguration : ICloneable
    {
        public override string ToString()
        {
            return this.GetType().DeclaringType.Name + " - Configuration";
        }

        public override int GetHashCode()
        {
            // Keeps the default reference-based hash.
            return base.GetHashCode();
        }

        public object Clone()
        {
            return (DXEntityConfiguration)SharpSerializer.Clone(this);
        }
    }
}
