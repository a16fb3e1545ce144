using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using CyvaNex.Serialization.Core;

namespace CyvaNex.Serialization
{
	/// <summary>
	/// Serializes object graphs as XML or binary. Public instance properties with a public getter and setter
	/// are written, unless an ExcludeAttribute says Exclude at that moment, [XmlIgnore] marks them or they
	/// hold a delegate. Null values are not written, so they keep the constructor default when read back.
	/// The runtime type is stored wherever it differs from the declared one, and objects met twice come
	/// back as one instance.
	/// </summary>
	public sealed class SharpSerializer : IDisposable
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		static readonly ConcurrentDictionary<Type, (PropertyInfo Info, ExcludeAttribute[] Excludes)[]> _Properties = new ConcurrentDictionary<Type, (PropertyInfo, ExcludeAttribute[])[]>();
		static readonly ConcurrentDictionary<string, Type> _Types = new ConcurrentDictionary<string, Type>();
		static readonly Dictionary<Type, string[]> _Structs = new Dictionary<Type, string[]>
		{
			{ typeof(Point), new[] { "X", "Y" } }, { typeof(PointF), new[] { "X", "Y" } },
			{ typeof(Size), new[] { "Width", "Height" } }, { typeof(SizeF), new[] { "Width", "Height" } },
			{ typeof(Rectangle), new[] { "X", "Y", "Width", "Height" } }, { typeof(RectangleF), new[] { "X", "Y", "Width", "Height" } }
		};

		readonly bool _Binary;
		readonly BinarySerializationMode _Mode;
		Dictionary<object, Property> _Seen;
		Dictionary<int, object> _Refs;
		Dictionary<string, int> _Texts;
		List<string> _TextList;
		int _LastId;

		/// <summary>
		/// XML serializer.
		/// </summary>
		public SharpSerializer()
		{
		}

		/// <summary>
		/// Binary serializer. SizeOptimized writes each type and property name once, Burst every time.
		/// </summary>
		public SharpSerializer(BinarySerializationMode mode)
		{
			_Binary = true;
			_Mode = mode;
		}

		public void Serialize(object obj, Stream stream)
		{
			var tree = ToTree(obj);
			if (!_Binary)
			{
				new XDocument(ToXml(tree)).Save(stream);
				return;
			}
			_Texts = new Dictionary<string, int>();
			_TextList = new List<string>();
			using (var w = new Writer(stream))
				Write(w, tree);
			_Texts = null;
		}

		public object Deserialize(Stream stream)
		{
			if (!_Binary)
				return FromTree(FromXml(XDocument.Load(stream).Root));
			_TextList = new List<string>();
			using (var r = new Reader(stream))
				return FromTree(Read(r));
		}

		public void Dispose()
		{
			_Seen = null;
			_Refs = null;
			_TextList = null;
		}

		#region Static

		/// <summary>
		/// Deep copy through the serialized tree: the same runtime type, excluded properties left at their defaults.
		/// </summary>
		public static object Clone(object obj)
		{
			var s = new SharpSerializer();
			return s.FromTree(s.ToTree(obj));
		}

		public static void SerializeToFileXML(object obj, string file)
		{
			using (var f = File.Create(file))
				new SharpSerializer().Serialize(obj, f);
		}

		public static object DeserializeFromFileXML(string file)
		{
			using (var f = File.OpenRead(file))
				return new SharpSerializer().Deserialize(f);
		}

		public static void SerializeToFile(object obj, string file)
		{
			using (var f = File.Create(file))
				new SharpSerializer(BinarySerializationMode.SizeOptimized).Serialize(obj, f);
		}

		public static object DeserializeFromFile(string file)
		{
			using (var f = File.OpenRead(file))
				return new SharpSerializer(BinarySerializationMode.SizeOptimized).Deserialize(f);
		}

		public static string SerializeToString(object obj)
		{
			return ToXml(new SharpSerializer().ToTree(obj)).ToString();
		}

		#endregion

		#region Object graph <-> tree

		Property ToTree(object obj)
		{
			_Seen = new Dictionary<object, Property>(new ReferenceComparer());
			_LastId = 0;
			var tree = ToTree(null, obj, typeof(object));
			_Seen = null;
			return tree;
		}

		Property ToTree(string name, object value, Type declared)
		{
			var p = new Property { Name = name };
			if (value == null)
				return p;
			var t = value.GetType();
			if (t != (Nullable.GetUnderlyingType(declared) ?? declared))
				p.Type = t;
			if (!t.IsValueType && !(value is string))
			{
				// An object met again becomes a reference to the first node, which gets an id only now.
				if (_Seen.TryGetValue(value, out var first))
				{
					if (first.Id == 0)
						first.Id = ++_LastId;
					return new Property { Name = name, Kind = PropertyKind.Reference, Id = first.Id };
				}
				_Seen.Add(value, p);
			}

			if (IsSimple(t))
			{
				p.Kind = PropertyKind.Simple;
				p.Value = ToSimple(value);
			}
			else if (value is IDictionary dic)
			{
				p.Kind = PropertyKind.Dictionary;
				var args = Arguments(t, typeof(IDictionary<,>));
				foreach (DictionaryEntry e in dic)
				{
					p.Items.Add(ToTree(null, e.Key, args[0]));
					p.Items.Add(ToTree(null, e.Value, args[1]));
				}
			}
			else if (value is IList list)
			{
				p.Kind = PropertyKind.Collection;
				if (value is Array a && a.Rank > 1)
					p.Dimensions = Enumerable.Range(0, a.Rank).Select(a.GetLength).ToArray();
				var itemType = Arguments(t, typeof(IEnumerable<>))[0];
				foreach (var item in list)
					p.Items.Add(ToTree(null, item, itemType));
			}
			else
			{
				p.Kind = PropertyKind.Complex;
				foreach (var prop in Properties(t))
				{
					// Exclude is read before the getter is called, and each time: it may depend on the environment.
					if (prop.Excludes.Any(a => a.Exclude))
						continue;
					var v = prop.Info.GetValue(value, null);
					if (v != null)
						p.Items.Add(ToTree(prop.Info.Name, v, prop.Info.PropertyType));
				}
			}
			return p;
		}

		object FromTree(Property tree)
		{
			_Refs = new Dictionary<int, object>();
			var obj = FromTree(tree, typeof(object));
			_Refs = null;
			return obj;
		}

		object FromTree(Property p, Type declared)
		{
			if (p.Kind == PropertyKind.Null)
				return null;
			if (p.Kind == PropertyKind.Reference)
				return _Refs[p.Id];
			var t = p.Type ?? Nullable.GetUnderlyingType(declared) ?? declared;
			if (p.Kind == PropertyKind.Simple)
				return Register(p, FromSimple(p.Value, t));
			if (t.IsArray)
			{
				var lengths = p.Dimensions ?? new[] { p.Items.Count };
				var array = (Array)Register(p, Array.CreateInstance(t.GetElementType(), lengths));
				var index = new int[lengths.Length];
				for (int i = 0; i < p.Items.Count; i++)
				{
					for (int d = lengths.Length - 1, n = i; d >= 0; n /= lengths[d], d--)
						index[d] = n % lengths[d];
					array.SetValue(FromTree(p.Items[i], t.GetElementType()), index);
				}
				return array;
			}

			// Registered before its content is read, so that references back to it resolve.
			var obj = Register(p, Activator.CreateInstance(t, true));
			if (p.Kind == PropertyKind.Collection)
			{
				var itemType = Arguments(t, typeof(IEnumerable<>))[0];
				foreach (var item in p.Items)
					((IList)obj).Add(FromTree(item, itemType));
			}
			else if (p.Kind == PropertyKind.Dictionary)
			{
				var args = Arguments(t, typeof(IDictionary<,>));
				for (int i = 0; i < p.Items.Count; i += 2)
					((IDictionary)obj).Add(FromTree(p.Items[i], args[0]), FromTree(p.Items[i + 1], args[1]));
			}
			else
			{
				// Setters are called in the order the properties were written; a null keeps the constructor default.
				var props = Properties(t);
				foreach (var item in p.Items)
				{
					var prop = props.FirstOrDefault(x => x.Info.Name == item.Name).Info;
					if (prop != null && item.Kind != PropertyKind.Null)
						prop.SetValue(obj, FromTree(item, prop.PropertyType), null);
				}
			}
			return obj;
		}

		object Register(Property p, object obj)
		{
			if (p.Id != 0)
				_Refs[p.Id] = obj;
			return obj;
		}

		/// <summary>
		/// Public instance properties with a public getter and setter, no index, no [XmlIgnore] and not
		/// delegates, derived class first; attributes are looked up through overrides.
		/// </summary>
		static (PropertyInfo Info, ExcludeAttribute[] Excludes)[] Properties(Type t)
		{
			return _Properties.GetOrAdd(t, type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
					&& !typeof(Delegate).IsAssignableFrom(p.PropertyType) && !Attribute.IsDefined(p, typeof(XmlIgnoreAttribute), true))
				.GroupBy(p => p.Name).Select(g => g.First())
				.Select(p => (p, (ExcludeAttribute[])Attribute.GetCustomAttributes(p, typeof(ExcludeAttribute), true))).ToArray());
		}

		/// <summary>
		/// The type arguments of the generic interface 'definition' that t implements, else object.
		/// </summary>
		static Type[] Arguments(Type t, Type definition)
		{
			var i = t.GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == definition);
			return i != null ? i.GetGenericArguments() : new[] { typeof(object), typeof(object) };
		}

		#endregion

		#region Simple values

		static bool IsSimple(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan)
				|| t == typeof(Guid) || t == typeof(Color) || t == typeof(byte[]) || typeof(Image).IsAssignableFrom(t) || _Structs.ContainsKey(t);
		}

		static object ToSimple(object value)
		{
			switch (value)
			{
				case byte[] bytes:
					return bytes;
				case Image image:
					// PNG keeps the pixels and, where the platform keeps it, the pixel format.
					using (var ms = new MemoryStream())
					{
						image.Save(ms, ImageFormat.Png);
						return ms.ToArray();
					}
				case Color c:
					return c.IsEmpty ? "" : c.IsKnownColor ? c.Name : "#" + c.ToArgb().ToString("X8");
				case DateTime d:
					return d.ToString("o", Inv);
				case float _:
				case double _:
					return ((IFormattable)value).ToString("R", Inv);
				case IFormattable f:
					return f.ToString(null, Inv);
			}
			if (_Structs.TryGetValue(value.GetType(), out var names))
				return string.Join(";", names.Select(n => ToSimple(value.GetType().GetProperty(n).GetValue(value, null))));
			return Convert.ToString(value, Inv);
		}

		static object FromSimple(object value, Type t)
		{
			if (t == typeof(byte[]))
				return value;
			if (typeof(Image).IsAssignableFrom(t))
				return new Bitmap(new MemoryStream((byte[])value)); // the stream stays open for the bitmap's life
			var s = (string)value;
			if (t == typeof(Color))
				return s == "" ? Color.Empty : s[0] == '#' ? Color.FromArgb(int.Parse(s.Substring(1), NumberStyles.HexNumber)) : Color.FromName(s);
			if (t.IsEnum)
				return Enum.Parse(t, s);
			if (t == typeof(DateTime))
				return DateTime.Parse(s, Inv, DateTimeStyles.RoundtripKind);
			if (t == typeof(TimeSpan))
				return TimeSpan.Parse(s, Inv);
			if (t == typeof(Guid))
				return new Guid(s);
			if (_Structs.TryGetValue(t, out var names))
			{
				var fieldType = t.GetProperty(names[0]).PropertyType;
				return Activator.CreateInstance(t, s.Split(';').Select(x => Convert.ChangeType(x, fieldType, Inv)).ToArray());
			}
			return Convert.ChangeType(s, t, Inv);
		}

		#endregion

		#region Types

		/// <summary>
		/// The assembly-qualified name without version, culture and key.
		/// </summary>
		static string TypeName(Type t)
		{
			return Regex.Replace(t.AssemblyQualifiedName, @", Version=[^,\]]*, Culture=[^,\]]*, PublicKeyToken=[^,\]]*", "");
		}

		/// <summary>
		/// Resolves against the loaded assemblies by simple name, so that assemblies loaded from bytes
		/// (the game) are found too.
		/// </summary>
		static Type ToType(string name)
		{
			return _Types.GetOrAdd(name, n => Type.GetType(n,
				a => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == a.Name) ?? Assembly.Load(a),
				(a, typeName, ignoreCase) => a != null ? a.GetType(typeName, false, ignoreCase) : Type.GetType(typeName, false, ignoreCase), true));
		}

		#endregion

		#region XML

		static XElement ToXml(Property p)
		{
			return new XElement(p.Kind.ToString(),
				p.Name == null ? null : new XAttribute("name", p.Name),
				p.Type == null ? null : new XAttribute("type", TypeName(p.Type)),
				p.Id == 0 ? null : new XAttribute("id", p.Id),
				p.Dimensions == null ? null : new XAttribute("dimensions", string.Join(",", p.Dimensions)),
				p.Value is byte[] bytes ? new XAttribute("bytes", Convert.ToBase64String(bytes)) : p.Value == null ? null : new XAttribute("value", p.Value),
				p.Items.Select(ToXml));
		}

		static Property FromXml(XElement e)
		{
			var type = (string)e.Attribute("type");
			var bytes = (string)e.Attribute("bytes");
			return new Property
			{
				Kind = (PropertyKind)Enum.Parse(typeof(PropertyKind), e.Name.LocalName),
				Name = (string)e.Attribute("name"),
				Type = type == null ? null : ToType(type),
				Id = (int?)e.Attribute("id") ?? 0,
				Dimensions = ((string)e.Attribute("dimensions"))?.Split(',').Select(int.Parse).ToArray(),
				Value = bytes != null ? Convert.FromBase64String(bytes) : (object)(string)e.Attribute("value"),
				Items = e.Elements().Select(FromXml).ToList()
			};
		}

		#endregion

		#region Binary

		sealed class Writer : BinaryWriter
		{
			public Writer(Stream s) : base(s, Encoding.UTF8, true) { }
			public void WriteNumber(int n) { Write7BitEncodedInt(n); }
		}

		sealed class Reader : BinaryReader
		{
			public Reader(Stream s) : base(s, Encoding.UTF8, true) { }
			public int ReadNumber() { return Read7BitEncodedInt(); }
		}

		void Write(Writer w, Property p)
		{
			w.Write((byte)p.Kind);
			WriteText(w, p.Name);
			WriteText(w, p.Type == null ? null : TypeName(p.Type));
			w.WriteNumber(p.Id);
			if (p.Value is byte[] bytes)
			{
				w.Write((byte)2);
				w.WriteNumber(bytes.Length);
				w.Write(bytes);
			}
			else if (p.Value != null)
			{
				w.Write((byte)1);
				w.Write((string)p.Value);
			}
			else if (p.Dimensions != null)
			{
				// A collection holds no value: kind 3 carries its array lengths instead.
				w.Write((byte)3);
				w.WriteNumber(p.Dimensions.Length);
				foreach (var n in p.Dimensions)
					w.WriteNumber(n);
			}
			else
				w.Write((byte)0);
			w.WriteNumber(p.Items.Count);
			foreach (var item in p.Items)
				Write(w, item);
		}

		Property Read(Reader r)
		{
			var p = new Property { Kind = (PropertyKind)r.ReadByte(), Name = ReadText(r) };
			var type = ReadText(r);
			p.Type = type == null ? null : ToType(type);
			p.Id = r.ReadNumber();
			var valueKind = r.ReadByte();
			p.Value = valueKind == 2 ? r.ReadBytes(r.ReadNumber()) : valueKind == 1 ? r.ReadString() : null;
			if (valueKind == 3)
				p.Dimensions = Enumerable.Range(0, r.ReadNumber()).Select(_ => r.ReadNumber()).ToArray();
			for (int n = r.ReadNumber(); n > 0; n--)
				p.Items.Add(Read(r));
			return p;
		}

		/// <summary>
		/// Names and types: 0 is null, a number up to the count read so far repeats an earlier text, the next
		/// number is followed by a new text. Burst never repeats, so it keeps no table while writing.
		/// </summary>
		void WriteText(Writer w, string s)
		{
			if (s == null)
			{
				w.WriteNumber(0);
				return;
			}
			if (_Texts.TryGetValue(s, out var index))
			{
				w.WriteNumber(index);
				return;
			}
			_TextList.Add(s);
			w.WriteNumber(_TextList.Count);
			w.Write(s);
			if (_Mode == BinarySerializationMode.SizeOptimized)
				_Texts[s] = _TextList.Count;
		}

		string ReadText(Reader r)
		{
			var n = r.ReadNumber();
			if (n == 0)
				return null;
			if (n <= _TextList.Count)
				return _TextList[n - 1];
			_TextList.Add(r.ReadString());
			return _TextList[n - 1];
		}

		#endregion

		sealed class ReferenceComparer : IEqualityComparer<object>
		{
			bool IEqualityComparer<object>.Equals(object x, object y) { return ReferenceEquals(x, y); }
			public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
		}
	}
}
