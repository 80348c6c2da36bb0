/*
 * Data-contract types carry upload sessions, per-file and per-session upload status, outgoing
 * message details, upload options and file sources. SessionInfo.Create builds a session whose
 * dialog and auto-remove defaults depend on whether the process runs as an email client.
 * UploadOptions converts itself into a SendMessageOptions. FileSourceInfo.FromFilePaths turns
 * mixed file and directory paths into one entry per file. EnumerateFiles expands a single entry
 * lazily against the disk.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

using SelveNor.Wcf;

namespace SelveNor.Wcf {
	/// <summary>
	/// Bundles an attachment id, an expiration time and link parameters into one serialized object.
	/// </summary>
	[Serializable]
	[System.Runtime.Serialization.DataContractAttribute]
	public class CreateFileLinkParameters{
		
		[System.Runtime.Serialization.DataMemberAttribute]
		public string AttachmentId{get;set;}
		[System.Runtime.Serialization.DataMemberAttribute]
		public DateTime Expiration{get;set;}
		[System.Runtime.Serialization.DataMemberAttribute]
		public FileLinkParameters FileLinkParameters{get;set;}
	}

	[ComVisible( false )]
	[System.Runtime.Serialization.DataContractAttribute]
	public struct UploadStatusGlobal{
		[System.Runtime.Serialization.DataMemberAttribute]
		public long BytesPerSecond { get; set; }
	}

	/// <summary>
	/// A session's status holds the status of each of its files in the Files array.
	/// </summary>
	[ComVisible( false )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes" )]
	public struct UploadStatusSession{
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid SessionId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public long BytesQueuedBeforeUpload { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public bool BatchSent { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public UploadStatusSessionStatus Status { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public FootnoteInfo? Footnote{get;set;}
		[System.Runtime.Serialization.DataMemberAttribute]
		public UploadStatusFile[] Files { get; set; }
	}

	[Serializable]
	[ComVisible( false )]
	public struct UploadInitializedStatusFile{
		[System.Runtime.Serialization.DataMemberAttribute]
		public string SourceFilePath { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid ElementId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public string Error { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public UploadingState State { get; set; }
	}

	[Serializable]
	[ComVisible( false )]
	public struct UploadStatusFile{
		[System.Runtime.Serialization.DataMemberAttribute]
		public string SourcePath { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public ulong BytesTotal { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public ulong BytesUploaded { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public string AttachmentId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid ElementId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public DateTime? PlacedInQueue{get;set;}
		[System.Runtime.Serialization.DataMemberAttribute]
		public DateTime? UploadStarted { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public DateTime? UploadFinished { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public string Error { get; set; }
		public UploadingState State { get; set; }
	}

	[Serializable]
	[ComVisible( false )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes" )]
	[System.Runtime.Serialization.DataContractAttribute]
	public struct SessionInfo{
		/// <summary>
		/// Backing field for the obsolete BlockShowSendDialog; it only matters while
		/// _dialogAfterUpload is null.
		/// </summary>
		private bool _blockShowSendDialog;
		/// <summary>
		/// Null means no explicit dialog choice was made, so ShowDialog falls back to the obsolete
		/// flag.
		/// </summary>
		private DialogAfterUpload? _dialogAfterUpload;
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid SessionId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public string SessionName { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public bool? ZipFiles { get; set; }
		[Obsolete( "Use ShowUpload property" )]
		public bool BlockShowSendDialog{
			get{
				return this._blockShowSendDialog;
			}
			set{
				this._blockShowSendDialog = value;
			}
		}
		[System.Runtime.Serialization.DataMemberAttribute]
		public DialogAfterUpload ShowDialog{
			get{
				// A default struct gives Yes; with BlockShowSendDialog set to true and ShowDialog
				// never assigned, it gives No; once ShowDialog is assigned, the flag is ignored.
				return this._dialogAfterUpload ?? ( this._blockShowSendDialog ? DialogAfterUpload.No : DialogAfterUpload.Yes );
			}
			set{
				this._dialogAfterUpload = value;
			}
		}
		[SuppressMessage( "Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Ms" )]
		[SuppressMessage( "Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ms" )]
		[System.Runtime.Serialization.DataMemberAttribute]
		public int? AutoRemoveInMs { get; set; }
		/// <summary>
		/// Same as Create(Guid), but with a freshly generated session id.
		/// </summary>
		public static SessionInfo Create(){
			return SessionInfo.Create( Guid.NewGuid() );
		}
		public static SessionInfo Create( Guid id ){
			// Assigning ShowDialog here fills _dialogAfterUpload, so the obsolete block flag has
			// no effect on sessions built through Create.
			var info = new SessionInfo() {
				SessionId = id,
				ShowDialog = SelveNor.Utils.EnvironmentInfo.IsEmailClient ? DialogAfterUpload.No : DialogAfterUpload.Yes
			};
			// Only the email-client case sets AutoRemoveInMs, to 0; in any other environment it
			// stays null.
			if( SelveNor.Utils.EnvironmentInfo.IsEmailClient ) {
				info.AutoRemoveInMs = 0;
			}
			return info;
		}
	}

	[ComVisible( false )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes" )]
	[System.Runtime.Serialization.DataContractAttribute]
	public struct SendMessageInfo{
		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays" )]		
		[System.Runtime.Serialization.DataMemberAttribute]
		public string[] RecipientsTo { get; set; }
		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays" )]
		[System.Runtime.Serialization.DataMemberAttribute]
		[SuppressMessage( "Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Cc" )]
		public string[] RecipientsCc { get; set; }
		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays" )]
		[System.Runtime.Serialization.DataMemberAttribute]
		public string[] RecipientsBcc { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public string Subject { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public string HtmlBody { get; set; }
	}

	/// <summary>
	/// Pairs an element id with the id of the session it belongs to.
	/// </summary>
	[ComVisible( false )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes" )]
	[System.Runtime.Serialization.DataContractAttribute]
	public struct QueueElementId{
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid ElementId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid SessionId { get; set; }
	}
	
	[ComVisible( false )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes" )]
	[System.Runtime.Serialization.DataContractAttribute]
	public struct UploadOptions{
		[System.Runtime.Serialization.DataMemberAttribute]
		public DateTime ExpiresAt { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public int ExpiresAfterDownloads { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public SecureOption SecureOptions { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute]
		public NotifyRecipientMode NotifyRecipientMode{get;set;}

		/// <summary>
		/// Copies the four values field by field; the names differ on the target, SecureOptions
		/// becoming SecureOption and NotifyRecipientMode becoming NotifyRecipients.
		/// </summary>
		public SendMessageOptions ToSendMessageOptions(){
			return new SendMessageOptions() {
				ExpiresAt = this.ExpiresAt,
				SecureOption = this.SecureOptions,
				NotifyRecipients = this.NotifyRecipientMode,
				ExpiresAfterDownloads = this.ExpiresAfterDownloads
			};
		}
	}
	
	[ComVisible( false )]
	[System.Runtime.Serialization.DataContractAttribute]
	public struct FileSourceInfo{
		/// <summary>
		/// Null input throws and empty input yields an empty array. Each directory expands to its
		/// top-level files only, because GetFiles is not recursive. Plain files are added as given.
		/// Paths that are neither a file nor a directory are skipped silently. Every resulting
		/// entry has a null ElementId.
		/// </summary>
		public static FileSourceInfo[] FromFilePaths( System.Collections.Generic.IEnumerable<string> filePaths ) {
			if( filePaths == null ) {
				throw new ArgumentNullException( "filePaths" );
			}
			var list = new System.Collections.Generic.List<FileSourceInfo>();
			foreach( string path in filePaths ) {
				// The directory check comes first, so a path that names a directory never reaches
				// the File.Exists branch.
				if( System.IO.Directory.Exists( path ) ) {
					string[] files = System.IO.Directory.GetFiles( path );
					foreach( string file in files ) {
						list.Add( new FileSourceInfo( file ) );
					}
				}
				else if( System.IO.File.Exists( path ) ) {
					list.Add( new FileSourceInfo( path ) );
				}
			}
			return list.ToArray();
		}
		
		private Guid? _elementId;
		private string _filePath;
		private string _alias;
		/// <summary>
		/// Delegates with a null id, so the element id stays unset until assigned.
		/// </summary>
		public FileSourceInfo( string path )
			: this( path, null ) {
		}
		public FileSourceInfo( string path, Guid? id ) {
			this._filePath = path;
			// The alias is taken from the path's last segment, so "C:\docs\a.txt" gives "a.txt". A
			// path ending in a separator gives an empty alias, which the Alias getter then treats
			// as missing.
			this._alias = System.IO.Path.GetFileName( path );
			this._elementId = id;
		}
		[System.Runtime.Serialization.DataMemberAttribute]
		public Guid? ElementId {
			get{
				return this._elementId;
			}
			set{
				this._elementId = value;
			}
		}
		[System.Runtime.Serialization.DataMemberAttribute]
		public string FilePath {
			get{
				return this._filePath;
			}
			set{
				this._filePath = value;
			}
		}
		/// <summary>
		/// Runs lazily, so the disk is checked each time the result is enumerated, not when the
		/// method is called. A path to an existing file yields just that file. An existing
		/// directory yields its top-level files. Anything else yields nothing.
		/// </summary>
		public System.Collections.Generic.IEnumerable<System.IO.FileInfo> EnumerateFiles() {
			var fi = new System.IO.FileInfo( this.FilePath );
			if( fi.Exists ) {
				yield return fi;
				// Stops here so that a path already matched as a file is never also probed as a
				// directory.
				yield break;
			}
			var di = new System.IO.DirectoryInfo( this.FilePath );
			if( di.Exists ) {
				foreach( System.IO.FileInfo file in di.GetFiles() ) {
					yield return file;
				}
			}
		}
		[System.Runtime.Serialization.DataMemberAttribute]
		public string Alias {
			get {
				// Falls back to the file name of the current FilePath when no alias is stored.
				// This happens for a default struct, or when the alias is absent, null or empty. A
				// FilePath changed after construction does not update an alias already stored by
				// the constructor.
				if( string.IsNullOrEmpty( this._alias ) ) {
					return System.IO.Path.GetFileName( this.FilePath );
				}
				return this._alias;
			}
			set {
				this._alias = value;
			}
		}
	}
}
