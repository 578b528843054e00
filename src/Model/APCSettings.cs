using System.Collections.Generic;

namespace AstroPhotoCapture.Model
{
    /// <summary>
    /// Everything PersistenceService stores: one setting per camera model and the general settings.
    /// </summary>
    public class APCSettings
    {
        public List<CameraSetting> CameraSettings { get; set; } = new List<CameraSetting>();
        public GeneralSettings GeneralSettings { get; set; } = new GeneralSettings();
    }
}
