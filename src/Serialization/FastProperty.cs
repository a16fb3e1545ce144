using System;
using System.Collections.Generic;
using System.Reflection;

namespace CyvaNex.Serialization
{	
	/// <summary>
	/// Reduz desempenho de reflection ao reter Dictionarys de PropertyInfo
	/// </summary>
    public static class DXFastPropertyOld
    {
		/// <summary>
		/// Cache keyed by type, then by property name. Entries are never removed.
		/// </summary>
		static Dictionary<Type, Dictionary<string, PropertyInfo>> _DicProperties = new Dictionary<Type, Dictionary<string, PropertyInfo>>();

		/// <summary>
		/// Retorna uma lista atualziada de propriedades viculadas ao tipo type
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static Dictionary<string, PropertyInfo> GetProperties(Type type)
		{
			Dictionary<string, PropertyInfo> dic = null;

			if (!_DicProperties.TryGetValue(type, out dic))
			{
				dic = new Dictionary<string, PropertyInfo>();

				_DicProperties.Add(type, dic);
			}

			return dic;
		}

        /// <summary>
        /// Retorna uma propriedade a partir de um Dictionary cache
        /// </summary>
        /// <param name="dic">Dictionary com propriedade da classe vinculada</param>
        /// <param name="name">Nome da propriedade</param>
        /// <returns></returns>
        public static PropertyInfo GetProperty(Dictionary<string, PropertyInfo> dic, Type type, string name)
        {
            PropertyInfo pi = null;
            if (!dic.TryGetValue(name, out pi))
            {
                // A missing property is cached as null, so later lookups return null without
                // reflecting again.
                pi = type.GetProperty(name);
                dic.Add(name, pi);
            }

            return pi;
        }

		public static PropertyInfo From(Type type, string name)
		{
			var dic = GetProperties(type);

			PropertyInfo pi = null;
			if (!dic.TryGetValue(name, out pi))
			{
				// Same lookup as GetProperty, but using the per-type dictionary from
				// GetProperties.
				pi = type.GetProperty(name);
				dic.Add(name, pi);
			}

			return pi;
		}
    }

	public static class DXFastProperty
	{
		static System.Collections.Concurrent.ConcurrentDictionary<Tuple<Type, string>, PropertyInfo> _DicProperties = new System.Collections.Concurrent.ConcurrentDictionary<Tuple<Type, string>, PropertyInfo>();

		public static PropertyInfo From(Type type, string name)
		{
			PropertyInfo pi = null;
			// The key is the pair of the type and the property name.
			var key = Tuple.Create(type, name);
			if (!_DicProperties.TryGetValue(key, out pi))
			{
				// A null result for a missing property is cached as well.
				pi = type.GetProperty(name);
				// If another thread stored this key first, TryAdd fails and that stored value is
				// returned, so every caller gets the same entry.
				if (_DicProperties.TryAdd(key, pi))
					return pi;
				else
					return _DicProperties[key];
			}

			return pi;
		}
	}
}
