/*
 * Saves each frame as its own TIFF file, using the base class's GenerateFilename and OpenCV's
 * SaveImage, so Finish has nothing to close.
 */
using static AstroPhotoCapture.Camera.EncodingBuffer;
using OpenCvSharp;

namespace AstroPhotoCapture.Codecs
{
	public class TIFFEncoder : Encoder
	{
		public TIFFEncoder (string directory) : base(directory)
		{
		}

		public override void Encode (EncodingBufferElement se)
		{
			var filename = GenerateFilename(se);
			se.CameraImage.GetRessource().Image.SaveImage (filename);
		}

		public override void Finish ()
		{
		}

		public override int ThreadCount {
			get {
				return 2;
			}
		}

		public override string FileExtension {
			get {
				return ".tiff";
			}
		}
	}
}
