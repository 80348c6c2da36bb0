using System;
using System.Diagnostics;
using System.IO;

namespace SelveNor.Fta {
	internal sealed partial class RequestStreamHelper {
		private const int CopyBufferSize = 64 * 1024;

		/// <summary>
		/// Writes a file part, named fieldValue, with the whole file or only the given chunk. In
		/// emulation mode the part is recorded and no file bytes are written; GetContentLength
		/// adds them. CancelUpload is asked before the part and after each block; a yes stops the
		/// copy and marks the helper canceled.
		/// </summary>
		public void WriteFile(string fieldName, string filePath, string fieldValue, ChunkInfoElement? chunkInfo) {
			if (IsCancelRequested()) {
				return;
			}
			WriteFieldHeader(fieldName);
			_writer.Write("; filename=\"");
			_writer.Write(Utils.HtmlEncode(fieldValue));
			_writer.Write("\"\r\nContent-Type: ");
			_writer.Write(GetMimeType(Path.GetExtension(fieldValue)));
			_writer.Write("\r\n\r\n");
			if (_emulationMode) {
				_allFields.Add(new FieldData { FieldName = fieldName, FilePath = filePath, FieldValue = fieldValue, ChunkInfo = chunkInfo });
			}
			else {
				_writer.Flush();
				CopyFile(filePath, chunkInfo);
				if (Canceled) {
					return;
				}
			}
			_writer.Write("\r\n");
		}

		private bool IsCancelRequested() {
			if (!_Canceled && CancelUpload != null && CancelUpload()) {
				_Canceled = true;
			}
			return _Canceled;
		}

		private void CopyFile(string filePath, ChunkInfoElement? chunkInfo) {
			var target = _writer.BaseStream;
			var watch = Stopwatch.StartNew();
			using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				var fileLength = (ulong)file.Length;
				ulong start = chunkInfo.HasValue ? chunkInfo.Value.Start : 0;
				ulong left = GetPartLength(fileLength, chunkInfo);
				file.Seek((long)start, SeekOrigin.Begin);

				var buffer = new byte[CopyBufferSize];
				ulong written = 0;
				while (left > 0) {
					int read = file.Read(buffer, 0, (int)Math.Min((ulong)buffer.Length, left));
					if (read <= 0) {
						break;
					}
					target.Write(buffer, 0, read);
					written += (ulong)read;
					left -= (ulong)read;

					var seconds = watch.Elapsed.TotalSeconds;
					OnUploadFileInProgress(new UploadFileEventArgs(
						new FilePositionInfo {
							FilePath = filePath,
							FileLength = fileLength,
							ChunkStart = start,
							ChunkUploadedBytes = written
						},
						new UploadStatistics(written, seconds > 0 ? (ulong)(written / seconds) : written)));

					if (IsCancelRequested()) {
						break;
					}
				}
				target.Flush();
			}
		}

		/// <summary>
		/// The file bytes a part carries: the whole file, or the chunk, which the file end may cut
		/// short. GetContentLength announces what CopyFile writes.
		/// </summary>
		private static ulong GetPartLength(ulong fileLength, ChunkInfoElement? chunkInfo) {
			return chunkInfo.HasValue ? Math.Min(chunkInfo.Value.Size, fileLength - chunkInfo.Value.Start) : fileLength;
		}

		private void OnUploadFileInProgress(UploadFileEventArgs args) {
			var handler = (EventHandler<UploadFileEventArgs>)Events[uploadFileInProgressEventKey];
			if (handler != null) {
				handler(this, args);
			}
		}
	}
}
