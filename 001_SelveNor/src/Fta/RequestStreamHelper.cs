/*
 * Builds a multipart/form-data request body, writing fields and files as parts separated by a
 * per-instance boundary. In emulation mode it writes to an internal memory stream only to measure
 * the body, records every field, and GetContentLength adds the file sizes to that measured length.
 * Replay then writes the recorded fields and files again to a real stream and closes the body.
 * Cancellation and progress reporting hang off the Component base and its event list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace SelveNor.Fta {
	internal sealed partial class RequestStreamHelper : Component {
		private ISelveNorerviceRequestSettings _settings;
		private MemoryStream _writerStream;
		private StreamWriter _writer;
		/// <summary>
		/// Stream position just after the closing boundary, recorded only while in emulation mode;
		/// GetContentLength starts its sum from it.
		/// </summary>
		private long _lastLength;
		/// <summary>
		/// When true, CloseWriter closes the writer and its stream; the caller-stream constructor
		/// and SetWriter leave it false, so a stream passed in stays open.
		/// </summary>
		private bool _autoClose;
		private bool _emulationMode;
		public CancelUploadHandler CancelUpload;

		/// <summary>
		/// Built from the current tick count in hex; every part opens with "--" plus this value,
		/// and CloseWriter ends the body with "--", this value and "--".
		/// </summary>
		public readonly string Boundary = "----------" + DateTime.Now.Ticks.ToString("x", CultureInfo.InvariantCulture);

		private struct FieldData {
			public string FieldName;
			public string FilePath;
			public string FieldValue;
			public ChunkInfoElement? ChunkInfo;
		}
		/// <summary>
		/// Fields and files in call order, filled only in emulation mode; Replay reads them back.
		/// </summary>
		private readonly List<FieldData> _allFields = new List<FieldData>();

		public RequestStreamHelper(ISelveNorerviceRequestSettings settings) {
			_writerStream = new MemoryStream();
			_writer = new StreamWriter(_writerStream);
			_autoClose = true;
			_settings = settings;
		}

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		public RequestStreamHelper(Stream s, ISelveNorerviceRequestSettings settings) {
			_writer = new StreamWriter(s);
			_settings = settings;
		}
		public void CloseWriter() {
			CloseWriter(null);
		}
		/// <summary>
		/// Unless canceled, writes the final boundary and, in emulation mode, stores the position
		/// after it. The callback runs before the flush and close, and only when _autoClose holds.
		/// The writer reference is dropped either way, so a later call writes nothing.
		/// </summary>
		public void CloseWriter(Action<object> cb) {
			if (_writer != null) {
				if (!Canceled) {
					_writer.Write("--");
					_writer.Write(Boundary);
					_writer.Write("--");
					_writer.Flush();
					if (_emulationMode)
						_lastLength = _writer.BaseStream.Position;
				}
				if (_autoClose) {
					if (cb != null) {
						cb(this);
					}
					_writer.Flush();
					_writer.Close();
				}
				_writer = null;
			}
			if (_writerStream != null) {
				_writerStream.Dispose();
				_writerStream = null;
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				CloseWriter();
			}
			base.Dispose(disposing);
		}

		private void SetWriter(Stream s) {
			if (_writer != null) {
				_writer.Close();
			}
			_writer = new StreamWriter(s);
			_autoClose = false;
		}
		/// <summary>
		/// Emulation is turned off first so nothing is recorded twice. Plain fields are written
		/// before files, each group in recording order, and the new writer is left open for the
		/// caller.
		/// </summary>
		public void Replay(Stream newStream) {
			_emulationMode = false;
			_autoClose = false;
			SetWriter(newStream);
			foreach (FieldData field in _allFields) {
				if (String.IsNullOrEmpty(field.FilePath)) {
					WriteField(field.FieldName, field.FieldValue);
				}
			}
			foreach (FieldData field in _allFields) {
				if (!String.IsNullOrEmpty(field.FilePath))
					WriteFile(field.FieldName, field.FilePath, field.FieldValue, field.ChunkInfo);
			}
			CloseWriter();


		}
		/// <summary>
		/// Ends right after the quoted name with no line break, so WriteField adds the blank line
		/// that separates the header from the value.
		/// </summary>
		private void WriteFieldHeader(string name) {
			_writer.Write("--");
			_writer.Write(Boundary);
			_writer.Write("\r\nContent-Disposition: form-data; name=\"");
			_writer.Write(Utils.HtmlEncode(name));
			_writer.Write("\"");
		}

		public void WriteField(string name, string value) {
			WriteFieldHeader(name);
			_writer.Write("\r\n\r\n");
			_writer.Write(Utils.HtmlEncode(value));
			_writer.Write("\r\n");
			if (_emulationMode) {
				var field = new FieldData { FieldName = name, FieldValue = value };
				_allFields.Add(field);
			}
		}

		public bool EmulationMode {
			get { return _emulationMode; }
			set { _emulationMode = value; }
		}

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		public void WriteFile(string fieldName, string filePath) {
			// The file name sent with the part is the last segment of the path.
			WriteFile(fieldName, filePath, Path.GetFileName(filePath), null);
		}

		/// <summary>
		/// Measured output length plus the file bytes, which are excluded from that length. A
		/// chunked file counts only its chunk's bytes, which the file end may cut short; a
		/// 300-byte form with one 1000-byte file gives 1300.
		/// </summary>
		public long GetContentLength() {
			long n = _lastLength;
			foreach (FieldData field in _allFields) {
				if (!String.IsNullOrEmpty(field.FilePath)) {
					n += (long)GetPartLength((ulong)new FileInfo(field.FilePath).Length, field.ChunkInfo);
				}
			}
			return n;
		}


		/// <summary>
		/// Adds a leading dot if absent, so "txt" and ".txt" hit the same HKEY_CLASSES_ROOT key. An
		/// empty extension, a missing key or a missing "Content Type" value all yield
		/// application/octet-stream.
		/// </summary>
		public static string GetMimeType(string ext) {
			string mime = null;
			if (!string.IsNullOrEmpty(ext)) {
				if ((ext[0] != '.')) ext = "." + ext;
				using (RegistryKey registryKey = Registry.ClassesRoot)
					using (var key = registryKey.OpenSubKey(ext)) {
						if (key != null) {
							mime = (string)key.GetValue("Content Type", "application/octet-stream");
						}
					}
			}
			if (string.IsNullOrEmpty(mime)) {
				Trace.TraceInformation("MIME type not found for extension {0}", ext);
				return "application/octet-stream";
			}
			Trace.TraceInformation("MIME type {1} found for extension {0}", ext, mime);
			return mime;
		}

		public bool Canceled {
			get { return _Canceled; }
		}
		private bool _Canceled;

		private static object uploadFileInProgressEventKey = new object();
		public event EventHandler<UploadFileEventArgs> UploadFileInProgress {
#pragma warning disable 420
			// Handlers are kept in the Component's Events list under one static key shared by all
			// instances.
			add { Events.AddHandler(uploadFileInProgressEventKey, value); }
			remove { Events.RemoveHandler(uploadFileInProgressEventKey, value); }
#pragma warning restore 420
		}






	}


}
