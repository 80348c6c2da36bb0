namespace SelveNor
{
    using System;
    using System.IO;

    /// <summary>
    /// Owns a folder under the system temporary path; Dispose erases it with every file in it.
    /// </summary>
    public sealed class TempFileHandler : IDisposable
    {
        private readonly string rootFolder;

        public TempFileHandler(string subFolder)
        {
            this.rootFolder = Path.Combine(Path.GetTempPath(), subFolder);
        }

        public void Dispose()
        {
            if (Directory.Exists(this.rootFolder))
            {
                Directory.Delete(this.rootFolder, true);
            }
        }
    }
}
