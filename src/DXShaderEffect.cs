/*
 * Abstract base for shader effects: New maps a DXTypeOfShaderEffect to a fresh subclass with its
 * default settings, and each subclass reports its type and turns its settings, and sometimes the
 * target object, into an integer through GetIDMaterialFor. UpdateIDMaterial runs that calculation
 * and stores the result in ID, so ID keeps whatever was last computed or assigned until it is
 * called again.
 */
using System;

namespace CyvaNex
{
    public abstract class DXShaderEffect
    {

        protected abstract int GetIDMaterialFor(DXObject o);

        public abstract DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get;
        }


        public static DXShaderEffect New(DXTypeOfShaderEffect type)
        {
            switch (type)
            {
                case DXTypeOfShaderEffect.None:
                    // None yields null rather than an effect, so callers of New must check for
                    // null.
                    return null;
                case DXTypeOfShaderEffect.Border:
                    return new DXShaderEffect_Border();
                case DXTypeOfShaderEffect.ColorKey:
                    return new DXShaderEffect_ColorKey();
                case DXTypeOfShaderEffect.Water:
                    return new DXShaderEffect_Water();
                case DXTypeOfShaderEffect.ReplaceColor:
                    return new DXShaderEffect_ReplaceColor();
                case DXTypeOfShaderEffect.Bloom:
                    return new DXShaderEffect_Bloom();
                case DXTypeOfShaderEffect.Vanish:
                    return new DXShaderEffect_Vanish();
                case DXTypeOfShaderEffect.Shadow:
                    return new DXShaderEffect_Shadow();
                default:
                    throw new Exception("Shader effect unknown!");
            }
        }

        public int ID
        {
            get;
            set;
        }

        public int UpdateIDMaterial(DXObject o)
        {
            ID = GetIDMaterialFor(o);
            return ID;
        }
    }
}
