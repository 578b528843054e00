/*
 * Encodes camera frames into one SER file. The first Encode call creates the temp file and an
 * SERWriter whose depth, size and colour code come from that frame, and it sizes a reusable byte
 * buffer. Each call copies the frame's raw pixel bytes into that buffer and passes them to the
 * writer with the frame's creation date. Finish closes the writer and renames the file using UTC
 * start and last-frame dates.
 */
using System;
using System.Runtime.InteropServices;
using AstroPhotoCapture.Camera;
using static AstroPhotoCapture.Camera.EncodingBuffer;
using AstroPhotoCapture.Codecs.SER;
using AstroPhotoCapture.Service;
using OpenCvSharp;

namespace AstroPhotoCapture.Codecs
{
	class SEREncoder : Encoder
	{
		private string tempVideoFile;
		private SERWriter writer;
		private DateTime startupDate;
		private DateTime lastFrameDate = DateTime.Now;
		private string suffix;
		private int size;
		private byte[] bytes;

		public SEREncoder (string directory) : base(directory)
		{
		}

		public override int ThreadCount {
			get {
				return 1;
			}
		}

		public override string FileExtension {
			get {
				return ".ser";
			}
		}

		public override void Encode (EncodingBufferElement se)
		{
			// Kept per frame so that Finish can name the file after the last frame.
			lastFrameDate = se.CameraImage.GetRessource().Info.CreationDate;
			suffix = se.Suffix;
			if (writer == null) {
				tempVideoFile = StorageService.Instance.generateTempFile (
					StorageService.Instance.VideoSaveDirectory,
					"ser"
				);
				var id = extractColorId (se.CameraImage.GetRessource());
				writer = new SERWriter (
					tempVideoFile,
					se.CameraImage.GetRessource().Image.Width,
					se.CameraImage.GetRessource().Image.Height,
					se.CameraImage.GetRessource().Info.RawBits,
					"Observer",
					"Instrument",
					"Telescope",
					se.StartupDate,
					se.StartupDate.ToUniversalTime (),
					id
				);
				startupDate = se.StartupDate;
				// The byte count is width × height × channels × bytes per channel; for example, a
				// 1920×1080 CV_16UC1 frame gives 1920×1080×1×2 = 4,147,200.
				size = se.CameraImage.GetRessource().Image.Width * 
					se.CameraImage.GetRessource().Image.Height * 
					(se.CameraImage.GetRessource().Image.Type() == MatType.CV_16UC3 || se.CameraImage.GetRessource().Image.Type () == MatType.CV_8UC3 ? 3 : 1) *
					(se.CameraImage.GetRessource().Image.Type() == MatType.CV_16UC3 || se.CameraImage.GetRessource().Image.Type () == MatType.CV_16UC1 ? 2 : 1);
				bytes = new byte[size];
			}
			// The buffer and size from the first frame are reused, so every later frame is copied
			// with that same byte count.
			Marshal.Copy (se.CameraImage.GetRessource().Image.Data, bytes, 0, size);
			writer.WriteFrame (se.CameraImage.GetRessource().Info.CreationDate, bytes);
		}

		SerColorCode extractColorId (CameraImage cameraImage)
		{
			// RAW frames map their Bayer FourCC to the SER colour code; an unmatched RAW format
			// falls through to the log line and BGR.
			if (cameraImage.Info.IsRAW) {
				if (cameraImage.Info.RawFormat == Omegonprocam.MAKEFOURCC ('G', 'B', 'R', 'G')) {
					return SerColorCode.BAYER_GBRG;
				} else if (cameraImage.Info.RawFormat == Omegonprocam.MAKEFOURCC ('R', 'G', 'G', 'B')) {
					return SerColorCode.BAYER_RGGB;
				} else if (cameraImage.Info.RawFormat == Omegonprocam.MAKEFOURCC ('B', 'G', 'G', 'R')) {
					return SerColorCode.BAYER_BGGR;
				} else if (cameraImage.Info.RawFormat == Omegonprocam.MAKEFOURCC ('G', 'R', 'B', 'G')) {
					return SerColorCode.BAYER_GRBG;
				} else if (cameraImage.Info.RawFormat == Omegonprocam.MAKEFOURCC ('Y', 'Y', 'Y', 'Y')) {
					return SerColorCode.MONO;
				}
			} else {
				// Non-RAW frames are mono only for the YYYY FourCC and BGR otherwise.
				if (cameraImage.Info.RawFormat == Omegonprocam.MAKEFOURCC ('Y', 'Y', 'Y', 'Y')) {
					return SerColorCode.MONO;
				} else {
					return SerColorCode.BGR;
				}
			}
			Console.WriteLine ("Unknown FourCC: " + cameraImage.Info.RawFormat);
			return SerColorCode.BGR;
		}

		public override void Finish ()
		{
			writer.Close ();
			StorageService.Instance.renameToFinalVideoName (
				StorageService.Instance.VideoSaveDirectory,
				tempVideoFile,
				startupDate.ToUniversalTime(),
				lastFrameDate.ToUniversalTime(),
				suffix,
				".ser"
			);
		}
	}
}
