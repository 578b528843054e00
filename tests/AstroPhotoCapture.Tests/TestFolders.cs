using AstroPhotoCapture.Service;
using OpenCvSharp;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace AstroPhotoCapture.Tests
{
    /// <summary>
    /// Points the settings file and both capture folders at a temporary folder before a test
    /// touches them; call NewCaptureFolder first in every test class that saves settings or files.
    /// </summary>
    static class TestFolders
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "apc-tests-" + Guid.NewGuid().ToString("N"));

        static TestFolders()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            // Under Mono the settings path's backslashes stay in the file name, so the file lands
            // inside Root as "data\...\settings.xml".
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        /// <summary>
        /// Under Mono, OpenCV's native library must load before libgdiplus, whose system libtiff
        /// otherwise clashes with the libtiff built into OpenCV and corrupts the heap on TIFF
        /// writes. Windows Forms then must not load GTK 2 for the desktop colours, since OpenCV
        /// has loaded GTK 3; it reads them the KDE way instead.
        /// </summary>
        [ModuleInitializer]
        internal static void LoadOpenCvFirst()
        {
            Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
            new Mat(1, 1, MatType.CV_8UC1).Dispose();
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

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler emit a module initializer on .NET Framework, which lacks this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
