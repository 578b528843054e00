/*
 * Encodes a stream of camera frames into one MJPG AVI file. The first Encode call creates the temp
 * file and VideoWriter from that frame's size, and each call converts its frame to 8-bit
 * three-channel before writing. Finish closes the writer and renames the temp file using the first
 * frame's startup date and the last frame's creation date.
 */
using System;
using static AstroPhotoCapture.Camera.EncodingBuffer;
using AstroPhotoCapture.Service;
using OpenCvSharp;

namespace AstroPhotoCapture.Codecs
{
	public class MJPGEncoder : Encoder
	{
		private string tempVideoFile;
		private VideoWriter writer;
		private DateTime startupDate;
		private DateTime lastFrameDate = DateTime.Now;
		private string suffix;

		public MJPGEncoder (string directory) : base(directory)
		{
		}

		public override void Encode (EncodingBufferElement se)
		{
			// Updated on every frame so that Finish names the file after the last frame received.
			lastFrameDate = se.CameraImage.GetRessource().Info.CreationDate;
			suffix = se.Suffix;
			if (writer == null) {
				var size = new Size (se.CameraImage.GetRessource().Image.Width, se.CameraImage.GetRessource().Image.Height);
				tempVideoFile = StorageService.Instance.generateTempFile (
					StorageService.Instance.VideoSaveDirectory,
					"avi"
				);
				// Frame rate is fixed at 25 fps, and the frame size comes from the first frame
				// only.
				writer = new VideoWriter (tempVideoFile, FourCC.MJPG, 25, size);
				startupDate = se.StartupDate;
			}
			if (se.CameraImage.GetRessource().Image.Type () == MatType.CV_8UC3) {
				writer.Write (se.CameraImage.GetRessource().Image);
			} else {
				// Only 16-bit frames are scaled, by 255/65535 = 1/257, so 65535 maps to 255 and
				// 32896 to 128; 8-bit frames keep a scale of 1.
				var scale = se.CameraImage.GetRessource().Image.Type () == MatType.CV_16UC3 || se.CameraImage.GetRessource().Image.Type () == MatType.CV_16UC1 ? calculateScalingFactor () : 1;
				if (se.CameraImage.GetRessource().Image.Type () == MatType.CV_8UC1 || se.CameraImage.GetRessource().Image.Type () == MatType.CV_16UC1) {
					// Grayscale frames are expanded to three channels before the depth conversion,
					// so the writer always gets a colour frame.
					using (var converted = se.CameraImage.GetRessource().Image.CvtColor (ColorConversionCodes.GRAY2RGB, 0)) {
						using (var scaled = new Mat (converted.Height, converted.Width, MatType.CV_8UC3)) {
							converted.ConvertTo (scaled, MatType.CV_8UC3, scale, 0);
							writer.Write (scaled);
						}
					}
				} else {
					using (var scaled = new Mat (se.CameraImage.GetRessource().Image.Height, se.CameraImage.GetRessource().Image.Width, MatType.CV_8UC3)) {
						se.CameraImage.GetRessource().Image.ConvertTo (scaled, MatType.CV_8UC3, scale, 0);
						writer.Write (scaled);
					}
				}
			}
		}

		private double calculateScalingFactor ()
		{
			var bitsDestination = Math.Pow (2, 8) - 1;
			var bitsOrigin = Math.Pow (2, 16) - 1;
			return bitsDestination / bitsOrigin;
		}

		/// <summary>
		/// Requires at least one earlier Encode call, since writer and tempVideoFile are created
		/// there.
		/// </summary>
		public override void Finish ()
		{
			writer.Release ();
			writer.Dispose ();
			StorageService.Instance.renameToFinalVideoName (
				StorageService.Instance.VideoSaveDirectory,
				tempVideoFile,
				startupDate,
				lastFrameDate,
				suffix,
				".avi"
			);
		}

		public override int ThreadCount {
			get {
				return 1;
			}
		}

		public override string FileExtension {
			get {
				return ".avi";
			}
		}
	}
}
