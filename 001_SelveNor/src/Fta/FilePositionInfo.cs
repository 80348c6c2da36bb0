/*
 * Records how far one file's upload has got, as a chunk's start offset and its uploaded byte
 * count, and CalculateTotal merges many such records for one file into one. The merge keeps the
 * largest FileLength and the smallest ChunkStart, and takes the best attempt for each chunk start.
 * It then sums the bytes, with each chunk clipped at the next chunk's start or at the end of the
 * file.
 */
using System;
using System.Collections.Generic;

namespace SelveNor.Fta
{
    [Serializable]
    public struct FilePositionInfo
    {
        public string FilePath { get; set; }
        public ulong FileLength { get; set; }

        public ulong ChunkStart { get; set; }
        public ulong ChunkUploadedBytes { get; set; }
        
        /// <summary>
        /// An empty source gives a default record with a null path and zero counts. A record whose
        /// FilePath differs from the first record's throws InvalidOperationException. Example:
        /// FileLength 100 with chunks 0:30, 50:20 and 50:40 keeps 40 for start 50, sorts the starts
        /// to 0, 50, 100 and totals 0 + min(30,50) + min(40,50) = 70.
        /// </summary>
        public static FilePositionInfo CalculateTotal(IEnumerable<FilePositionInfo> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
                
            FilePositionInfo accumulator = new FilePositionInfo();

            // Сначала строим справочник всех чанков начанием и количеством загруженных байт.
            // Если один и тот же чанк пытались грузить несколько раз, то учитывается только самая успешная из попыток. 
            Dictionary<ulong, ulong> uploadedChunksDictionary = new Dictionary<ulong, ulong>();
            foreach (var posInfo in source)
            {
                // The first record seeds the path and ChunkStart; a null path here means nothing
                // has been seeded yet.
                if (accumulator.FilePath == null)
                {
                    accumulator.FilePath = posInfo.FilePath;
                    accumulator.ChunkStart = posInfo.ChunkStart;
                }
                else if (accumulator.FilePath != posInfo.FilePath)
                {
                    throw new InvalidOperationException();
                }

                ulong chunkUploadedBytes = posInfo.ChunkUploadedBytes;
                if (!uploadedChunksDictionary.ContainsKey(posInfo.ChunkStart) || uploadedChunksDictionary[posInfo.ChunkStart] < chunkUploadedBytes)
                {
                    uploadedChunksDictionary[posInfo.ChunkStart] = chunkUploadedBytes;
                }
                
                if (accumulator.FileLength < posInfo.FileLength)
                {
                    accumulator.FileLength = posInfo.FileLength;
                }
                
                if (accumulator.ChunkStart > posInfo.ChunkStart)
                {
                    accumulator.ChunkStart = posInfo.ChunkStart;
                }
            }
            
            List<ulong> startPositions = new List<ulong>(uploadedChunksDictionary.Keys);
            startPositions.Sort();

            ulong totalUploadedBytes;
            if (startPositions.Count >= 1)
            {
                // Вычисляем, сколько файлов было успешно закачено, упираюсь при этом во внешние
                // границы файла и границы чанков друг до друга.
                totalUploadedBytes = startPositions[0];
                // Appending FileLength as a last boundary clips the final chunk at the end of the
                // file like the others. The bytes before the first chunk start were already
                // counted as uploaded just above.
                startPositions.Add(accumulator.FileLength);
                for (int i = 0; i < startPositions.Count - 1; i++)
                {
                    ulong chunkStart = startPositions[i];
                    ulong chunkLength = uploadedChunksDictionary[chunkStart];
                    ulong chunkEnd = startPositions[i + 1];

                    totalUploadedBytes += Math.Min(chunkLength, chunkEnd - chunkStart);
                }
            }
            else
            {
                totalUploadedBytes = 0;
            }

            accumulator.ChunkUploadedBytes = totalUploadedBytes;

            return accumulator;
        }
    }
}
