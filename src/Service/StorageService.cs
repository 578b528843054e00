using Microsoft.VisualBasic.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace AstroPhotoCapture.Service
{
    /// <summary>
    /// Memory figures, the destination folders and the files a capture writes.
    /// </summary>
    public class StorageService
    {
        private static readonly StorageService instance = new StorageService();
        private ComputerInfo computerInfo = new ComputerInfo();
        private string photoSaveDirectory;
        private string videoSaveDirectory;

        public static StorageService Instance
        {
            get { return instance; }
        }

        public ulong TotalPhysicalMemory
        {
            get { return computerInfo.TotalPhysicalMemory; }
        }

        public ulong AvailablePhysicalMemory
        {
            get { return computerInfo.AvailablePhysicalMemory; }
        }

        /// <summary>
        /// The user's Pictures folder while no folder is set.
        /// </summary>
        public string PhotoSaveDirectory
        {
            get { return photoSaveDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
            set { photoSaveDirectory = value; }
        }

        /// <summary>
        /// The user's Videos folder while no folder is set.
        /// </summary>
        public string VideoSaveDirectory
        {
            get { return videoSaveDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos); }
            set { videoSaveDirectory = value; }
        }

        /// <summary>
        /// A new, unused file name in the directory; the extension is given without the dot.
        /// </summary>
        public string generateTempFile(string directory, string extension)
        {
            return Path.Combine(directory, "~" + Guid.NewGuid().ToString("N") + "." + extension);
        }

        /// <summary>
        /// Names a video by its UTC start and end time, e.g.
        /// "2024-05-01_22-10-05_22-11-05_test.avi"; the extension is given with the dot.
        /// </summary>
        public string FinalVideoName(string directory, DateTime start, DateTime end, string suffix, string extension)
        {
            return Path.Combine(directory, start.ToUniversalTime().ToString("yyyy-MM-dd_HH-mm-ss") + "_" + end.ToUniversalTime().ToString("HH-mm-ss") + "_" + suffix + extension);
        }

        public void renameToFinalVideoName(string directory, string tempFile, DateTime start, DateTime end, string suffix, string extension)
        {
            File.Move(tempFile, FinalVideoName(directory, start, end, suffix, extension));
        }

        /// <summary>
        /// Writes the lines as given; each is a "key=value" pair or a "[section]" header.
        /// </summary>
        public void WriteKeyValuePairFile(string file, List<string> lines)
        {
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// Lets the user choose a folder, starting at the current one. Null when cancelled.
        /// </summary>
        public string BrowseFolder(string currentFolder)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = currentFolder;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
