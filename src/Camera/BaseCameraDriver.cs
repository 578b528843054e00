using OpenCvSharp;
using System;
using static Omegonprocam;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// Receives each frame; binning is the factor the frame was binned by (1 = none).
    /// </summary>
    public delegate void DataArrivalEventHandler(HandledRessource<CameraImage> image, int binning);

    /// <summary>
    /// Drives an opened camera that delivers raw one-channel frames. Frames arrive on the
    /// camera's frame thread through DataArrivalEventV2; exposure times are in ms.
    /// </summary>
    public class BaseCameraDriver
    {
        public delegate void ExposureTimeEventHandler(object sender, float current, float total);
        public delegate void SingleFrameFinishedEventHandler(object sender);

        /// <summary>
        /// Ticks about every 100 ms while a frame exposes, with elapsed and total ms.
        /// </summary>
        public event ExposureTimeEventHandler ExposureTimeEvent;
        public event DataArrivalEventHandler DataArrivalEventV2;

        protected Omegonprocam camera;
        CameraDevice device;
        ExposureTimeEventHandler frameProgress;
        SingleFrameFinishedEventHandler frameFinished;
        bool stopped;
        int appliedOffsetX, appliedOffsetY;

        public int RawBits { get; private set; }
        public bool GammaSettable { get; protected set; }
        public bool RoiIsApplied { get; private set; }
        public int LastAppliedRoiWidth { get; private set; }
        public int LastAppliedRoiHeight { get; private set; }

        /// <summary>
        /// The ROI selection in sensor pixels; SetRoi applies it.
        /// </summary>
        public int RoiOffsetX { get; set; }
        public int RoiOffsetY { get; set; }
        public int RoiWidth { get; set; }
        public int RoiHeight { get; set; }

        /// <summary>
        /// Opens the camera for raw frames of rawBits; throws InvalidOperationException when the
        /// camera cannot be opened or has no such depth. The selection starts as the centre half.
        /// </summary>
        public BaseCameraDriver(CameraDevice cameraDev, int rawBits)
        {
            this.device = cameraDev;
            this.RawBits = rawBits;
            camera = Omegonprocam.Open(cameraDev.Id);
            if (camera == null)
            {
                throw new InvalidOperationException("Camera " + cameraDev.Id + " cannot be opened.");
            }
            camera.put_Option(eOPTION.OPTION_RAW, 1);
            if (!camera.put_Option(eOPTION.OPTION_BITDEPTH, rawBits))
            {
                camera.Close();
                throw new InvalidOperationException("Camera " + cameraDev.Id + " has no " + rawBits + "-bit mode.");
            }
            camera.get_Size(out int width, out int height);
            RoiOffsetX = width / 4;
            RoiOffsetY = height / 4;
            RoiWidth = width / 2;
            RoiHeight = height / 2;
        }

        protected virtual MatType DetermineMatrixType()
        {
            return RawBits <= 8 ? MatType.CV_8UC1 : MatType.CV_16UC1;
        }

        protected virtual int GetChannelCount()
        {
            return 1;
        }

        public int ChannelCount
        {
            get { return GetChannelCount(); }
        }

        public string Model
        {
            get { return device.Model; }
        }

        public bool HasHardwareROI
        {
            get { return device.HasHardwareROI; }
        }

        public bool CanSetTemperature
        {
            get { return device.CanSetTemperature; }
        }

        public float MaxExposureTime
        {
            get
            {
                camera.get_ExpTimeRange(out _, out uint max, out _);
                return max / 1000f;
            }
        }

        public float CameraExposureTime
        {
            get
            {
                camera.get_ExpoTime(out uint time);
                return time / 1000f;
            }
            set { camera.put_ExpoTime((uint)Math.Round(value * 1000)); }
        }

        /// <summary>
        /// Analog gain in percent (100 is 1x).
        /// </summary>
        public float NGain
        {
            get
            {
                camera.get_ExpoAGain(out ushort gain);
                return gain;
            }
            set { camera.put_ExpoAGain((ushort)Math.Round(value)); }
        }

        /// <summary>
        /// 1 is linear; the camera applies it to processed frames only.
        /// </summary>
        public float Gamma
        {
            get
            {
                camera.get_Gamma(out int gamma);
                return gamma / 100f;
            }
            set { camera.put_Gamma((int)Math.Round(value * 100)); }
        }

        public Binnings Binning
        {
            get
            {
                camera.get_Option(eOPTION.OPTION_BINNING, out int factor);
                return (Binnings)(factor - 1);
            }
            set { camera.put_Option(eOPTION.OPTION_BINNING, (int)value + 1); }
        }

        public bool ConversionGainSettable
        {
            get { return CameraHelper.checkEFlag(device.CameraInstance.model.flag, eFLAG.FLAG_CG); }
        }

        /// <summary>
        /// NOT_AVAILABLE when the camera has no conversion gain; setting it then does nothing.
        /// </summary>
        public CGModes ConversionGain
        {
            get
            {
                if (!ConversionGainSettable) return CGModes.NOT_AVAILABLE;
                camera.get_Option(eOPTION.OPTION_CG, out int cg);
                return cg == 1 ? CGModes.HCG : CGModes.LCG;
            }
            set
            {
                if (ConversionGainSettable && value != CGModes.NOT_AVAILABLE)
                {
                    camera.put_Option(eOPTION.OPTION_CG, value == CGModes.HCG ? 1 : 0);
                }
            }
        }

        public bool CoolingEnabled
        {
            get
            {
                camera.get_Option(eOPTION.OPTION_TEC, out int tec);
                return CanSetTemperature && tec == 1;
            }
        }

        /// <summary>
        /// Switches the cooler on towards target (°C); nothing on a camera without cooler.
        /// </summary>
        public void ActivateCooling(float target)
        {
            camera.put_Option(eOPTION.OPTION_TECTARGET, (int)Math.Round(target * 10));
            camera.put_Option(eOPTION.OPTION_TEC, 1);
        }

        public void DeactivateCooling()
        {
            camera.put_Option(eOPTION.OPTION_TEC, 0);
        }

        /// <summary>
        /// Size of full frames as delivered, after binning.
        /// </summary>
        public System.Drawing.Size ImageSize
        {
            get
            {
                camera.get_Size(out int width, out int height);
                int factor = (int)Binning + 1;
                return new System.Drawing.Size(width / factor, height / factor);
            }
        }

        /// <summary>
        /// Begins delivering frames: streaming, or per trigger after TriggerMode.
        /// </summary>
        public void Start()
        {
            camera.StartPullModeWithCallback(onCameraEvent);
        }

        /// <summary>
        /// Stops the frames and releases the camera, so it can be opened again.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            camera.Close();
        }

        public void VideoMode()
        {
            camera.put_Option(eOPTION.OPTION_TRIGGER, 0);
        }

        /// <summary>
        /// From now on a frame starts only on Trigger; a frame that is exposing still arrives.
        /// </summary>
        public void TriggerMode()
        {
            camera.put_Option(eOPTION.OPTION_TRIGGER, 1);
        }

        /// <summary>
        /// Takes one frame (in trigger mode): progress ticks go to exposureTime, and finished is
        /// called after the frame was delivered. Trigger(null, null) instead ends the frame that
        /// is exposing now, which is then delivered at once.
        /// </summary>
        public void Trigger(ExposureTimeEventHandler exposureTime, SingleFrameFinishedEventHandler finished)
        {
            if (exposureTime == null && finished == null)
            {
                camera.EndExposure();
                return;
            }
            lock (this)
            {
                frameProgress = exposureTime;
                frameFinished = finished;
            }
            camera.Trigger(1);
        }

        /// <summary>
        /// Drops the frame that is exposing: no frame and no finished call for it.
        /// </summary>
        public void CancelFrame()
        {
            lock (this)
            {
                frameProgress = null;
                frameFinished = null;
            }
            camera.Trigger(0);
        }

        /// <summary>
        /// Applies the selection on the camera (as the camera aligned it); frames get its size.
        /// Nothing without hardware ROI.
        /// </summary>
        public void SetRoi()
        {
            if (!camera.put_Roi(RoiOffsetX, RoiOffsetY, RoiWidth, RoiHeight)) return;
            camera.get_Roi(out appliedOffsetX, out appliedOffsetY, out int width, out int height);
            LastAppliedRoiWidth = width;
            LastAppliedRoiHeight = height;
            RoiIsApplied = true;
        }

        public void ResetROI()
        {
            camera.put_Roi(0, 0, 0, 0);
            RoiIsApplied = false;
        }

        void onCameraEvent(eEVENT cameraEvent)
        {
            if (stopped) return;
            if (cameraEvent == eEVENT.EVENT_EXPOSING)
            {
                if (!camera.get_ExposureProgress(out uint elapsed, out uint total)) return;
                ExposureTimeEvent?.Invoke(this, elapsed / 1000f, total / 1000f);
                frameProgress?.Invoke(this, elapsed / 1000f, total / 1000f);
                return;
            }
            if (!camera.PullImageV2(IntPtr.Zero, 0, out FrameInfoV2 frameInfo)) return;
            var mat = new Mat(frameInfo.height, frameInfo.width, DetermineMatrixType());
            if (!camera.PullImageV2(mat.Data, (int)(mat.Total() * mat.ElemSize()), out frameInfo))
            {
                mat.Dispose();
                return;
            }
            // Consumers take their own handles; the Mat is freed when the last one is disposed.
            var image = new HandledRessource<CameraImage>(new CameraImage(mat, createInfo()));
            using (image.RequestHandle())
            {
                DataArrivalEventV2?.Invoke(image, (int)Binning + 1);
            }
            SingleFrameFinishedEventHandler finished;
            lock (this)
            {
                finished = frameFinished;
                frameProgress = null;
                frameFinished = null;
            }
            finished?.Invoke(this);
        }

        CameraImageInfo createInfo()
        {
            camera.get_RawFormat(out uint fourCC);
            var info = new CameraImageInfo
            {
                CreationDate = DateTime.Now,
                IsRGB = ChannelCount == 3,
                IsMONO = ChannelCount == 1 && device.IsMonochromatic,
                IsRAW = ChannelCount == 1 && !device.IsMonochromatic,
                RawBits = RawBits,
                RawFormat = fourCC,
                Gamma = GammaSettable ? Gamma : (float?)null,
                RoiApplied = RoiIsApplied,
                AnalogGain = NGain,
                LinearGain = NGain / 100
            };
            if (RoiIsApplied)
            {
                info.RoiOffsetX = appliedOffsetX;
                info.RoiOffsetY = appliedOffsetY;
                info.RoiWidth = LastAppliedRoiWidth;
                info.RoiHeight = LastAppliedRoiHeight;
            }
            if (camera.get_Temperature(out short temperature))
            {
                info.Temperature = temperature / 10f;
            }
            if (CoolingEnabled)
            {
                camera.get_Option(eOPTION.OPTION_TECTARGET, out int target);
                info.TargetTemperature = target / 10f;
            }
            return info;
        }
    }
}
