/*
 * Provides a fixed, lazily built list of 31 zoom steps ordered from factor 16 down to 1/16, plus
 * helpers that move through it by index. The private constructor means the list holds the only
 * instances, so IndexOf finds entries by reference, and a null argument gives index -1. Stepping
 * clamps at both ends, and the fitting search walks the list from the largest factor down.
 */
using System.Collections.Generic;

namespace AstroPhotoCapture.Camera
{
    public class ZoomMode
    {
        static List<ZoomMode> _ZoomModes;

        public static List<ZoomMode> ZoomModes
        {
            get
            {
                if (_ZoomModes == null)
                {
                    _ZoomModes = new List<ZoomMode>();
                    // Order matters: the stepping and fitting methods rely on descending factors.
                    _ZoomModes.Add(new ZoomMode("16 : 1", 16));
                    _ZoomModes.Add(new ZoomMode("15 : 1", 15));
                    _ZoomModes.Add(new ZoomMode("14 : 1", 14));
                    _ZoomModes.Add(new ZoomMode("13 : 1", 13));
                    _ZoomModes.Add(new ZoomMode("12 : 1", 12));
                    _ZoomModes.Add(new ZoomMode("11 : 1", 11));
                    _ZoomModes.Add(new ZoomMode("10 : 1", 10));
                    _ZoomModes.Add(new ZoomMode("9 : 1", 9));
                    _ZoomModes.Add(new ZoomMode("8 : 1", 8));
                    _ZoomModes.Add(new ZoomMode("7 : 1", 7));
                    _ZoomModes.Add(new ZoomMode("6 : 1", 6));
                    _ZoomModes.Add(new ZoomMode("5 : 1", 5));
                    _ZoomModes.Add(new ZoomMode("4 : 1", 4));
                    _ZoomModes.Add(new ZoomMode("3 : 1", 3));
                    _ZoomModes.Add(new ZoomMode("2 : 1", 2));
                    _ZoomModes.Add(new ZoomMode("1 : 1", 1));
                    _ZoomModes.Add(new ZoomMode("1 : 2", 0.5f));
                    // Factors that are not exact binary fractions come from float division, e.g.
                    // 1/3 is about 0.3333.
                    _ZoomModes.Add(new ZoomMode("1 : 3", 1f / 3f));
                    _ZoomModes.Add(new ZoomMode("1 : 4", 0.25f));
                    _ZoomModes.Add(new ZoomMode("1 : 5", 0.2f));
                    _ZoomModes.Add(new ZoomMode("1 : 6", 1f / 6f));
                    _ZoomModes.Add(new ZoomMode("1 : 7", 1f / 7f));
                    _ZoomModes.Add(new ZoomMode("1 : 8", 0.125f));
                    _ZoomModes.Add(new ZoomMode("1 : 9", 1f / 9f));
                    _ZoomModes.Add(new ZoomMode("1 : 10", 0.1f));
                    _ZoomModes.Add(new ZoomMode("1 : 11", 1f / 11f));
                    _ZoomModes.Add(new ZoomMode("1 : 12", 1f / 12f));
                    _ZoomModes.Add(new ZoomMode("1 : 13", 1f / 13f));
                    _ZoomModes.Add(new ZoomMode("1 : 14", 1f / 14));
                    _ZoomModes.Add(new ZoomMode("1 : 15", 1f / 15));
                    _ZoomModes.Add(new ZoomMode("1 : 16", 0.0625f));
                }

                return _ZoomModes;
            }
        }

        public string Description { get; private set; }
        public float Factor { get; private set; }

        private ZoomMode(string description, float factor)
        {
            this.Description = description;
            this.Factor = factor;
        }

        public static ZoomMode GetNextBiggerMode(ZoomMode zoomValue)
        {
            // Moves one entry later, toward the smaller factor: from "1 : 1" (index 15) it gives
            // "1 : 2", and "1 : 16" stays put. A value not in the list gives index 0, "16 : 1".
            var index = ZoomModes.IndexOf(zoomValue) + 1;
            if (index >= ZoomModes.Count)
            {
                index = ZoomModes.Count - 1;
            }

            return ZoomModes[index];
        }

        public static ZoomMode GetNextSmallerMode(ZoomMode zoomValue)
        {
            // Moves one entry earlier, toward the larger factor, stopping at "16 : 1"; a value not
            // in the list gives -2, clamped to "16 : 1".
            var index = ZoomModes.IndexOf(zoomValue) - 1;
            if (index < 0)
            {
                index = 0;
            }

            return ZoomModes[index];
        }

        /// <summary>
        /// Returns the largest factor whose scaled image is strictly smaller than the screen in
        /// both dimensions: a 4000 x 3000 image on 1920 x 1080 fails 1 : 2 (2000 wide) and takes 1
        /// : 3 (about 1333 x 1000). If even 1 : 16 does not fit, "16 : 1" is returned.
        /// </summary>
        public static ZoomMode GetBiggestVisibleMode(int screenWidth, int screenHeight, int imageWidth, int imageHeight)
        {
            var defaultValue = ZoomModes[0];

            foreach(ZoomMode mode in ZoomModes)
            {
                if(imageWidth * mode.Factor < screenWidth && imageHeight * mode.Factor < screenHeight)
                {
                    return mode;
                }
            }

            return defaultValue;
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
