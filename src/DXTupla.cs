/*
 * Small value types holding two or three public, settable values. DXPair keeps two values of one
 * type, while DXTupla2 comes in a two-type and a three-type form, told apart by their count of
 * type parameters. As structs, they are copied on assignment.
 */
namespace CyvaNex {

    public struct DXPair<T> {

        #region Members

        public T A { get; set; }

        public T B { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets both ends to the same value, as GetRangeInt does for a single number.
        /// </summary>
        public DXPair(T a) {
            A = a;
            B = a;
        }

        public DXPair(T a, T b) {
            A = a;
            B = b;
        }

        #endregion

        /// <summary>
        /// True only when both values equal default(T). For int, a range parsed from "0 0" looks
        /// the same as an empty one.
        /// </summary>
        public bool IsEmpty {
            get { return A.Equals(default(T)) && B.Equals(default(T)); }
        }
    }

    public struct DXTupla2<T1, T2> {

        #region Members

        public T1 A { get; set; }

        public T2 B { get; set; }

        #endregion

        #region Constructor

        public DXTupla2(T1 a, T2 b) {
            A = a;
            B = b;
        }

        #endregion

        #region Methods

        public override string ToString() {
            // A null value prints as empty, so (1, null) gives "DXTupla2 (1|)".
            return string.Format("DXTupla2 ({0}|{1})", A?.ToString(), B?.ToString());
        }

        #endregion

    }

    public struct DXTupla2<T1, T2, T3> {

        #region Members

        public T1 A { get; set; }

        public T2 B { get; set; }

        public T3 C { get; set; }

        #endregion

        #region Constructor

        public DXTupla2(T1 a, T2 b, T3 c) {
            A = a;
            B = b;
            C = c;
        }

        #endregion

        #region Methods

        public override string ToString() {
            return string.Format("DXTupla2 ({0}|{1}|{2})", A?.ToString(), B?.ToString(), C?.ToString());
        }

        #endregion

    }

}
