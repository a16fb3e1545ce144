/*
 * Base for a component's per-instance settings, declared as nested classes and copied through a
 * SharpSerializer round trip.
 */
using CyvaNex.Serialization;
using System;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXComponentConfiguration : ICloneable
    {
        public object Clone()
        {
            return (DXComponentConfiguration)SharpSerializer.Clone(this);
        }        
    }
}
