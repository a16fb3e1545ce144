/*
 * A generic class with only an empty constructor and no state.
 */
using System.Collections.Generic;

namespace CyvaNex.Serialization
{
    class Dictionary<T>
    {
		public Dictionary()
		{

		}
    }
}
