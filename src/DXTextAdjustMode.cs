namespace CyvaNex
{
        /// <summary>
        /// General adjust options
        /// </summary>
        public enum DXTextAdjustMode : byte
        {

            /// <summary>
            /// Bitmaps are handled to see close pixels, to reduce copy artifacts
            /// </summary>
            PixelPerfect=0,

            /// <summary>
            /// Bitmaps are handled like gpu images, to reduce copy artifacts
            /// </summary>
            Image,

            /// <summary>
            /// Like PixelPerfect, but bitmaps are handled to see close pixels, to reduce copy artifacts
            /// </summary>
            Dynamic

        }
}
