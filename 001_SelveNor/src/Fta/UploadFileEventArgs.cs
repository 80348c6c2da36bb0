/*
 * Carries a file position and upload statistics to UploadFileInProgress handlers; both are fixed
 * at construction.
 */
using System;

namespace SelveNor.Fta {
	[Serializable]
	public class UploadFileEventArgs : EventArgs {
		private readonly FilePositionInfo _filePositionInfo;
		private readonly UploadStatistics _stats;

		public UploadFileEventArgs(FilePositionInfo info, UploadStatistics stats) {
			_filePositionInfo = info;
			_stats = stats;
		}

		public UploadStatistics Statistics {
			get { return _stats; }
		}

		public FilePositionInfo FilePositionInfo {
			get { return _filePositionInfo; }
		}
	}
}
