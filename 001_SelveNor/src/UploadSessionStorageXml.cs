/*
 * Keeps resumable upload sessions for one service, persisted as XML in the local application data
 * folder and indexed two ways: by source file path, case-insensitively, and by session Id. Load
 * builds the instance from the file or starts empty, then binds the file path and settings that
 * later saves and new sessions use. Lookups first prune sessions older than seven days and discard
 * per-file entries whose file no longer matches what was recorded. Index operations take syncLock,
 * and nested calls lock it again, which the reentrant Monitor lock allows.
 */
namespace SelveNor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using Fta;

    public class UploadSessionStorageXml : IUploadAttachmentStateFactory
    {
        /// <summary>
        /// One serializer shared by the class; it reads and writes the public XmlDatabase property,
        /// whose setter rebuilds both indexes on load.
        /// </summary>
        private static XmlSerializer ser = new XmlSerializer(typeof(UploadSessionStorageXml));
        /// <summary>
        /// Per-file entries; the path comparison ignores case, so C:\A.txt and c:\a.txt share one
        /// entry.
        /// </summary>
        private Dictionary<string, UploadSessionInProgressInfoElement> allElements = new Dictionary<string, UploadSessionInProgressInfoElement>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index of sessions by Id, kept alongside the per-file entries.
        /// </summary>
        private Dictionary<Guid, UploadAttachmentSession> allSessions = new Dictionary<Guid, UploadAttachmentSession>();
        private string _xmlFilePath;
        private ISelveNorerviceRequestSettings _settings;

        private readonly object syncLock = new object();

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static UploadSessionStorageXml Load(ISelveNorerviceRequestSettings settings)
        {
            // The service key is the host of the ping URL, so each service host gets its own file;
            // a missing URL throws InvalidOperationException.
            var serviceKey = GetServiceKey(settings);

            var xmlFileName = settings.GetXmlFileNameByHostName("uploadsessions_{0}.xml", serviceKey);
            var workingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveNor");

            if (!Directory.Exists(workingDir))
            {
                Directory.CreateDirectory(workingDir);
            }

            var xmlFilePath = Path.Combine(workingDir, xmlFileName);

            UploadSessionStorageXml loadedFromXml = null;

            // A missing, unreadable or malformed file is traced and replaced by an empty store, so
            // Load returns an instance unless the key or folder steps above throw.
            try
            {
                if (File.Exists(xmlFilePath))
                {
                    // FileShare.ReadWrite lets the file be read while another handle has it open
                    // for writing.
                    using (FileStream fs = File.Open(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        loadedFromXml = (UploadSessionStorageXml)ser.Deserialize(fs);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Trace(ex);
            }

            if (loadedFromXml == null)
            {
                loadedFromXml = new UploadSessionStorageXml();
            }

            // Set after deserialization because XmlSerializer does not write private fields; Save
            // and new sessions depend on both.
            loadedFromXml._xmlFilePath = xmlFilePath;
            loadedFromXml._settings = settings;

            return loadedFromXml;
        }

        private static ServiceInfo GetServiceInfo(ISelveNorerviceRequestSettings settings)
        {
            return new ServiceInfo()
            {
                ApiKey = settings.ResolvedApiKey,
                ServiceKey = GetServiceKey(settings)
            };
        }

        private static string GetServiceKey(ISelveNorerviceRequestSettings settings)
        {
            var uri = settings.GetUri(FtaBusinessLogic.PingInfoUrl);
            if (uri == null)
            {
                throw new InvalidOperationException();
            }

            return uri.Host;
        }

        /// <summary>
        /// Recomputed from settings on each read; as a get-only property, it is not written to the
        /// XML.
        /// </summary>
        public ServiceInfo CurrentServiceInfo
        {
            get
            {
                return GetServiceInfo(this._settings);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public UploadSessionInProgressInfoElement[] XmlDatabase
        {
            get
            {
                lock (this.syncLock)
                {
                    return new List<UploadSessionInProgressInfoElement>(this.allElements.Values).ToArray();
                }
            }

            // Replaces everything with the given elements, which is what XmlSerializer does on
            // load. Entries without source info are skipped, a later entry with the same path
            // replaces an earlier one, and sessions with a null or empty Id are left out of the Id
            // index.
            set
            {
                lock (this.syncLock)
                {
                    this.allElements.Clear();
                    this.allSessions.Clear();

                    if (value != null)
                    {
                        foreach (var e in value)
                        {
                            if (e != null && e.SourceInfo.HasValue)
                            {
                                this.allElements[e.SourceInfo.SourceFilePath] = e;

                                if (e.Sessions != null)
                                {
                                    foreach (var s in e.Sessions)
                                    {
                                        if (s != null && s.Id != Guid.Empty)
                                        {
                                            this.allSessions[s.Id] = s;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there is no entry for the path or the recorded file no longer matches.
        /// </summary>
        public UploadAttachmentSession[] GetAllSessions(string sourceFilePath)
        {
            lock (this.syncLock)
            {
                var element = this.GetElement(sourceFilePath, false);
                return element == null ? null : element.Sessions;
            }
        }

        /// <summary>
        /// Forgets the per-file entry only; its sessions stay in the Id index.
        /// </summary>
        public void DropCachedInfo(string sourceFilePath)
        {
            lock (this.syncLock)
            {
                allElements.Remove(sourceFilePath);
            }
        }

        /// <summary>
        /// Removes the attachment's sessions from every entry and drops the entries left empty.
        /// Keys are collected first because entries cannot be removed while the dictionary is being
        /// enumerated.
        /// </summary>
        public void DropAttachment(string attachmentId)
        {
            lock (this.syncLock)
            {
                HashSet<string> elementKeysToDrop = new HashSet<string>();

                foreach (var el in this.allElements)
                {
                    if (el.Value.RemoveSessions(s => s.UploadedAttachmentId == attachmentId) > 0)
                    {
                        if (el.Value.HasSessions == false)
                        {
                            elementKeysToDrop.Add(el.Key);
                        }
                    }
                }

                foreach (var k in elementKeysToDrop)
                {
                    this.allElements.Remove(k);
                }
            }
        }

        /// <summary>
        /// When sourceInfo.HasValue is false, an existing entry is returned without comparison;
        /// otherwise an entry recorded for a different file is treated as missing. With autoCreate,
        /// such an entry is replaced by a new empty one and its old sessions leave the Id index.
        /// The caller must add a session right away, because the next expiry pass drops empty
        /// entries.
        /// </summary>
        private UploadSessionInProgressInfoElement GetElement(string sourceFilePath, bool autoCreate)
        {
            this.RemoveExpiredTransfers();
            UploadSessionInProgressInfoElement result = null;

            var sourceInfo = GetSourceInfo(sourceFilePath);

            lock (this.syncLock)
            {
                UploadSessionInProgressInfoElement existingOne = null;

                if (this.allElements.ContainsKey(sourceFilePath))
                {
                    result = this.allElements[sourceFilePath];
                    existingOne = result;

                    // not the same file
                    if (sourceInfo.HasValue)
                    {
                        if (result.SourceInfo.IsSameAs(sourceInfo) == false)
                        {
                            result = null;
                        }
                    }
                }

                if (result == null && autoCreate)
                {
                    result = new UploadSessionInProgressInfoElement()
                    {
                        SourceInfo = sourceInfo
                    };

                    allElements[sourceFilePath] = result;

                    if (existingOne != null)
                    {
                        // dropping all infos about previous sessions
                        foreach (var s in existingOne.Sessions)
                        {
                            this.allSessions.Remove(s.Id);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For a missing file this is the default value with no path or length; otherwise it
        /// records the path and the file's current length.
        /// </summary>
        private static UploadAttachmentSourceInfo GetSourceInfo(string filePath)
        {
            var fi = new FileInfo(filePath);

            // if not exists
            UploadAttachmentSourceInfo sourceInfo = default(UploadAttachmentSourceInfo);
            if (fi.Exists)
            {
                sourceInfo.SourceFilePath = filePath;
                sourceInfo.SourceFileLength = (ulong)fi.Length;
            }

            return sourceInfo;
        }

        public UploadAttachmentSession CreateNewSession(string sourceFilePath)
        {
            lock (this.syncLock)
            {
                return CreateNewSessionInner(sourceFilePath);
            }
        }

        /// <summary>
        /// The caller holds syncLock. The session is stamped with the current service info and the
        /// UTC start time that the seven-day expiry reads, and it gets the configured chunk length,
        /// or 0 when none is set.
        /// </summary>
        private UploadAttachmentSession CreateNewSessionInner(string sourceFilePath)
        {
            var element = this.GetElement(sourceFilePath, true);

            var s = new UploadAttachmentSession()
            {
                Id = Guid.NewGuid(),
                ServiceInfo = this.CurrentServiceInfo,
                UploadStartedUtc = DateTime.UtcNow,
                ChunkLengthInBytes = this._settings.ChunkLengthToUpload.GetValueOrDefault(0),
                SourceFilePath = sourceFilePath
            };

            this.allSessions[s.Id] = s;

            element.AddSession(s);

            return s;
        }

        /// <summary>
        /// Reuses the first session for this file whose alias matches case-insensitively and,
        /// unless includeFinished is set, has not finished; that session's SourceFilePath is
        /// refreshed to the given path. Otherwise a new session with the alias is created.
        /// </summary>
        public UploadAttachmentSession PickOrCreateSession(string sourceFilePath, string fileAlias, bool includeFinished)
        {
            lock (this.syncLock)
            {
                var element = this.GetElement(sourceFilePath, false);

                if (element != null)
                {
                    var availableSession = Array.Find(element.Sessions, s => string.Equals(s.FileAlias, fileAlias, StringComparison.OrdinalIgnoreCase) && (includeFinished || s.HasFinished == false));
                    if (availableSession != null)
                    {
                        availableSession.SourceFilePath = sourceFilePath;
                        return availableSession;
                    }
                }

                var result = this.CreateNewSessionInner(sourceFilePath);
                result.FileAlias = fileAlias;
                return result;
            }
        }

        /// <summary>
        /// Overwrites the XML file with the whole store; write failures are traced and not thrown,
        /// so callers carry on with the in-memory state.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Save()
        {
            lock (this.syncLock)
            {
                try
                {
                    using (var sw = File.Create(this._xmlFilePath))
                    {
                        ser.Serialize(sw, this);
                    }
                }
                catch (Exception e)
                {
                    Utils.Trace(e);
                }
            }
        }

        /// <summary>
        /// Stamps the attempt time, saves the whole store and traces the chunk's start and size,
        /// both shown as 0 when chunkInfo is null.
        /// </summary>
        public void RecordUploadAttempt(UploadAttachmentSession session, ChunkInfoElement? chunkInfo)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            session.LastUploadAttemptUtc = DateTime.UtcNow;
            this.Save();

            Utils.TraceVerbose(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "{0}: Attempt to upload file '{1}' with session {2}, position {3:#,##0}, chunk of length {4:#,##0}",
                        DateTime.Now,
                        session.FileAlias,
                        session.Id,
                        chunkInfo.HasValue ? chunkInfo.Value.Start : 0,
                        chunkInfo.HasValue ? chunkInfo.Value.Size : 0));
        }

        /// <summary>
        /// Persists the whole store; the argument itself is not used.
        /// </summary>
        public void UpdateSession(UploadAttachmentSession session)
        {
            this.Save();
        }

        public void RemoveExpiredTransfers()
        {
            List<KeyValuePair<string, UploadSessionInProgressInfoElement>> expiredElementsList;

            // Age counts from UploadStartedUtc, not from the last attempt: a session started eight
            // days ago is removed even if it was retried an hour ago, while one started six days
            // ago stays.
            var removeAllThresholdUtc = DateTime.UtcNow.Subtract(TimeSpan.FromDays(7));

            lock (this.syncLock)
            {
                // Snapshot of the entries, so that empty ones can be removed from allElements
                // inside the loop.
                expiredElementsList = new List<KeyValuePair<string, UploadSessionInProgressInfoElement>>(this.allElements);

                foreach (var keyValuePair in expiredElementsList)
                {
                    keyValuePair.Value.RemoveSessions(s =>
                    {
                        if (s.UploadStartedUtc < removeAllThresholdUtc)
                        {
                            this.allSessions.Remove(s.Id);
                            return true;
                        }

                        return false;
                    });

                    // Entries with no sessions left, including ones that never had any, are
                    // dropped.
                    if (keyValuePair.Value.HasSessions == false)
                    {
                        allElements.Remove(keyValuePair.Key);
                    }
                }
            }
        }
    }
}
