using System;
using System.Diagnostics.CodeAnalysis;

namespace SelveNor.Fta
{
    /// <summary>
    /// Информация о конкретном файле, который был выбран для загрузки, как влючение.
    /// </summary>
    [Serializable]
    public struct UploadAttachmentSourceInfo
    {
        /// <summary>
        /// Путь к файлику на диске. Мы проверяем на null его, чтобы проверить, что пришла инициализированная
        /// структура, а не что-то пустое.
        /// </summary>
        public string SourceFilePath { get; set; }
        public ulong SourceFileLength { get; set; }
        
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public byte[] SourceHash { get; set; }

        public bool HasValue
        {
            get
            {
                // An empty path counts the same as null: no file was chosen.
                return !string.IsNullOrEmpty(SourceFilePath);
            }
        }

        public bool IsSameAs(UploadAttachmentSourceInfo info)
        {
            // Lengths must match; hashes are compared only when both sides have one, otherwise
            // equal length alone means same.
            if (SourceFileLength == info.SourceFileLength)
            {
                return SourceHash != null && info.SourceHash != null
                           ? Utils.IsSame(SourceHash, info.SourceHash)
                           : true;
            }
            
            return false;
        }
    }
}
