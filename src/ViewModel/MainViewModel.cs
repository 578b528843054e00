/*
 * View model for the main capture window. It holds the state the UI binds to: preview and
 * recording flags, file formats, sequence settings, exposure times, temperature and ROI
 * visibility, and the memory and buffer indicators. Most setters store a field and raise a change
 * notification. Computed properties such as button texts and labels have no field; the setters
 * they depend on raise their names. CameraDriver is the hub: setting it raises a notification with
 * a null name, so driver-derived properties are re-read. The exposure setters pass values to the
 * driver only while the matching tab is selected.
 */
using System.Collections.Generic;
using AstroPhotoCapture.Model;
using AstroPhotoCapture.Camera;
using AstroPhotoCapture.Service;
using System.Windows;
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Drawing.Printing;
using AstroPhotoCapture.Properties;

namespace AstroPhotoCapture.ViewModel
{
    class MainViewModel : ViewModelBase
    {
        private PictureBoxConsumer _PictureBoxConsumer;
        private bool _InRoiSelectionMode;
        private string _ImageFormat = ".png";
        private string _VideoFormat = ".avi";
        private float _DestinationTemperature = 10f;
        private bool _ShowProcessStatus;
        private bool _ShowBufferStatus;
        private bool _ShowMarkerCross;
        private bool _ShowMarkerPlus;
        private string _ProcessMessage;
        private bool _PhotoPreviewRunning;
        private float _ProcessStatus;
        private float _VideoLength = 5f;
        private bool _VideoPreviewRunning;
        private bool _IsRecording;
        private string _SequenceImagePrefix = "test";
        private int _SequenceImageCount = 1;
        private bool _ShowTemperatureBox = true;
        private bool _ShowROIBox = true;
        private List<CameraDevice> _connectedCameras;
        private CameraDevice _connectedCamera;
        private BaseCameraDriver _CameraDriver;
        private ImageMode _SelectedImageMode = new ImageMode(true, 8, true);
        private bool _ControlsEnabled = true;
        /// <summary>
        /// A negative value in either exposure field means "not yet read"; the getters then load
        /// the exposure from the driver.
        /// </summary>
        public float _ExposureTimePhoto;
        public float _ExposureTimeVideo;
        private string _VideoExposureTimeLabel;
        private bool _JalvoviaLogoVisible = true;
        private int _tabSelection;
        private float _bufferStatus;
        private float _currentMemoryPercentage = 75;
        private string _memorySliderText = "";

        public PictureBoxConsumer PictureBoxConsumer
        {
            get { return _PictureBoxConsumer; }
            set
            {
                _PictureBoxConsumer = value;
                NotifyPropertyChanged("PictureBoxConsumer");
            }
        }

        public MainViewModel()
        {
        }

        public bool InRoiSelectionMode
        {
            get
            {
                return this._InRoiSelectionMode;
            }
            set
            {
                // Returning early on an unchanged value avoids redundant change notifications.
                if (this._InRoiSelectionMode == value)
                {
                    return;
                }
                this._InRoiSelectionMode = value;
                this.NotifyPropertyChanged("InRoiSelectionMode");
            }
        }

        public string ImageFormat
        {
            get { return this._ImageFormat; }
            set
            {
                this._ImageFormat = value;
                this.NotifyPropertyChanged("ImageFormat");
            }
        }
        public string VideoFormat
        {
            get { return this._VideoFormat; }
            set
            {
                this._VideoFormat = value;
                this.NotifyPropertyChanged("VideoFormat");
            }
        }
        public float DestinationTemperature
        {
            get
            {
                return this._DestinationTemperature;
            }
            set
            {
                this._DestinationTemperature = value;
                this.NotifyPropertyChanged("DestinationTemperature");
            }
        }
        public bool ShowProcessStatus
        {
            get
            {
                return this._ShowProcessStatus;
            }
            set
            {
                if (value == this._ShowProcessStatus)
                {
                    return;
                }
                this._ShowProcessStatus = value;
                this.NotifyPropertyChanged("ShowProcessStatus");
            }
        }

        public bool ShowBufferStatus
        {
            get
            {
                return this._ShowBufferStatus;
            }
            set
            {
                if (value == this._ShowBufferStatus)
                {
                    return;
                }
                this._ShowBufferStatus = value;
                this.NotifyPropertyChanged("ShowBufferStatus");
            }
        }

        public bool ShowMarkerCross
        {
            get
            {
                return this._ShowMarkerCross;
            }
            set
            {
                if (this._ShowMarkerCross == value)
                {
                    return;
                }
                this._ShowMarkerCross = value;
                // Cross and plus markers exclude each other. Setting the other marker to false
                // runs its setter, and that setter does not call back because it only turns this
                // marker off when its own value is true.
                if (value)
                {
                    this.ShowMarkerPlus = false;
                }
                this.NotifyPropertyChanged("ShowMarkerCross");
            }
        }
        public bool ShowMarkerPlus
        {
            get
            {
                return this._ShowMarkerPlus;
            }
            set
            {
                if (this._ShowMarkerPlus == value)
                {
                    return;
                }
                this._ShowMarkerPlus = value;
                // The early return on an equal value stops the two marker setters from calling
                // each other again.
                if (value)
                {
                    this.ShowMarkerCross = false;
                }
                this.NotifyPropertyChanged("ShowMarkerPlus");
            }
        }

        public string ProcessMessage
        {
            get { return this._ProcessMessage; }
            set
            {
                this._ProcessMessage = value;
                this.NotifyPropertyChanged("ProcessMessage");
            }
        }

        public bool PhotoPreviewRunning
        {
            get
            {
                return this._PhotoPreviewRunning;
            }
            set
            {
                this._PhotoPreviewRunning = value;
                this.NotifyPropertyChanged("PhotoPreviewRunning");
                // PhotoPreviewButtonText is computed from PhotoPreviewRunning, so it is announced
                // here for the button text to refresh.
                this.NotifyPropertyChanged("PhotoPreviewButtonText");
            }
        }

        public string PhotoPreviewButtonText
        {
            get
            {
                return (this.PhotoPreviewRunning ? Resources.ButtonStopPhotoPreview : Resources.ButtonStartPhotoPreview);
            }
        }

        public float ProcessStatus
        {
            get
            {
                return this._ProcessStatus;
            }
            set
            {
                this._ProcessStatus = value;
                this.NotifyPropertyChanged("ProcessStatus");
            }
        }
        public float VideoLength
        {
            get
            {
                return this._VideoLength;
            }
            set
            {
                this._VideoLength = value;
                this.NotifyPropertyChanged("VideoLength");
            }
        }
        public bool VideoPreviewRunning
        {
            get
            {
                return this._VideoPreviewRunning;
            }
            set
            {
                this._VideoPreviewRunning = value;
                this.NotifyPropertyChanged("VideoPreviewRunning");
                // Same pattern as the photo preview: the computed button text follows the running
                // flag.
                this.NotifyPropertyChanged("VideoPreviewButtonText");
            }
        }

        public string VideoPreviewButtonText
        {
            get
            {
                if (!VideoPreviewRunning)
                    return Resources.ButtonStartLiveView;
                else
                    return Resources.ButtonStopLiveView;
            }
        }

        public bool CameraBound
        {
            // CameraBound has no notification of its own; it is refreshed by the null-name
            // notification in the CameraDriver setter.
            get { return CameraDriver != null; }
        }

        public bool IsRecording
        {
            get
            {
                return this._IsRecording;
            }
            set
            {
                this._IsRecording = value;
                this.NotifyPropertyChanged("IsRecording");
                // Both start/stop labels depend on IsRecording, so both are announced.
                this.NotifyPropertyChanged("TakeImageStartStopLabel");
                this.NotifyPropertyChanged("TakeVideoStartStopLabel");
            }
        }
        public string TakeImageStartStopLabel
        {
            get
            {
                // A count of exactly 1 selects the single-image label; any other count, including
                // 0 or 5, selects the sequence label.
                if (this.IsRecording)
                    return SequenceImageCount == 1 ? Resources.LabelPhotoStopSingleImage : Resources.LabelPhotoStopSequence;
                else
                    return SequenceImageCount == 1 ? Resources.LabelPhotoStartSingleImage : Resources.LabelPhotoStartSequence;
            }
        }

        public string TakeVideoStartStopLabel
        {
            get
            {
                if (this.IsRecording)
                    return Resources.LabelVideoStopRecord;
                else
                    return Resources.LabelVideoStartRecord;
            }
        }

        public string SequenceImagePrefix
        {
            get
            {
                return this._SequenceImagePrefix;
            }
            set
            {
                this._SequenceImagePrefix = value;
                this.NotifyPropertyChanged("SequenceImagePrefix");
            }
        }

        public int SequenceImageCount
        {
            get
            {
                return this._SequenceImageCount;
            }
            set
            {
                this._SequenceImageCount = value;
                this.NotifyPropertyChanged("SequenceImageCount");
                // The photo label depends on the count, so it is re-announced here.
                this.NotifyPropertyChanged("TakeImageStartStopLabel");
            }
        }

        public bool ShowROIToggle
        {
            // Like CameraBound, the ROI and temperature toggles depend on the driver and are
            // refreshed when CameraDriver is set.
            get { return CameraDriver != null && CameraDriver.HasHardwareROI; }
        }

        public bool ShowTemperatureToggle
        {
            get { return CameraDriver != null && CameraDriver.CanSetTemperature; }
        }

        public bool ShowTemperatureBox
        {
            // While the toggle is hidden this returns false even if the user chose true. The
            // stored choice shows again once a driver that can set temperature is assigned.
            get { return ShowTemperatureToggle && _ShowTemperatureBox; }
            set
            {
                _ShowTemperatureBox = value;
                NotifyPropertyChanged("ShowTemperatureBox");
            }
        }

        public bool ShowROIBox
        {
            get { return ShowROIToggle && _ShowROIBox; }
            set
            {
                _ShowROIBox = value;
                NotifyPropertyChanged("ShowROIBox");
            }
        }

        public List<CameraDevice> ConnectedCameras
        {
            get { return _connectedCameras; }
            set 
            {
                _connectedCameras = value;
                NotifyPropertyChanged("ConnectedCameras");
            }
        }

        public CameraDevice ConnectedCamera
        {
            get { return _connectedCamera; }
            set 
            {
                _connectedCamera = value;
                NotifyPropertyChanged("ConnectedCamera");
            }
        }

        public ImageMode SelectedImageMode
        {
            get { return _SelectedImageMode; }
            set
            {
                // When both are null nothing changes. A value that Equals the current mode is
                // neither stored nor announced, and going from null to a mode always stores it.
                if (_SelectedImageMode == null && value == null)
                    return;

                if (_SelectedImageMode == null || !_SelectedImageMode.Equals(value))
                {
                    _SelectedImageMode = value;
                    NotifyPropertyChanged("SelectedImageMode");
                }
            }
        }

        public bool ControlsEnabled
        {
            get {
                return _ControlsEnabled;
            }
            set
            {
                if (_ControlsEnabled == value)
                {
                    return;
                }
                _ControlsEnabled = value;
                NotifyPropertyChanged("ControlsEnabled");
            }
        }

        public BaseCameraDriver CameraDriver
        {
            get { return _CameraDriver; }
            set 
            { 
                _CameraDriver = value;
                // Under the WPF convention, a null property name tells bindings that every
                // property may have changed. This is how values that derive from the driver, such
                // as CameraBound, ShowROIToggle, ShowTemperatureBox and MaxExposureTimeVideo, are
                // refreshed.
                NotifyPropertyChanged(null);
            }
        }

        /// <summary>
        /// The video exposure is capped at 5000. With no driver the result is 5000; a driver
        /// maximum of 20000 gives 5000, and one of 1200 gives 1200.
        /// </summary>
        public float MaxExposureTimeVideo { get { return Math.Min((CameraDriver == null ? float.MaxValue : CameraDriver.MaxExposureTime), 5000); } }

        public float ExposureTimePhoto
        {
            get
            {
                if (_ExposureTimePhoto < 0 && CameraDriver != null)
                {
                    // Assigning through the setter rather than the field raises the notification;
                    // on the photo tab it also writes the same value back to the driver. If the
                    // driver reports a negative value, it is read again on every access.
                    ExposureTimePhoto = CameraDriver.CameraExposureTime;
                }
                return _ExposureTimePhoto;
            }
            set
            {
                if (_ExposureTimePhoto == value)
                    return; 

                _ExposureTimePhoto = value;
                // The driver gets the photo exposure only while the photo tab is selected; on
                // other tabs the value is only stored.
                if (TabSelection == (int)CameraMode.POMode && CameraDriver != null)
                {
                    CameraDriver.CameraExposureTime = value;
                }
                NotifyPropertyChanged("ExposureTimePhoto");
            }
        }

        public float ExposureTimeVideo
        {
            get 
            {
                if (_ExposureTimeVideo < 0 && CameraDriver != null)
                {
                    ExposureTimeVideo = CameraDriver.CameraExposureTime;
                }
                return _ExposureTimeVideo;
            }
            set
            {
                if (_ExposureTimeVideo == value)
                    return;

                _ExposureTimeVideo = value;
                // Mirrors the photo exposure, but the value is applied only while the video tab is
                // selected.
                if (TabSelection == (int)CameraMode.VIMode && CameraDriver != null)
                {
                    CameraDriver.CameraExposureTime = value;
                }
                NotifyPropertyChanged("ExposureTimeVideo");
            }
        }

        public string VideoExposureTimeLabel {
            get { return _VideoExposureTimeLabel; }
            set {
                _VideoExposureTimeLabel = value;
                 NotifyPropertyChanged("VideoExposureTimeLabel"); 
            }
        }


        public StorageService StorageService
        {
            // Exposes the shared StorageService instance so that views can bind to it through this
            // view model.
            get { return StorageService.Instance; }
        }

        /// <summary>
        /// An auto-property with no notification, so a change made from code is not seen by
        /// bindings.
        /// </summary>
        public Binnings Binning { get; set; }

        public bool JalvoviaLogoVisible
        {
            get { return _JalvoviaLogoVisible; }
            set
            {
                if (_JalvoviaLogoVisible == value)
                {
                    return;
                }

                _JalvoviaLogoVisible = value;
                this.NotifyPropertyChanged("JalvoviaLogoVisible");
            }
        }

        public float CurrentMemoryPercentage
        {
            get { return _currentMemoryPercentage; }
            set
            {
                if (_currentMemoryPercentage == value)
                {
                    return;
                }
                _currentMemoryPercentage = value;
                this.NotifyPropertyChanged("CurrentMemoryPercentage");
            }
        }

        public string MemorySliderText 
        {
            get { return _memorySliderText; }
            set
            {
                // Unchanged text raises no notification.
                if(_memorySliderText.Equals(value))
                {
                    return;
                }
                _memorySliderText = value;
                this.NotifyPropertyChanged("MemorySliderText");
            }
        }

        public int TabSelection
        {
            get { return _tabSelection; }
            set
            {
                if (_tabSelection == value)
                {
                    return;
                }
                _tabSelection = value;
                this.NotifyPropertyChanged("TabSelection");
            }
        }

        public float BufferStatus 
        {
            get { return _bufferStatus; }
            set 
            {
                // The buffer fill is clamped to the range 0 to 1, so 1.3 is stored as 1 and -0.2
                // as 0. NaN passes both comparisons and is stored as it is.
                if (value > 1.0f)
                    value = 1.0f;
                if (value < 0.0f)
                    value = 0.0f;
                if (value != _bufferStatus)
                {
                    _bufferStatus = value;
                    this.NotifyPropertyChanged("BufferStatus"); 
                }
            }
        }


        /// <summary>
        /// Re-raises the names of properties whose text comes from the localized Resources, so that
        /// bindings read the strings again in the new language.
        /// </summary>
        public void NotifyLanguageSwitched()
        {
            this.NotifyPropertyChanged("TakeImageStartStopLabel");
            this.NotifyPropertyChanged("TakeVideoStartStopLabel");
            this.NotifyPropertyChanged("ImagePreviewRunning");
            this.NotifyPropertyChanged("VideoPreviewRunning");
            this.NotifyPropertyChanged("VideoPreviewButtonText");
            this.NotifyPropertyChanged("PhotoPreviewButtonText");
        }
    }
}
