/*
 * Wraps one camera device record and exposes what its model supports. Each capability property
 * passes the model's flag field and one eFLAG value to CameraHelper, while the names come from the
 * record's strings. The list of image modes is filled once in the constructor from the raw bit
 * depths, two entries per depth, and is not rebuilt later. Equality and the hash code both use
 * only the device id, so two wrappers around records with the same id count as the same camera,
 * for example in lists and dictionaries.
 */
using static Omegonprocam;
using System.Collections.Generic;

namespace AstroPhotoCapture.Camera
{
    public class CameraDevice
    {
        /// <summary>
        /// Device record that every property reads; it is set only in the constructor and handed
        /// out unchanged through CameraInstance.
        /// </summary>
        DeviceV2 cam;
        /// <summary>
        /// Filled by the constructor and returned as is by SupportedImageModes.
        /// </summary>
        List<ImageMode> formats = new List<ImageMode>();

        public bool HasHardwareROI
        {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_ROI_HARDWARE);
            }
        }
        public bool HasTEC {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_TEC_ONOFF);
            }
        }
        public bool CanGetTemperature
        {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_GETTEMPERATURE);
            }
        }
        /// <summary>
        /// Tests the same flag as HasTEC and TECSupport, so those three properties always return
        /// the same value.
        /// </summary>
        public bool CanSetTemperature
        {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_TEC_ONOFF);
            }
        }

        public UsbModes UsbMode
        {
            get
            {
                return CameraHelper.resolveUsbModeByEFlag(cam.model.flag);
            }
        }

        public string Id
        {
            get
            {
                return cam.id;
            }
        }

        public string Model
        {
            get
            {
                return cam.model.name;
            }
        }

        public string Name
        {
            get
            {
                // Only a trailing marker triggers the strip, but Replace then removes every
                // occurrence; "Cam (USB2.0)" becomes "Cam " with the space kept.
                if (cam.displayname.EndsWith("(USB2.0)")) {
                    return cam.displayname.Replace("(USB2.0)", "");
                }

                return cam.displayname;
            }
        }

        public bool HasFan
        {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_FAN);
            }
        }
        public bool IsMonochromatic
        {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_MONO);
            }
        }

        public IEnumerable<int> SupportedRAWFormats
        {
            get
            {
                return CameraHelper.resolveRawBitdeptsByEFlag(cam.model.flag);
            }
        }

        public IEnumerable<ImageMode> SupportedImageModes
        {
            get
            {
                return formats;
            }
        }

        public ImageMode DefaultImageMode
        {
            get
            {
                // Built fresh on every read with 8 bits and the last argument false, regardless of
                // which depths the model reports.
                return new ImageMode(this.IsMonochromatic, 8, false);
            }
        }

        public string DisplayText
        {
            get
            {
                // Gives the same text as ToString: the name followed by the UsbMode enum name in
                // brackets, such as "(USB3)".
                return Name + " (" + UsbMode.ToString() + ")";
            }
        }

        public bool TECSupport
        {
            get
            {
                return CameraHelper.checkEFlag(cam.model.flag, eFLAG.FLAG_TEC_ONOFF);
            }
        }

        public DeviceV2 CameraInstance
        {
            get
            {
                return cam;
            }
        }

        public CameraDevice(DeviceV2 cam)
        {
            this.cam = cam;

            // Depths come from the model flag; for each one a false and then a true mode are
            // added, so depths {8, 12} give four modes.
            foreach (var bits in SupportedRAWFormats)
            {
                formats.Add(new ImageMode(IsMonochromatic, bits, false));
                formats.Add(new ImageMode(IsMonochromatic, bits, true));
            }
        }

        public override string ToString()
        {
            return Name + " (" + UsbMode.ToString() + ")";
        }

        /// <summary>
        /// Null or any object that is not a CameraDevice gives false; otherwise only the ids are
        /// compared, matching GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = obj as CameraDevice;
            if (other == null)
                return false;
            else
                return cam.id == other.cam.id;
        }

        public bool Equals(CameraDevice p)
        {
            // The cast to object keeps the null check on reference identity, independent of any
            // operator overloads.
            if ((object)p == null)
            {
                return false;
            }

            return cam.id == p.cam.id;
        }

        public override int GetHashCode()
        {
            return cam.id.GetHashCode();
        }
    }
}
