/*
 * Keeps one APCSettings object in memory and mirrors it to an XML file under the user's local
 * application data folder. The private constructor loads the file once. If the file is missing,
 * unreadable or invalid, the default settings stay in place. Each save method changes the
 * in-memory settings and then rewrites the whole file; the getters read only from memory.
 */
using AstroPhotoCapture.Model;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System;

namespace AstroPhotoCapture.Service
{
    public class PersistenceService
    {
        private static readonly string SETTINGS_FILE = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Omegon AstroPhotoCapture\settings.xml";
        private static readonly PersistenceService instance = new PersistenceService();
        private APCSettings settings = new APCSettings();
        XmlSerializer serializer = new XmlSerializer(typeof(APCSettings));

        public static PersistenceService Instance
        {
            get { return instance; }
        }

        private PersistenceService()
        {
            // Any read or deserialization error is swallowed by the empty catch, which keeps the
            // default settings.
            if (File.Exists(SETTINGS_FILE))
            {
                try
                {
                    using (TextReader reader = new StreamReader(SETTINGS_FILE))
                    {
                        APCSettings readSettings = (APCSettings)serializer.Deserialize(reader);
                        if (readSettings != null)
                        {
                            settings = readSettings;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void SaveCamera(CameraSetting newSetting)
        {
            // Settings without a camera model are ignored, because the model is the key used for
            // lookup.
            if (newSetting.CameraModel == null || newSetting.CameraModel.Length == 0)
            {
                return;
            }

            // Removing the old entry before adding keeps at most one entry per model, which
            // SingleOrDefault needs, since it throws when two entries match. The replaced entry
            // moves to the end of the list.
            CameraSetting oldsetting = settings.CameraSettings.SingleOrDefault(s => s.CameraModel == newSetting.CameraModel);
            if (oldsetting != null)
            {
                settings.CameraSettings.Remove(oldsetting);
            }

            settings.CameraSettings.Add(newSetting);

            this.Serialize();
        }

        public void SaveGeneral(GeneralSettings settings)
        {
            this.settings.GeneralSettings = settings;
            this.Serialize();
        }

        public GeneralSettings GetGeneral()
        {
            return settings.GeneralSettings;
        }

        private void Serialize()
        {
            // Creates the settings folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SETTINGS_FILE));
            // StreamWriter overwrites the file, so it always holds only the current settings.
            using (TextWriter writer = new StreamWriter(SETTINGS_FILE))
            {
                serializer.Serialize(writer, this.settings);
            }
        }

        internal CameraSetting GetCameraSetting(string model)
        {
            // Returns null when no entry exists for that model.
            return settings.CameraSettings.SingleOrDefault(s => s.CameraModel == model);
        }
    }
}
