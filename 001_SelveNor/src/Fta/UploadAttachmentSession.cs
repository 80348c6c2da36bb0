/*
 * Holds the resumable state of one file upload: session id, service keys, source path, chunk size,
 * timestamps, last error and a per-index table of chunks with their upload state. Every public
 * read or write of the chunk table goes through one lock and hands out array copies.
 * CalculateChunks lays out the table from the file size, Chunks and SetChunkInfo replace it
 * wholesale, and SetChunkState updates single entries. The structs below describe errors, service
 * keys and the XML form of chunk lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace SelveNor.Fta
{
    /// <summary>
    /// Информация об инициализированной к выполнению задачи закачки файлика на сервер.
    /// </summary>
    [Serializable]
    public class UploadAttachmentSession
    {
        private Guid id;
        /// <summary>
        /// Chunk table keyed by chunk index (ChunkInfoElement.Id), touched only under
        /// allChunksLock.
        /// </summary>
        private readonly Dictionary<int, ChunkInfo> allChunks = new Dictionary<int, ChunkInfo>();
        private readonly object allChunksLock = new object();
        private ServiceInfo api;
        private string fileAlias;

        /// <summary>
        /// Can be set only while it is still Guid.Empty; once a non-empty id is stored, any further
        /// assignment throws InvalidOperationException.
        /// </summary>
        public Guid Id
        {
            get { return this.id;  }
            set 
            {
                if (id != Guid.Empty)
                    throw new InvalidOperationException();

                this.id = value;
            }
        }

        public ServiceInfo ServiceInfo
        {
            get { return api; }
            set { api = value; }
        }

        public string FileAlias
        {
            get { return fileAlias; }
            set { fileAlias = value; }
        }

        private ulong chunkLengthInBytes;
        public ulong ChunkLengthInBytes
        {
            get
            {
                return chunkLengthInBytes;
            }
            set
            {
                chunkLengthInBytes = value;
            }
        }

        public string SourceFilePath { get; set; }
        /// <summary>
        /// Returns null when ChunkLengthInBytes is 0, when the file at SourceFilePath is missing,
        /// or when the file is not larger than one chunk. Otherwise it rebuilds the table for
        /// ceil(fileLength / chunk length) indexes and keeps an existing entry only if its Size
        /// matches the current chunk length. It drops indexes beyond the new count and returns a
        /// copy.
        /// </summary>
        public ChunkInfo[] CalculateChunks()
        {
            if (ChunkLengthInBytes != 0)
            {
                FileInfo fi = new FileInfo(SourceFilePath);
                if (fi.Exists)
                {
                    ulong fileLength = (ulong) fi.Length;
                    if (ChunkLengthInBytes < fileLength)
                    {
                        // Decimal division avoids integer truncation before rounding up: a
                        // 250-byte file with 100-byte chunks gives ceil(2.5) = 3 chunks.
                        int chunkCount = (int)Math.Ceiling((decimal)fileLength / (decimal)ChunkLengthInBytes);
                        Dictionary<int, ChunkInfo> chunksUpdated = new Dictionary<int, ChunkInfo>();
                        lock (allChunksLock)
                        {
                            for (int i = 0; i < chunkCount; i++)
                            {
                                ChunkInfo currentChunk;
                                if (allChunks.ContainsKey(i))
                                {
                                    currentChunk = allChunks[i];
                                }
                                else
                                {
                                    currentChunk = new ChunkInfo();
                                }

                                // A fresh default entry has Size 0, which can't equal the nonzero
                                // chunk length here, so it is always rebuilt below as NotUploaded
                                // with Id i. An entry recorded under a different chunk size is
                                // reset the same way.
                                if (currentChunk.Element.Size != ChunkLengthInBytes)
                                {
                                    currentChunk = new ChunkInfo()
                                                       {
                                                           State = ChunkUploadState.NotUploaded,
                                                           Element = new ChunkInfoElement()
                                                                         {
                                                                             Id = i,
                                                                             Size = ChunkLengthInBytes
                                                                         }
                                                       };
                                }

                                chunksUpdated.Add(i, currentChunk);
                            }

                            // The table is rebuilt from chunksUpdated rather than edited in place,
                            // so stale indexes at or past chunkCount disappear.
                            allChunks.Clear();
                            foreach (var chunk in chunksUpdated)
                            {
                                allChunks[chunk.Key] = chunk.Value;
                            }

                            return new List<ChunkInfo>(allChunks.Values).ToArray();
                        }  
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a ChunkInfos list into entries that are all marked Uploaded and stores them
        /// through the Chunks setter, which clears the table first. A null collection or a null
        /// Chunks array empties the table.
        /// </summary>
        public void SetChunkInfo(ChunkInfos collection)
        {
            if (collection == null || collection.Chunks == null)
            {
                this.Chunks = null;
            }
            else
            {
                List<ChunkInfo> chunkInfos = new List<ChunkInfo>();
                foreach (var chunk in collection.Chunks)
                {
                    chunkInfos.Add
                        (
                            new ChunkInfo()
                                {
                                    Element = chunk,
                                    State = ChunkUploadState.Uploaded
                                }
                        );
                }
                this.Chunks = chunkInfos.ToArray();
            }
        }

        /// <summary>
        /// Replaces the entry for element.Id with the given element and state. An Id not already in
        /// the table is ignored, so the table must be filled first.
        /// </summary>
        public void SetChunkState
            (
                ChunkInfoElement element,
                ChunkUploadState state
            )
        {
            lock (allChunksLock)
            {
                if (allChunks.ContainsKey(element.Id))
                {
                    allChunks[element.Id] = new ChunkInfo()
                                                {
                                                    Element = element,
                                                    State = state
                                                };
                }
            }
        }
        
        /// <summary>
        /// The getter returns a copy of the entries, so changes to that array don't reach the
        /// session. The setter replaces the whole table, and where Ids repeat the last entry wins.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public ChunkInfo[] Chunks
        {
            get
            {
                lock (allChunksLock)
                {
                    return new List<ChunkInfo>(allChunks.Values).ToArray();
                }
            }
            set
            {
                lock (allChunksLock)
                {
                    allChunks.Clear();

                    if (value != null)
                    {
                        foreach (ChunkInfo element in value)
                        {
                            // Перед присвоением значения для начала нужно его перекопировать, так как оно в локальной переменной.
                            ChunkInfo currentInfo = element;
                            // No stored entry keeps the Uploading state; it becomes NotUploaded.
                            if (currentInfo.State == ChunkUploadState.Uploading)
                            {
                                currentInfo.State = ChunkUploadState.NotUploaded;
                            }

                            // A zero Size takes the current ChunkLengthInBytes so that Start (Id *
                            // Size) gives a real offset, which means ChunkLengthInBytes has to be
                            // set before Chunks.
                            if (currentInfo.Element.Size == 0)
                            {
                                // Element is a struct property, so its copy is edited and assigned
                                // back; changing currentInfo.Element.Size directly would not
                                // compile.
                                ChunkInfoElement currentElement = currentInfo.Element;
                                currentElement.Size = this.ChunkLengthInBytes;
                                currentInfo.Element = currentElement;
                            }

                            allChunks[currentInfo.Element.Id] = currentInfo;
                        }
                    }
                }
            }
        }

        public string UploadedAttachmentId { get; set; }

        /// <summary>
        /// Время первого начала загрузки. Выставляется внутри библиотеки при создании сессии.
        /// </summary>
        public DateTime UploadStartedUtc { get; set; }
        
        public DateTime LastUploadAttemptUtc { get; set; }
        public DateTime LastChunkUploadedUtc { get; set; }
        public DateTime? FinishedUploadUtc { get; set; }
        
        public ErrorInfo LastError { get; set; }

        public bool IsNew
        {
            get
            {
                lock (allChunksLock)
                {
                    return allChunks.Count == 0; 
                }
            }
        }

        public int ChunkCount
        {
            get
            {
                lock (allChunksLock)
                {
                    return allChunks.Count;
                }
            }
        }

        /// <summary>
        /// Needs both a non-empty UploadedAttachmentId and a FinishedUploadUtc value; either one
        /// alone is not enough.
        /// </summary>
        public bool HasFinished
        {
            get
            {
                return !string.IsNullOrEmpty(UploadedAttachmentId) && FinishedUploadUtc.HasValue;
            }
        }

        public bool HasValue
        {
            get
            {
                return Id != Guid.Empty;
            }
        }
    }
    
    /// <summary>
    /// Данные по ошибке загрузки кусочка файла
    /// </summary>
    [Serializable]
    public struct ErrorInfo
    {
        public DateTime DateTimeUtc { get; set; }
        public string ErrorMessage { get; set; }
        public UploadErrorCode ErrorCode { get; set; }

        /// <summary>
        /// An error counts only when its message is non-empty; a code or time alone does not, and
        /// Empty, the default, has none.
        /// </summary>
        public bool HasValue
        {
            get
            {
                return !string.IsNullOrEmpty(ErrorMessage);
            }
        }

        public static ErrorInfo Empty
        {
            get
            {
                return new ErrorInfo();
            }
        }
    }
    
    /// <summary>
    /// Данные по сервису: сервер и ключ.
    /// </summary>
    [Serializable]
    public struct ServiceInfo: IEquatable<ServiceInfo>
    {
        public String ServiceKey { get; set; }
        public String ApiKey { get; set; }
        
        /// <summary>
        /// Compares both keys with ordinal string equality that accepts nulls.
        /// </summary>
        public bool Equals(ServiceInfo other)
        {
            return String.Equals(this.ServiceKey, other.ServiceKey) &&
                   String.Equals(this.ApiKey, other.ApiKey);
        }
    }
    
    /// <summary>
    /// Сущность, отправляемая на сервер для того, чтобы рассказать,
    /// какие из кусочков файла были загружены.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("chunks")]
    public class ChunkInfos
    {
        /// <summary>
        /// Serialized as repeated chunk elements under the chunks root, each carrying an id and a
        /// size.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        [System.Xml.Serialization.XmlElement("chunk")]
        public ChunkInfoElement[] Chunks { get; set; }
    }

    [Serializable]
    public struct ChunkInfoElement
    {
        [System.Xml.Serialization.XmlElement("id")]
        public int Id { get; set; }

        [System.Xml.Serialization.XmlElement("size")]
        public ulong Size { get; set; }

        /// <summary>
        /// Позиция, с которой стартовал данный чанк.
        /// </summary>
        public ulong Start
        {
            // The offset is the index times the chunk size, so Id 3 with Size 100 starts at byte
            // 300. Because the property is get-only, XmlSerializer leaves it out.
            get
            {
                return ((ulong)Id) * Size;
            }
        }
    }

    [Serializable]
    public struct ChunkInfo
    {
        public ChunkInfoElement Element { get; set; }
        
        public ChunkUploadState State { get; set; }
    }
}
