namespace CyvaNex {
	using System;
	/// <summary>
	/// Class representing a range (from, to) that accepts null values
	/// </summary>
	public class DXRange<T> : ICloneable {
		internal T _First;
		internal T _Last;
		/// <summary>
		/// Keep a temporary value here
		/// </summary>
		internal T _TempValue;
		/// <summary>
		/// First value
		/// </summary>
		public T First { 
			get { 
				return _First; 
			} 
			set { 
				_First = value; 
			} 
		}
		/// <summary>
		/// Last or single value
		/// </summary>
		public T Last { 
			get { 
				return _Last; 
			} 
			set { 
				_Last = value; 
			} 
		}
		/// <summary>
		/// Keep a temporary value here
		/// </summary>
		public T TempValue { get { return _TempValue; } set { _TempValue = value; } }
		/// <summary>
		/// Specifies if the range has a last value
		/// </summary>
		public bool HasValue { get { return ((Object)_Last != null); } }
		/// <summary>
		/// Default constructor
		/// </summary>
		public DXRange() { }
		/// <summary>
		/// Constructor
		/// </summary>
		public DXRange(T first, T last) {
			this._First = first;
			this._Last = last;
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public DXRange(T last) {
			_Last = last;
		}
		/// <summary>
		/// A bare value converts to a single-value range
		/// </summary>
		public static implicit operator DXRange<T>(T last) => new DXRange<T>(last);
		/// <summary>
		/// Sets the single value
		/// </summary>
		public void Set(T last) {
			// First is cleared, so the range holds only a single value.
			_First = default(T);
			_Last = last;
		}
		/// <summary>
		/// Sets both values or 2 values
		/// </summary>
		public void Set(T first, T last) {
			_First = first;
			_Last = last;
		}
		/// <summary>
		/// Creates a new range that inverts the values
		/// </summary>
		public DXRange<T> Inverse() {
			return new DXRange<T>(_Last, _First);
		}
		/// <summary>
		/// Returns a text form of the range
		/// </summary>
		public override string ToString() {
			if (this == null) {
				return base.ToString();
			}
			// The type name shows the runtime type of Last, so a subclass or boxed value shows its
			// own type; only when Last is null does it fall back to T.
			Type valueType = _Last == null ? typeof(T) : _Last.GetType();
			string result = "Range<" + valueType.ToString() + ">(";
			// A null end prints as "* " to mark an open end. A value type is never null here, so
			// an int range always shows both numbers.
			if (_First == null) {
				result += "* ";
			} else {
				result += _First.ToString();
			}
			result += ", ";
			if (_Last == null) {
				result += "* ";
			} else {
				result += _Last.ToString();
			}
			result += ")";
			return result;
		}
		public override int GetHashCode() {
			// The hash comes from the text form, so two ranges with equal text hash alike.
			// TempValue is not part of it.
			return (int)DXHelper_HashCode.From(ToString());
		}
		/// <summary>
		/// Clone the whole class
		/// </summary>
		public object Clone() {
			// Unlike Inverse, the copy keeps TempValue. The values themselves are assigned, not
			// cloned.
			return new DXRange<T>(_First, _Last) { _TempValue = _TempValue };
		}
	}
}
