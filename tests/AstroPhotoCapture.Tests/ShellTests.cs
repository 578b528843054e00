/*
 * Checks MainViewModel's labels, markers, buffer status and exposure routing, and
 * CultureResources' choice of default culture. The constructor points the settings and capture
 * folders at a fresh temporary folder before any view model is built. Changes records the property
 * names the view model raises. Each test that changes Resources.Culture, the thread UI culture or
 * the stored general settings restores it in a finally block.
 */
using AstroPhotoCapture.Cultures;
using AstroPhotoCapture.Model;
using AstroPhotoCapture.Properties;
using AstroPhotoCapture.Service;
using AstroPhotoCapture.ViewModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace AstroPhotoCapture.Tests
{
    /// <summary>
    /// The view model and culture rules that the main window's bindings and handlers rest on.
    /// </summary>
    public class ShellTests
    {
        public ShellTests()
        {
            TestFolders.NewCaptureFolder();
        }

        private static List<string> Changes(MainViewModel vm)
        {
            var names = new List<string>();
            // The handler stays attached for the view model's lifetime, so callers clear the list
            // between phases.
            vm.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        [Fact]
        public void LanguageSwitchAnnouncesTheTranslatedLabels()
        {
            // The culture switch is undone in finally, so it does not reach other tests.
            var old = Resources.Culture;
            try
            {
                var vm = new MainViewModel();
                var names = Changes(vm);
                CultureResources.ChangeCulture(CultureResources.SupportedCultures.Single(c => c.Name == "de"));
                // The labels are announced only after this call, which follows the culture change.
                vm.NotifyLanguageSwitched();
                // Subset only requires all four label names to be raised; other names may be
                // raised too.
                Assert.Subset(new HashSet<string>(names), new HashSet<string> { "TakeImageStartStopLabel", "TakeVideoStartStopLabel", "PhotoPreviewButtonText", "VideoPreviewButtonText" });
                Assert.Equal(new[] { "Foto aufnehmen", "Aufnehmen", "Vorschau", "Live-Ansicht" },
                    new[] { vm.TakeImageStartStopLabel, vm.TakeVideoStartStopLabel, vm.PhotoPreviewButtonText, vm.VideoPreviewButtonText });

                names.Clear();
                CultureResources.ChangeCulture(CultureResources.SupportedCultures.Single(c => c.Name == "en"));
                vm.NotifyLanguageSwitched();
                Assert.Contains("TakeVideoStartStopLabel", names);
                Assert.Equal(new[] { "Take photo", "Record", "Preview", "Live view" },
                    new[] { vm.TakeImageStartStopLabel, vm.TakeVideoStartStopLabel, vm.PhotoPreviewButtonText, vm.VideoPreviewButtonText });
            }
            finally
            {
                Resources.Culture = old;
            }
        }

        [Fact]
        public void StartStopLabelsFollowImageCountAndRecording()
        {
            var old = Resources.Culture;
            // A fixed English culture makes the expected strings independent of the machine's
            // language.
            Resources.Culture = new CultureInfo("en");
            try
            {
                var vm = new MainViewModel();
                var names = Changes(vm);
                Assert.Equal("Take photo", vm.TakeImageStartStopLabel);
                // A count above 1 turns the photo button into the sequence label.
                vm.SequenceImageCount = 5;
                Assert.Contains("TakeImageStartStopLabel", names);
                Assert.Equal("Start sequence", vm.TakeImageStartStopLabel);

                names.Clear();
                // Recording alone raises both label names and switches both buttons to their stop
                // wording.
                vm.IsRecording = true;
                Assert.Contains("TakeImageStartStopLabel", names);
                Assert.Contains("TakeVideoStartStopLabel", names);
                Assert.Equal("Stop sequence", vm.TakeImageStartStopLabel);
                Assert.Equal("Stop recording", vm.TakeVideoStartStopLabel);
                // While recording, a count of 1 gives the single-photo stop label.
                vm.SequenceImageCount = 1;
                Assert.Equal("Stop photo", vm.TakeImageStartStopLabel);

                vm.PhotoPreviewRunning = vm.VideoPreviewRunning = true;
                Assert.Equal("Stop preview", vm.PhotoPreviewButtonText);
                Assert.Equal("Stop live view", vm.VideoPreviewButtonText);
            }
            finally
            {
                Resources.Culture = old;
            }
        }

        [Fact]
        public void MarkersExcludeEachOtherAndBufferStatusIsClamped()
        {
            var vm = new MainViewModel();
            vm.ShowMarkerPlus = true;
            // Turning one marker on turns the other off, and turning the active marker off leaves
            // neither on.
            vm.ShowMarkerCross = true;
            Assert.False(vm.ShowMarkerPlus);
            vm.ShowMarkerPlus = true;
            Assert.False(vm.ShowMarkerCross);
            vm.ShowMarkerPlus = false;
            Assert.False(vm.ShowMarkerPlus || vm.ShowMarkerCross);

            // Values are clamped to the range 0 to 1: 1.5 reads back as 1 and -0.5 as 0.
            vm.BufferStatus = 1.5f;
            Assert.Equal(1f, vm.BufferStatus);
            vm.BufferStatus = -0.5f;
            Assert.Equal(0f, vm.BufferStatus);
            vm.BufferStatus = 0.25f;
            Assert.Equal(0.25f, vm.BufferStatus);
        }

        [Fact]
        public void ExposureReachesTheCameraOnlyFromTheSelectedTab()
        {
            var dev = CameraService.Instance.CameraDevices.First();
            var driver = CameraService.Instance.OpenCamera(dev, dev.DefaultImageMode);
            try
            {
                // With the tab set to 1, video exposure should drive the camera once a driver is
                // bound.
                var vm = new MainViewModel { TabSelection = 1 };
                var names = Changes(vm);
                vm.CameraDriver = driver;
                // A null property name is the change event that refreshes every binding.
                Assert.Contains(null, names);
                Assert.True(vm.CameraBound);

                vm.ExposureTimeVideo = 20;
                vm.ExposureTimePhoto = 30;
                // On tab 1 the video value 20 reaches the camera, and the later photo value 30
                // does not.
                Assert.Equal(20f, driver.CameraExposureTime);

                vm.TabSelection = 0;
                vm.ExposureTimePhoto = 35;
                vm.ExposureTimeVideo = 25;
                // On tab 0 the photo value 35 reaches the camera, while the video value 25 is kept
                // only in the view model.
                Assert.Equal(35f, driver.CameraExposureTime);
                Assert.Equal(25f, vm.ExposureTimeVideo);
            }
            finally
            {
                driver.Stop();
            }
        }

        [Fact]
        public void DefaultCulturePrefersTheStoredLanguage()
        {
            var old = PersistenceService.Instance.GetGeneral();
            var oldUi = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // A stored "de" wins over an en-US UI culture, and the result is one of the
                // supported cultures instead of a new instance.
                PersistenceService.Instance.SaveGeneral(new GeneralSettings { Language = "de" });
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                var culture = CultureResources.GetDefaultCulture();
                Assert.Equal("de", culture.TwoLetterISOLanguageName);
                Assert.Contains(culture, CultureResources.SupportedCultures);

                // With default settings the UI culture decides: de-AT maps to "de", and fr-FR
                // falls back to "en".
                PersistenceService.Instance.SaveGeneral(new GeneralSettings());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal("de", CultureResources.GetDefaultCulture().Name);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal("en", CultureResources.GetDefaultCulture().Name);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = oldUi;
                PersistenceService.Instance.SaveGeneral(old);
            }
        }
    }
}
