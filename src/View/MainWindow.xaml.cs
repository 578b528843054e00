/*
 * Drives the main capture window. It picks and opens a camera, restores and saves its settings for
 * each camera model, and runs photo preview, video preview, image-sequence capture and video
 * recording through the camera driver held in the view model. SelectCamera closes any open camera
 * (saving its settings), stores the new device and image mode, loads the saved settings into the
 * driver, attaches the display consumer and starts the driver in the mode of the selected tab.
 * Photo mode leaves the driver in trigger mode and takes single frames on demand. Video mode
 * switches it to continuous video mode. Each recording creates a save consumer that stays in a
 * field until its finish callback clears it, so every record button toggles between start and
 * stop.
 */
using AstroPhotoCapture.Camera;
using AstroPhotoCapture.Cultures;
using AstroPhotoCapture.Helper;
using AstroPhotoCapture.Model;
using AstroPhotoCapture.Service;
using AstroPhotoCapture.ViewModel;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AstroPhotoCapture.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ThemedWindow, IDisposable
    {
        /// <summary>
        /// Single view model used both as the DataContext and as the shared state for every handler
        /// here; the camera driver, preview flags and capture settings all live on it.
        /// </summary>
        private MainViewModel vm = new MainViewModel();

        /// <summary>
        /// Non-null while an image sequence is being captured; BtnStartImageSequence_Click uses
        /// null to choose between start and stop, and PhotoFinishCallback sets it back to null.
        /// </summary>
        private SaveImageSequenceConsumer imageConsumer;
        /// <summary>
        /// Non-null while a video is being recorded; BtnRecordVideo_Click toggles on it and
        /// VideoFinishCallback clears it.
        /// </summary>
        private SaveVideoConsumer videoConsumer;
        /// <summary>
        /// Refreshes the memory estimate in the background; disposed in Dispose.
        /// </summary>
        private Timer timer;

        public MainWindow()
        {
            DataContext = vm;
            // Video mode is the starting mode; OpenCamera reads TabSelection to decide whether the
            // driver starts in photo or video mode.
            vm.TabSelection = (int)CameraMode.VIMode;
            InitializeComponent();
            // Both exposure sliders share one logarithmic mapping between a slider position of
            // about 0 to 1 and an exposure time in milliseconds.
            sldPhotoExposureTime.Converter = sldVidExposureTime.Converter = ExposureTimeConverter;
            sldPhotoExposureTime.ReverseConverter = sldVidExposureTime.ReverseConverter = ExposureTimeReverseConverter;
            LoadGeneralSettings();
            // Starts the memory estimate right away, so the text is shown even before a camera is
            // connected, then without an image count.
            SetTimer();
        }

        /// <summary>
        /// Inverse of ExposureTimeConverter: it takes milliseconds and returns a slider position,
        /// splitting at 1000 ms (slider 0.5) so both halves round-trip. Example: 60000 ms gives
        /// ln(60) / (4 ln 60) + 0.5 = 0.75, and 1000 ms gives 0.5.
        /// </summary>
        private double ExposureTimeReverseConverter(double value)
        {
            double dt = 1.0;
            if (value < 1000.0) { dt = 10 * Math.Log(10); }
            else             { dt =  4 * Math.Log(60); }  // half-time at 60 secs.  Experiment!
            return Math.Log(value / 1000) / dt + 0.5;     // slider is ~0.0 - 1.0~
        }

        /// <summary>
        /// Maps a slider position s to 1000 * exp(dt * (s - 0.5)) ms, with a steep lower half and a
        /// flatter upper half that meet at 1000 ms when s = 0.5. Examples: s = 0 gives 10^-5 s, or
        /// 0.01 ms; s = 0.25 gives about 3.16 ms; s = 0.75 gives 60 s; s = 1 gives 3600 s.
        /// </summary>
        private double ExposureTimeConverter(double sliderValue)
        {
            double dt = 1.0;
            if (sliderValue < 0.5) { dt = 10 * Math.Log(10); }
            else if (sliderValue >= 0.5) { dt = 4 * Math.Log(60); }  // half-time at 60 secs.  Experiment!
            double expTimeMs = (1.0 * Math.Exp(dt * (sliderValue - 0.5)))*1000;  // Exp. Time in ms.
            return expTimeMs; 
        }
        #region Events

        /// <summary>
        /// Reloads the device list each time the drop-down opens, so the list reflects the
        /// service's current devices.
        /// </summary>
        private void CmbSelectedDevice_DropDownOpened(object sender, EventArgs e)
        {
            cmbSelectedDevice.ItemsSource = CameraService.Instance.CameraDevices;
        }

        private void CmbSelectedDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection, as on disconnect, raises the event with no added item;
            // nothing is opened then.
            if (e.AddedItems.Count == 0) return;
            var camDevice = (CameraDevice)e.AddedItems[0];
            // Uses the colour space saved for this camera model, falling back to the device
            // default.
            var imageMode = LoadImageMode(camDevice);
            SelectCamera(camDevice, imageMode);
        }

        private void CmbDataColorspace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            // Keeps the current device and reopens it with the chosen image mode.
            SelectCamera(vm.ConnectedCamera, (ImageMode)e.AddedItems[0]);
        }

        /// <summary>
        /// Reopens the camera only when none is connected or when the device id or image mode
        /// differs. Setting the combo selections below raises both SelectionChanged handlers again,
        /// which call back in here with the same device and mode; this check turns those calls into
        /// no-ops, so there is no loop.
        /// </summary>
        private void SelectCamera(CameraDevice device, ImageMode imageMode)
        {
            if (vm.ConnectedCamera == null || device.Id != vm.ConnectedCamera.Id || !vm.SelectedImageMode.Equals(imageMode))
            {
                // Closing first saves the old camera's settings under its own model before the
                // view model points at the new device.
                CloseCamera();
                vm.ConnectedCamera = device;
                vm.SelectedImageMode = imageMode;

                // sync comboboxes
                cmbSelectedDevice.SelectedItem = device;
                cmbDataColorspace.SelectedItem = imageMode;

                OpenCamera();
                // The estimate depends on the new driver's image size, bit depth and channel
                // count.
                updateMemorySliderText();
            }
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            CloseCamera();
            vm.ConnectedCamera = null;
            // Clearing the combo raises SelectionChanged with no added item, which its handler
            // ignores.
            cmbSelectedDevice.SelectedItem = null;
        }

        private void OpenCamera()
        {
            vm.CameraDriver = CameraService.Instance.OpenCamera(vm.ConnectedCamera, vm.SelectedImageMode);
            if (vm.CameraDriver == null) return; // error occured during initialization of camera
            // Must run after CameraDriver is set, since it reads the model from the driver and
            // writes gain, gamma, ROI and conversion gain into it.
            var cameraSettings = LoadCameraSettings();
            if (cameraSettings != null)
            {
                if (cameraSettings.Binning != null)
                {
                    // Binning is stored as the enum name, so the matching value is found by
                    // comparing names; an unknown name leaves the driver's binning unchanged.
                    foreach (Binnings binning in Enum.GetValues(typeof(Binnings)))
                    {
                        if (cameraSettings.Binning == binning.ToString())
                        {
                            vm.CameraDriver.Binning = binning;
                        }
                    }
                }
            }
            // One display consumer per opened driver; CloseCamera disposes it.
            vm.PictureBoxConsumer = new PictureBoxConsumer(picCamera, vm.CameraDriver);
            vm.CameraDriver.Start();
            // Entering the mode of the selected tab also applies that mode's exposure time from
            // the view model to the driver.
            if (vm.TabSelection == (int)CameraMode.POMode)
                SwitchToPhotoMode();
            else
                SwitchToVideoMode();

            // Exposure progress events feed LivePreviewExposureTimeTick, which shows them only
            // during video preview with long exposures.
            vm.CameraDriver.ExposureTimeEvent += LivePreviewExposureTimeTick;
        }

        private void CloseCamera()
        {
            // Leaves ROI selection before the picture box loses its image.
            vm.InRoiSelectionMode = false;
            picCamera.Image = null;
            if (vm.CameraDriver != null)
            {
                // Settings are saved while the driver is still set, because SaveCameraSettings
                // reads gain, gamma, binning and ROI from it.
                SaveCameraSettings();
                // Cooling is switched off before the driver stops.
                vm.CameraDriver.DeactivateCooling();
                vm.CameraDriver.Stop();
                vm.PictureBoxConsumer.Dispose();
                vm.PictureBoxConsumer = null;
                vm.CameraDriver = null; // don't close, only disconnect for further reuse
            }
        }

        private void SetTimer()
        {
            // Fires immediately and then every five seconds on a thread-pool thread.
            timer = new Timer((e) => updateMemorySliderText(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        private void MemorySliderChanged_ValueChanged(object sender, double newVal)
        {
            updateMemorySliderText();
        }
        /// <summary>
        /// Estimates how many frames fit in the chosen share of memory: (available physical memory
        /// + this process's virtual size - 400 MB) * percentage / 100, divided by width * height *
        /// bytes per sample * channels. Samples over 8 bits take two bytes. Example: 2400 MB, 60 %,
        /// a 1000 x 1000 ROI, 12-bit mono: 2097152000 bytes * 0.6 / 2000000 gives 629 frames.
        /// </summary>
        private void updateMemorySliderText()
        {
            String memText = Properties.Resources.SliderMemoryText;
            // Read once: the timer runs on a pool thread while a disconnect may clear the driver.
            var cameraDriver = vm.CameraDriver;
            if (cameraDriver != null)
            {
                // An applied ROI sets the frame size; otherwise the full sensor image size is
                // used.
                var imageSize = cameraDriver.RoiIsApplied ? new System.Drawing.Size(cameraDriver.LastAppliedRoiWidth, cameraDriver.LastAppliedRoiHeight) : cameraDriver.ImageSize;
                long width = imageSize.Width;
                long height = imageSize.Height;
                int count = (int)((((long)StorageService.Instance.AvailablePhysicalMemory + Process.GetCurrentProcess().VirtualMemorySize64 - 400 * 1024 * 1024) // Reserve 400 MB
                    * vm.CurrentMemoryPercentage / 100) / (height * width * (cameraDriver.RawBits>8?2:1) * cameraDriver.ChannelCount));
                if (count < 0) count = 1;// check for overflows
                // The count is put into the localised text through its {count} placeholder.
                memText = memText + " " + Properties.Resources.SliderMemoryImageCount.Replace("{count}", count.ToString());
            }
            vm.MemorySliderText = memText;
        }

        #endregion

        #region Settings

        /// <summary>
        /// Matches the saved colour space against the device's supported modes by display text; a
        /// missing setting, missing colour space or no matching mode gives the device default.
        /// </summary>
        private ImageMode LoadImageMode(CameraDevice newCamera)
        {
            var setting = PersistenceService.Instance.GetCameraSetting(newCamera.Model);
            if (setting == null || setting.Colorspace == null) return newCamera.DefaultImageMode;
            foreach(var imgMode in newCamera.SupportedImageModes)
            {
                if (imgMode.DisplayText == setting.Colorspace) return imgMode;
            }
            return newCamera.DefaultImageMode;
        }

        private void LoadGeneralSettings()
        {
            cmbLanguages.SelectedItem = CultureResources.GetDefaultCulture();
            float? memPercent = PersistenceService.Instance.GetGeneral().MemoryAllocationPercent;
            // With no stored value the memory share defaults to 60 %.
            vm.CurrentMemoryPercentage = memPercent != null ? (float)memPercent : 60;
            StorageService.Instance.PhotoSaveDirectory = PersistenceService.Instance.GetGeneral().PhotoDirectory;
            StorageService.Instance.VideoSaveDirectory = PersistenceService.Instance.GetGeneral().VideoDirectory;
        }

        /// <summary>
        /// Resets the exposure times to 40 ms for video and 1000 ms for photo, then overwrites each
        /// value saved for this camera model; null fields keep the current or default value.
        /// Returns the setting so OpenCamera can apply binning, or null when the model has none.
        /// </summary>
        private CameraSetting LoadCameraSettings()
        {
            var setting = PersistenceService.Instance.GetCameraSetting(vm.CameraDriver.Model);
            vm.ExposureTimeVideo = 40;
            vm.ExposureTimePhoto = 1000;
            if (setting != null)
            {
                // Video gain and gamma are written first and the photo values after them, so when
                // both are stored the driver keeps the photo gain and gamma.
                if (setting.VideoGain != null) vm.CameraDriver.NGain = (float)setting.VideoGain;
                if (setting.VideoExposureTimeMillisec != null) vm.ExposureTimeVideo = (float)setting.VideoExposureTimeMillisec;
                if (setting.VideoGamma != null) vm.CameraDriver.Gamma = (float)setting.VideoGamma;
                if (setting.VideoDurationSeconds != null) vm.VideoLength = (float)setting.VideoDurationSeconds;
                // Video and photo suffixes both go to SequenceImagePrefix; the photo suffix is
                // applied later and takes precedence.
                if (setting.VideoSuffix != null) vm.SequenceImagePrefix = setting.VideoSuffix;
                // The saved format is taken only when some item of the format combo carries it as
                // its tag.
                if (setting.VideoFormat != null) foreach (var item in cmbVideoFormat.Items) if ((item as ComboBoxItem).Tag != null && (item as ComboBoxItem).Tag.Equals(setting.VideoFormat)) vm.VideoFormat = setting.VideoFormat;
                // Only the names LCG and HCG are recognised; other text leaves the conversion gain
                // as it is.
                if (setting.CGMode != null)
                    switch (setting.CGMode)
                    {
                        case "LCG":
                            vm.CameraDriver.ConversionGain = CGModes.LCG;
                            break;
                        case "HCG":
                            vm.CameraDriver.ConversionGain = CGModes.HCG;
                            break;
                        default:
                            break;
                    }
                if (setting.PhotoGain != null) vm.CameraDriver.NGain = (float)setting.PhotoGain;
                if (setting.PhotoExposureTimeMillisec != null) vm.ExposureTimePhoto = (float)setting.PhotoExposureTimeMillisec;
                if (setting.PhotoGamma != null) vm.CameraDriver.Gamma = (float)setting.PhotoGamma;
                if (setting.PhotoImageCount != null) vm.SequenceImageCount = (int)setting.PhotoImageCount;
                if (setting.PhotoSuffix != null) vm.SequenceImagePrefix = setting.PhotoSuffix;
                if (setting.PhotoFormat != null) foreach (var item in cmbImageFormat.Items) if ((item as ComboBoxItem).Tag != null && (item as ComboBoxItem).Tag.Equals(setting.PhotoFormat)) vm.ImageFormat = setting.PhotoFormat;
                // Each ROI field is applied on its own, so a partly stored ROI keeps the driver's
                // values for the rest.
                if (setting.Roi != null)
                {
                    if (setting.Roi.Width != null) vm.CameraDriver.RoiWidth = (int)setting.Roi.Width;
                    if (setting.Roi.Height != null) vm.CameraDriver.RoiHeight = (int)setting.Roi.Height;
                    if (setting.Roi.OffsetX != null) vm.CameraDriver.RoiOffsetX = (int)setting.Roi.OffsetX;
                    if (setting.Roi.OffsetY != null) vm.CameraDriver.RoiOffsetY = (int)setting.Roi.OffsetY;
                }
            }
            return setting;
        }

        private void SaveGeneralSettings()
        {
            GeneralSettings setting = new GeneralSettings();
            // Only the two-letter language code is stored.
            setting.Language = Properties.Resources.Culture.TwoLetterISOLanguageName;
            setting.MemoryAllocationPercent = vm.CurrentMemoryPercentage;
            setting.PhotoDirectory = StorageService.Instance.PhotoSaveDirectory;
            setting.VideoDirectory = StorageService.Instance.VideoSaveDirectory;
            PersistenceService.Instance.SaveGeneral(setting);
        }

        private void SaveCameraSettings()
        {
            // Written each time a camera closes, keyed by the driver's model.
            CameraSetting cameraSetting = new CameraSetting();
            cameraSetting.CameraModel = vm.CameraDriver.Model;
            cameraSetting.Colorspace = vm.SelectedImageMode.DisplayText;

            cameraSetting.PhotoExposureTimeMillisec = vm.ExposureTimePhoto;
            // Gain and gamma are single driver values, so the photo and video entries get the same
            // numbers.
            cameraSetting.PhotoGain = vm.CameraDriver.NGain;
            cameraSetting.PhotoGamma = vm.CameraDriver.Gamma;
            cameraSetting.PhotoFormat = vm.ImageFormat;
            cameraSetting.PhotoImageCount = vm.SequenceImageCount;
            cameraSetting.PhotoSuffix = vm.SequenceImagePrefix;

            cameraSetting.VideoExposureTimeMillisec = vm.ExposureTimeVideo;
            cameraSetting.VideoGain = vm.CameraDriver.NGain;
            cameraSetting.VideoGamma = vm.CameraDriver.Gamma;
            cameraSetting.VideoFormat = vm.VideoFormat;
            cameraSetting.VideoDurationSeconds = vm.VideoLength;
            cameraSetting.VideoSuffix = vm.SequenceImagePrefix;

            // Binning and conversion gain are stored as enum names, which OpenCamera and
            // LoadCameraSettings match again by name.
            cameraSetting.Binning = vm.CameraDriver.Binning.ToString();
            cameraSetting.CGMode = vm.CameraDriver.ConversionGain.ToString();

            cameraSetting.Roi = new RoiSetting(vm.CameraDriver.RoiOffsetX,vm.CameraDriver.RoiOffsetY,vm.CameraDriver.RoiWidth,vm.CameraDriver.RoiHeight);

            PersistenceService.Instance.SaveCamera(cameraSetting);
        }

        #endregion

        /// <summary>
        /// This method handles the countup progress bars for a live view photo as well as livevideo equally 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="current"></param>
        /// <param name="total"></param>
        private void LivePreviewExposureTimeTick(object sender, float current, float total)
        {
            if (vm.VideoPreviewRunning && vm.CameraDriver.CameraExposureTime > 2000) // liveview only for exp. times > 2s.
            {
                vm.ShowProcessStatus = true;
                // Times arrive in milliseconds: total 10000 and current 2500 give 7.5 s remaining
                // and a progress of 0.25.
                var timeRemaining = (total - current) / 1000;
                vm.ProcessMessage = Properties.Resources.StatusMsgLiveView.Replace("{timeRemaining}", StringHelper.Format(TimeSpan.FromSeconds(timeRemaining)));
                vm.ProcessStatus = current / total;
            }
        }

        private void TglGroups_Click(object sender, RoutedEventArgs e)
        {
            // When the ROI, temperature, device and configuration panels are all hidden, the image
            // area spans both grid columns and the logo is hidden; otherwise it takes one column.
            if (!vm.ShowROIBox && !vm.ShowTemperatureBox && !tglDevice.IsChecked.Value && !tglConfig.IsChecked.Value)
            {
                grdImageArea.SetValue(Grid.ColumnSpanProperty, 2);
                vm.JalvoviaLogoVisible = false;
            }
            else
            {
                grdImageArea.SetValue(Grid.ColumnSpanProperty, 1);
                vm.JalvoviaLogoVisible = true;
            }
        }

        private void TbcMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Prevent execution on creation phase, and for the lists inside the tabs, whose
            // SelectionChanged bubbles up to here.
            if (vm.CameraDriver == null || e.OriginalSource != tbcMode) return;
            if (tbcMode.SelectedIndex == (int)CameraMode.VIMode)
            {
                vm.TabSelection = (int)CameraMode.VIMode;
                SwitchToVideoMode();
            }
            else
            {
                vm.TabSelection = (int)CameraMode.POMode;
                SwitchToPhotoMode();
            }
        }

        private void BtnImagePreview_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts a single preview frame and cancels it.
            if (vm.PhotoPreviewRunning)
            {
                StopPhotoPreview();
            }
            else
            {
                StartPhotoPreview();
            }
        }

        private void BtnSelectDestFolder_Click(object sender, RoutedEventArgs e)
        {
            // The chosen folder applies to the tab in use; a cancelled dialog returns null and
            // keeps the old folder.
            if (vm.TabSelection == (int)CameraMode.VIMode)
            {
                var newFolder = StorageService.Instance.BrowseFolder(StorageService.Instance.VideoSaveDirectory);
                if (newFolder != null)
                    StorageService.Instance.VideoSaveDirectory = newFolder;
            }
            else
            {
                var newFolder = StorageService.Instance.BrowseFolder(StorageService.Instance.PhotoSaveDirectory);
                if (newFolder != null)
                    StorageService.Instance.PhotoSaveDirectory = newFolder;
            }
        }

        private void MaskNumericInput(object sender, TextCompositionEventArgs e)
        {
            // Checks the text as it would read with the new input appended, and cancels the input
            // unless the result is a count from 1 to 1000. Example: typing 0 after 100 gives 1000
            // and is accepted; another 0 gives 10000 and is rejected.
            e.Handled = !IsValidSequenceCount(((TextBox)sender).Text + e.Text);
        }

        public static  bool IsValidSequenceCount(string str)
        {
            int value;
            return Int32.TryParse(str, out value) && value >= 1 && value <= 1000;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text the input mask cannot stop, such as an empty box after deleting characters, is
            // reset to 1.
            if (!IsValidSequenceCount(((TextBox)sender).Text))
            {
                ((TextBox)sender).Text ="1";
            }
        }

        private void BtnStartImageSequence_Click(object sender, RoutedEventArgs e)
        {
            // A null consumer means no sequence is running, so this click starts one; otherwise it
            // stops the running one.
            if (imageConsumer == null)
            {
                // A pending preview frame is cancelled before capture takes over the driver.
                if (vm.PhotoPreviewRunning) StopPhotoPreview();
                imageConsumer = new SaveImageSequenceConsumer(vm.SequenceImagePrefix, vm.ImageFormat,
                    PhotoFinishCallback,
                    vm.SequenceImageCount, vm.CameraDriver, PhotoStatusCallback, vm.CameraDriver.CameraExposureTime,UpdateBufferStatus,(int)vm.CurrentMemoryPercentage);
                // Frames for the sequence come from continuous video mode.
                vm.CameraDriver.VideoMode();
                imageConsumer.Start();
                vm.ShowProcessStatus = true;
                vm.ShowBufferStatus = true;
                vm.IsRecording = true;
                vm.ControlsEnabled = false;
            }
            else
            {
                // Stopping returns the driver to trigger mode; the consumer field itself is
                // cleared by PhotoFinishCallback.
                vm.CameraDriver.TriggerMode();
                imageConsumer.Stop();
                vm.ControlsEnabled = true;
            }
        }

        private void BtnRecordVideo_Click(object sender, RoutedEventArgs e)
        {
            if (videoConsumer == null)
            {
                // Video mode is set before the consumer is created and started.
                vm.CameraDriver.VideoMode();
                videoConsumer = new SaveVideoConsumer(vm.SequenceImagePrefix, vm.VideoFormat,
                    VideoFinishCallback,
                    vm.VideoLength, vm.CameraDriver, VideoStatusCallback,vm.CameraDriver.CameraExposureTime, UpdateBufferStatus, (int)vm.CurrentMemoryPercentage); 
                videoConsumer.Start();
                vm.ShowProcessStatus = true;
                vm.ShowBufferStatus = true;
                vm.IsRecording = true;
                vm.ControlsEnabled = false;
            }
            else
            {
                // Trigger mode is restored only when no video preview was running, so an active
                // preview continues after recording stops.
                if (!vm.VideoPreviewRunning)
                {
                    vm.CameraDriver.TriggerMode();
                }
                // The consumer is stopped first, so the frame that ends below finishes it.
                videoConsumer.Stop();
                vm.CameraDriver.Trigger(null, null); // stop current frame
                vm.ControlsEnabled = true;
            }
        }

        private void UpdateBufferStatus(float percent)
        {
            vm.BufferStatus = percent;
        }

        /// <summary>
        /// Clears videoConsumer so the next click on the record button starts a new recording, and
        /// leaves the driver in video mode while a preview is running.
        /// </summary>
        private void VideoFinishCallback(IImageConsumer sender)
        {
            vm.ShowProcessStatus = false;
            vm.ShowBufferStatus = false;
            videoConsumer = null;
            vm.IsRecording = false;
            if (!vm.VideoPreviewRunning)
            {
                vm.CameraDriver.TriggerMode();
            }
            vm.ControlsEnabled = true;
        }

        /// <summary>
        /// Clears imageConsumer so the next click starts a new sequence, and returns the driver to
        /// trigger mode for photo previews.
        /// </summary>
        private void PhotoFinishCallback(IImageConsumer sender)
        {
            imageConsumer = null;
            vm.ShowProcessStatus = false;
            vm.ShowBufferStatus = false;
            vm.IsRecording = false;
            vm.ControlsEnabled = true;
            vm.CameraDriver.TriggerMode();  
        }

        private void VideoStatusCallback(TimeSpan timeRemaining, float percentage)
        {
            // The remaining time replaces the {timeRemaining} placeholder of the localised
            // message.
            vm.ProcessMessage = Properties.Resources.StatusMsgRecordVideo.Replace("{timeRemaining}", StringHelper.Format(timeRemaining));
            vm.ProcessStatus = percentage;
        }

        private void PhotoStatusCallback(int currentImage, int totalImages, TimeSpan timeRemaining, float percentage)
        {
            // A single-image run uses the photo message; longer runs also show the current and
            // total image numbers.
            if (totalImages == 1)
            {
                vm.ProcessMessage = Properties.Resources.StatusMsgTakePhoto.Replace("{timeRemaining}", StringHelper.Format(timeRemaining));
            }
            else
            {
                vm.ProcessMessage =
                    Properties.Resources.StatusMsgTakeSequence.Replace("{currentImage}", currentImage.ToString()).Replace("{totalImages}", totalImages.ToString()).Replace("{timeRemaining}", StringHelper.Format(timeRemaining));
            }
            vm.ProcessStatus = percentage;
        }

        private void ChkCooling_Click(object sender, RoutedEventArgs e)
        {
            // Checking the box applies the target temperature already held in the view model;
            // unchecking switches cooling off.
            if(chkCooling.IsChecked.Value)
                SetDestinationTemperature(vm.DestinationTemperature);
            else
                vm.CameraDriver.DeactivateCooling();
        }

        private void BtnVideoPreview_Click(object sender, RoutedEventArgs e)
        {
            if (vm.VideoPreviewRunning)
            {
                StopVideoPreview();
            }
            else
            {
                StartVideoPreview();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Camera settings are saved through CloseCamera before the general settings.
            CloseCamera();
            SaveGeneralSettings();
        }

        private void TglMarkers_Click(object sender, RoutedEventArgs e)
        {
            // The cross marker wins if both marker toggles are set.
            if (vm.ShowMarkerCross)
            {
                vm.PictureBoxConsumer.Marker = MarkerStyles.CROSS;
            } else if (vm.ShowMarkerPlus)
            {
                vm.PictureBoxConsumer.Marker = MarkerStyles.PLUS;
            } else
            {
                vm.PictureBoxConsumer.Marker = MarkerStyles.NONE;
            }
        }

        private void BtnRoiReset_Click(object sender, RoutedEventArgs e)
        {
            vm.CameraDriver.ResetROI();
            vm.PictureBoxConsumer.redraw();
        }

        private void BtnRoiSet_Click(object sender, RoutedEventArgs e)
        {
            // Applies the selected ROI, then leaves selection mode; the call to TbnSelectRoi_Click
            // passes the cleared flag to the consumer and the picture box.
            vm.CameraDriver.SetRoi();
            vm.PictureBoxConsumer.redraw();
            vm.InRoiSelectionMode = false;
            TbnSelectRoi_Click(null, null);
        }

        private void TbnSelectRoi_Click(object sender, RoutedEventArgs e)
        {
            // Both the ROI overlay and the picture box's mouse selection follow the view-model
            // flag set by the toggle.
            vm.PictureBoxConsumer.DrawRoi = vm.InRoiSelectionMode;
            picCamera.InSelectionMode = vm.InRoiSelectionMode;
        }

        private void sldVidExposureTime_ValueChanged(object sender, double newVal)
        {
            // newVal is the exposure in milliseconds; the text shows frames per second with fewer
            // decimals as the rate grows. Example: 2000 ms gives 0.5, 200 ms gives 5 and 40 ms
            // gives 25. At 0 ms the division yields infinity, which the next line caps at 999.
            var fps = 1000/newVal;
            if (fps > 999) fps = 999; // overflow
            if (fps < 1)
                sldVidExposureTime.Text = Properties.Resources.SliderParamExposureTimeVideoText.Replace("{fps}", fps.ToString("0.##"));
            else if (fps < 10)
                sldVidExposureTime.Text = Properties.Resources.SliderParamExposureTimeVideoText.Replace("{fps}", fps.ToString("0.#"));
            else
                sldVidExposureTime.Text = Properties.Resources.SliderParamExposureTimeVideoText.Replace("{fps}", fps.ToString("0"));

            // hide process status for short exposure times in video mode
            if(tbcMode.SelectedIndex == (int)CameraMode.VIMode && vm.ShowProcessStatus && newVal < 2000)
            {
                vm.ShowProcessStatus = false;
            }
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Looks up parts of the toolbar template by name; a template without them is left as
            // it is.
            ToolBar toolBar = sender as ToolBar;

            //Hides the overflow button
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }
            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness(0);
            }
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            var wndAbout = new AboutWindow();
            wndAbout.ShowDialog();
        }

        private void CmbLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var culture = (sender as ComboBox).SelectedItem as CultureInfo;
            // The culture changes only when none is set yet or the selection differs, so
            // reselecting the current language does nothing.
            if (Properties.Resources.Culture == null || (Properties.Resources.Culture != null && !Properties.Resources.Culture.Equals(culture)))
            {
                CultureResources.ChangeCulture(culture);
                vm.NotifyLanguageSwitched();
            }            
        }

        private void SwitchToPhotoMode()
        {
            // Video preview stops first; then the photo exposure is applied and the driver waits
            // in trigger mode for single frames.
            if (vm.VideoPreviewRunning)
            {
                StopVideoPreview();
            }
            vm.CameraDriver.CameraExposureTime = vm.ExposureTimePhoto;
            vm.ShowProcessStatus = false;
            vm.CameraDriver.TriggerMode();
        }

        private void SwitchToVideoMode()
        {
            // Mirror of SwitchToPhotoMode: a pending photo frame is cancelled, the video exposure
            // applied and continuous video mode started.
            if (vm.PhotoPreviewRunning)
            {
                StopPhotoPreview();
            }
            vm.CameraDriver.CameraExposureTime = vm.ExposureTimeVideo;
            vm.CameraDriver.VideoMode();
            StartVideoPreview();
        }

        private void StartPhotoPreview()
        {
            vm.PhotoPreviewRunning = true;
            // Takes one frame with two handlers. The first updates progress during the exposure
            // and shows the status bar only for exposures of 2000 ms or more. The second clears
            // the running flag and the status once the frame is done.
            vm.CameraDriver.Trigger(new BaseCameraDriver.ExposureTimeEventHandler((object senderObj, float current, float total) =>
            {
                var timeRemaining = (total - current) / 1000;
                vm.ShowProcessStatus = vm.CameraDriver.CameraExposureTime >= 2000;
                vm.ProcessMessage = Properties.Resources.StatusMsgPhotoPreview.Replace("{timeRemaining}", StringHelper.Format(TimeSpan.FromSeconds(timeRemaining)));
                vm.ProcessStatus = current / total;
            }
            ), new BaseCameraDriver.SingleFrameFinishedEventHandler((senderObj) =>
            {
                vm.PhotoPreviewRunning = false;
                vm.ShowProcessStatus = false;
            }));
        }

        private void StopPhotoPreview()
        {
            // Cancels the frame in progress; the running flag is cleared here as well as in the
            // finished handler.
            vm.CameraDriver.CancelFrame();
            vm.PhotoPreviewRunning = false;
        }

        private void StopVideoPreview()
        {
            // Leaving video preview means returning the driver to trigger mode.
            vm.CameraDriver.TriggerMode();
            vm.VideoPreviewRunning = false;
            vm.ShowProcessStatus = false;
        }

        private void StartVideoPreview()
        {
            vm.CameraDriver.VideoMode();
            vm.VideoPreviewRunning = true;
        }

        private void ROI_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing an ROI list entry leaves selection mode; the consumer does not exist while
            // no camera is open.
            vm.InRoiSelectionMode = false;
            if (vm.PictureBoxConsumer != null)
            {
                vm.PictureBoxConsumer.DrawRoi = vm.InRoiSelectionMode;
            }
        }

        private void TxtDestTemperature_LostFocus(object sender, RoutedEventArgs e)
        {
            // With cooling on, a valid number becomes the new target and invalid text is replaced
            // by the current target; with cooling off the text is left alone.
            if(chkCooling.IsChecked.Value && float.TryParse((sender as TextBox).Text, out float result))
            {
                SetDestinationTemperature(result);
            }
            else if(chkCooling.IsChecked.Value)
            {
                (sender as TextBox).Text = vm.DestinationTemperature.ToString();
            }
        }

        private void TxtDestTemperature_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies a valid number right away, without consulting the cooling box.
            if (e.Key == Key.Return && float.TryParse((sender as TextBox).Text, out float result))
            {
                SetDestinationTemperature(result);
            }
        }

        private void SetDestinationTemperature(float destinationTemp)
        {
            // The target is also kept in the view model, which ChkCooling_Click reuses when
            // cooling is switched back on.
            vm.CameraDriver.ActivateCooling(destinationTemp);
            vm.DestinationTemperature = destinationTemp;
        }

        public void Dispose()
        {
            // Stops the memory refresh timer.
            timer.Dispose();
        }
    }
}
