using System.Collections.Generic;
using static Omegonprocam;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// Reads a camera model's capabilities from its flag bits.
    /// </summary>
    public static class CameraHelper
    {
        public static bool checkEFlag(ulong flags, eFLAG flag)
        {
            return (flags & (ulong)flag) != 0;
        }

        /// <summary>
        /// A USB3 camera on a USB2 port is USB3_OVER_2; without a USB3 flag it is USB2.
        /// </summary>
        public static UsbModes resolveUsbModeByEFlag(ulong flags)
        {
            if (checkEFlag(flags, eFLAG.FLAG_USB30_OVER_USB20))
            {
                return UsbModes.USB3_OVER_2;
            }
            if (checkEFlag(flags, eFLAG.FLAG_USB30))
            {
                return UsbModes.USB3;
            }
            return UsbModes.USB2;
        }

        /// <summary>
        /// 8 bits always, then each deeper raw depth the flags name, in ascending order.
        /// </summary>
        public static IEnumerable<int> resolveRawBitdeptsByEFlag(ulong flags)
        {
            var depths = new List<int> { 8 };
            if (checkEFlag(flags, eFLAG.FLAG_RAW10)) depths.Add(10);
            if (checkEFlag(flags, eFLAG.FLAG_RAW12)) depths.Add(12);
            if (checkEFlag(flags, eFLAG.FLAG_RAW14)) depths.Add(14);
            if (checkEFlag(flags, eFLAG.FLAG_RAW16)) depths.Add(16);
            return depths;
        }
    }
}
