using System;
using System.Collections.Generic;

namespace CyvaNex.Serialization.Core
{
	/// <summary>
	/// What a node of the serialized tree holds.
	/// </summary>
	public enum PropertyKind
	{
		Null,
		Simple,
		Complex,
		Collection,
		Dictionary,
		Reference
	}

	/// <summary>
	/// One node of the tree that SharpSerializer builds from an object graph and writes as XML or binary.
	/// Simple values are kept as invariant text, or as bytes for byte[] and images. Complex nodes hold
	/// one item per property, collections one per element, dictionaries a key then a value per entry.
	/// </summary>
	public sealed class Property
	{
		public PropertyKind Kind;

		/// <summary>
		/// The property name; null for elements, keys and the root.
		/// </summary>
		public string Name;

		/// <summary>
		/// The runtime type, kept only when it differs from the declared type.
		/// </summary>
		public Type Type;

		public object Value;

		/// <summary>
		/// Non-zero on an object referenced again further on, and on the Reference nodes pointing at it.
		/// </summary>
		public int Id;

		/// <summary>
		/// The lengths of a multi-dimensional array, whose items are its elements in row-major order; else null.
		/// </summary>
		public int[] Dimensions;

		public List<Property> Items = new List<Property>();
	}
}
