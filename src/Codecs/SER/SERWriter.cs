/*
 * Writes an SER video file. The constructor writes a header with a frame count of zero, and
 * WriteFrame appends raw frame bytes and records each timestamp. Close appends those timestamps as
 * a trailer and then rewrites the header in place with the final frame count. Calls are serialized
 * by locking on the writer itself.
 */
using System;
using System.Text;
using System.IO;

namespace AstroPhotoCapture.Codecs.SER
{
	class SERWriter
	{
		private FileStream file;

		public SERHeader Header { get; private set; }

		public SERWriter (
			string path,
			int width, 
			int height,
			int pixelDepthPerLane,
			string observer,
			string instrument,
			string telescope,
			DateTime dateTime,
			DateTime dateTimeUTC,
			SerColorCode colorId)
		{
			file = File.OpenWrite (path);
			Header = new SERHeader {
				Width = width,
				Height = height,
				PixelDepthPerLane = pixelDepthPerLane,
				Observer = observer,
				Instrument = instrument,
				Telescope = telescope,
				DateTime = dateTime,
				DateTimeUTC = dateTimeUTC,
				ColorId = colorId
			};
			writeHeader ();
		}

		private void writeHeader ()
		{
			lock (this) {
				file.Seek (0, SeekOrigin.Begin);
				Write (Encoding.ASCII.GetBytes ("LUCAM-RECORDER"));
				// The LuId and LittleEndian fields are written as zero rather than taken from
				// Header.
				Write (new byte[4]);
				Write (BitConverter.GetBytes ((int) Header.ColorId));
				Write (BitConverter.GetBytes (0));
				Write (BitConverter.GetBytes (Header.Width));
				Write (BitConverter.GetBytes (Header.Height));
				Write (BitConverter.GetBytes (Header.PixelDepthPerLane));
				Write (BitConverter.GetBytes (Header.FrameCount));
				// Each name field is a fixed 40 bytes, padded with zeros; a name longer than 40
				// ASCII bytes makes CopyTo throw.
				var observer = new byte[40];
				Encoding.ASCII.GetBytes (Header.Observer).CopyTo (observer, 0);
				Write (observer);
				var instrument = new byte[40];
				Encoding.ASCII.GetBytes (Header.Instrument).CopyTo (instrument, 0);
				Write (instrument);
				var telescope = new byte[40];
				Encoding.ASCII.GetBytes (Header.Telescope).CopyTo (telescope, 0);
				Write (telescope);
				Write (BitConverter.GetBytes (Header.DateTime.Ticks));
				Write (BitConverter.GetBytes (Header.DateTimeUTC.Ticks));
				file.Flush ();
			}
		}

		public void Close ()
		{
			lock (this) {
				file.Flush ();
				foreach (var date in Header.FrameDateTime) {
					Write (BitConverter.GetBytes (date.Ticks));
				}
				file.Flush ();
				// Seeks back to offset 0 and overwrites the header so FrameCount matches the
				// frames written; the header length is unchanged, so the frame data and trailer
				// are left untouched.
				writeHeader ();
				file.Flush ();
				file.Close ();
			}
		}

		private void Write (byte[] data)
		{
			lock (this) {
				file.Write (data, 0, data.Length);
			}
		}

		public void WriteFrame (DateTime timestamp, byte[] data)
		{
			lock (this) {
				file.Write (data, 0, data.Length);
				Header.FrameDateTime.Add (timestamp);
				Header.FrameCount++;
			}
		}
	}
}
