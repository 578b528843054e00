/*
 * Holds the fields written into an SER file header, plus the per-frame timestamps that are written
 * as its trailer.
 */
using System;
using System.Collections.Generic;

namespace AstroPhotoCapture.Codecs.SER
{
	class SERHeader
	{
		public string FileId { get; set; }

		public int LuId { get; set; }

		public SerColorCode ColorId { get; set; }

		public int LittleEndian { get; set; }

		/// <summary>
		/// Depths up to 8 bits fit one byte per lane; for example, 12-bit data reports 2.
		/// </summary>
		public int BytesPerPixel {
			get {
				return PixelDepthPerLane <= 8 ? 1 : 2;
			}
		}

		public int Width { get; set; }

		public int Height { get; set; }

		public int PixelDepthPerLane { get; set; }

		public int FrameCount { get; set; }

		public string Observer { get; set; }

		public string Instrument { get; set; }

		public string Telescope { get; set; }

		public DateTime DateTime { get; set; }

		public DateTime DateTimeUTC { get; set; }

		/// <summary>
		/// True unless FrameDateTime is set to null, since the constructor creates the list.
		/// </summary>
		public bool HasFooter {
			get {
				return FrameDateTime != null;
			}
		}

		public List<DateTime> FrameDateTime { get; set; }

		public SERHeader() {
			FrameDateTime = new List<DateTime>();
		}
	}
}
