using System;
using System.Text;
using System.IO;

namespace AstroPhotoCapture.Codecs.SER
{
	/// <summary>
	/// Writes the header first with a frame count of zero, appends frames, then rewrites the header
	/// with the final count when closed.
	/// </summary>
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
			// OpenWrite does not truncate, so stale bytes from a longer existing file at this path
			// could remain past the new end.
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
			// The header is 14 + 4·7 + 3·40 + 2·8 = 178 bytes and is always rewritten from offset
			// 0.
			lock (this) {
				file.Seek (0, SeekOrigin.Begin);
				var hdr1 = Encoding.ASCII.GetBytes ("LUCAM-RECORDER");
				Write (hdr1);
				var hdr2 = new byte[4];
				Write (hdr2);
				var hdr3 = BitConverter.GetBytes ((int) Header.ColorId);
				Write (hdr3);
				var hdr4 = BitConverter.GetBytes (0);
				Write (hdr4);
				var hdr5 = BitConverter.GetBytes (Header.Width);
				var hdr6 = BitConverter.GetBytes (Header.Height);
				Write (hdr5);
				Write (hdr6);
				var hdr7 = BitConverter.GetBytes (Header.PixelDepthPerLane);
				Write (hdr7);
				var hdr8 = BitConverter.GetBytes (Header.FrameCount);
				Write (hdr8);
				// Text fields are padded with zeros to 40 bytes; CopyTo throws if a string encodes
				// to more than 40 bytes.
				var hdr9_1 = Encoding.ASCII.GetBytes (Header.Observer);
				var hdr9 = new byte[40];
				hdr9_1.CopyTo (hdr9, 0);
				Write (hdr9);
				var hdr10_1 = Encoding.ASCII.GetBytes (Header.Instrument);
				var hdr10 = new byte[40];
				hdr10_1.CopyTo (hdr10, 0);
				Write (hdr10);
				var hdr11_1 = Encoding.ASCII.GetBytes (Header.Telescope);
				var hdr11 = new byte[40];
				hdr11_1.CopyTo (hdr11, 0);
				Write (hdr11);
				var hdr12 = BitConverter.GetBytes (Header.DateTime.Ticks);
				Write (hdr12);
				var hdr13 = BitConverter.GetBytes (Header.DateTimeUTC.Ticks);
				Write (hdr13);
				file.Flush ();
			}
		}

		/// <summary>
		/// Order matters: timestamps must be appended at the end of the frame data before seeking
		/// back to rewrite the header.
		/// </summary>
		public void Close ()
		{
			lock (this) {
				file.Flush ();
				foreach (var date in Header.FrameDateTime) {
					var dateBytes = BitConverter.GetBytes (date.Ticks);
					Write (dateBytes);
				}
				file.Flush ();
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

		/// <summary>
		/// The count and timestamp list are updated together under the lock so they always stay in
		/// step.
		/// </summary>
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
