/*
 * Creates a uniquely named directory under the system temp path when constructed, and deletes it
 * with its contents on Dispose. An IOException during that delete is ignored.
 */
using System;
using System.IO;

namespace TelteLin.Tests
{
    sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "teltelin-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
