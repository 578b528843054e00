using AstroPhotoCapture.Service;
using System;
using System.IO;

namespace AstroPhotoCapture.Tests
{
    /// <summary>
    /// Points the settings file and both capture folders at a temporary folder before a test
    /// touches them; call Init first in every test class that saves settings or files.
    /// </summary>
    static class TestFolders
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "apc-tests-" + Guid.NewGuid().ToString("N"));

        static TestFolders()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        /// <summary>
        /// A new empty folder, which also becomes the photo and the video folder.
        /// </summary>
        public static string NewCaptureFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            StorageService.Instance.PhotoSaveDirectory = folder;
            StorageService.Instance.VideoSaveDirectory = folder;
            return folder;
        }
    }
}
