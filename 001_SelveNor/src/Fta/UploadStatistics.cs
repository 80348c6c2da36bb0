/*
 * An immutable pair of byte count and transfer rate that can be summed across uploads. The rates
 * are merged by total elapsed time, not averaged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SelveNor.Fta {

	[Serializable()]
	[StructLayout(LayoutKind.Sequential)]
	[ComVisible(false)]
	[SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
	public struct UploadStatistics {

		private ulong bytesUploaded;
		private ulong bytesPerSecond;

		public ulong BytesUploaded {
			get { return bytesUploaded; }
		}

		public ulong BytesPerSecond {
			get { return bytesPerSecond; }
		}

		public UploadStatistics(ulong uploaded, ulong perSecond) {
			bytesUploaded = uploaded;
			bytesPerSecond = perSecond;
		}

		/// <summary>
		/// Elapsed time implied by the pair; 1000 bytes at 100 per second gives 10 seconds.
		/// </summary>
		private TimeSpan Time {
			get {
				if (IsEmpty) {
					return TimeSpan.Zero;
				}

				return TimeSpan.FromSeconds(BytesUploaded / (double)BytesPerSecond);
			}
		}

		/// <summary>
		/// A zero rate counts as empty even when bytes were uploaded, which also keeps Time from
		/// dividing by zero.
		/// </summary>
		public bool IsEmpty {
			get { return BytesPerSecond == 0; }
		}

		public override bool Equals(object obj) {
			return obj is UploadStatistics && Equals((UploadStatistics)obj);
		}

		public override int GetHashCode() {
			return 0;
		}

		public bool Equals(UploadStatistics other) {
			return BytesPerSecond == other.BytesPerSecond
				&& BytesUploaded == other.BytesUploaded;
		}

		public static bool operator !=(UploadStatistics value1, UploadStatistics value2) {
			return !value1.Equals(value2);
		}

		public static bool operator ==(UploadStatistics value1, UploadStatistics value2) {
			return value1.Equals(value2);
		}

		public UploadStatistics Add(UploadStatistics value) {
			return Add(this, value);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static UploadStatistics Add(UploadStatistics value1, UploadStatistics value2) {
			if (value1.IsEmpty) {
				return value2;
			}

			if (value2.IsEmpty) {
				return value1;
			}

			TimeSpan sec = value1.Time.Add(value2.Time);
			ulong bytesUploaded = value1.BytesUploaded + value2.BytesUploaded;
			ulong bps = 0;
			try {
				if (sec.TotalSeconds > 0) {
					bps = (ulong)(bytesUploaded / sec.TotalSeconds);
				}
			}
			catch {
			}

			return new UploadStatistics(bytesUploaded, bps);
		}

		public static UploadStatistics operator +(UploadStatistics value1, UploadStatistics value2) {
			return Add(value1, value2);
		}
	}
}
