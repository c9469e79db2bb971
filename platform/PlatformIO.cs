/*
 * Points the portable file API's static delegates at System.IO when Init runs. Each portable
 * FileStream is paired with a System.IO stream in a weak table. The create hook opens that stream,
 * and the read, write, seek, length, position and flush hooks look it up through Get. The dispose
 * hook closes it and drops the pair.
 */
using System.Runtime.CompilerServices;
using DoDaWord.Common.IO;

namespace DoDaWord.Platform
{
    /// <summary>
    /// The DoDaWord.Common.IO delegates over System.IO; paths are relative to the current folder.
    /// </summary>
    public static class PlatformIO
    {
        /// <summary>
        /// Keyed weakly by the portable stream, so an entry lives no longer than its key.
        /// </summary>
        private static ConditionalWeakTable<FileStream, System.IO.FileStream> _streams = new ConditionalWeakTable<FileStream, System.IO.FileStream>();

        public static void Init()
        {
            Directory.Exists = System.IO.Directory.Exists;
            Directory.CreateDirectory = path => System.IO.Directory.CreateDirectory(path);
            Directory.GetFiles = System.IO.Directory.GetFiles;
            Directory.GetCurrentDirectory = System.IO.Directory.GetCurrentDirectory;
            File.Exists = System.IO.File.Exists;
            File.Delete = System.IO.File.Delete;

            // FileMode.Create creates the file, or empties an existing one, for writing; any other
            // mode opens an existing file for reading only.
            FileStream.Platform_FileStream = (fs, path, mode) => _streams.Add(fs, mode == FileMode.Create ? System.IO.File.Create(path) : System.IO.File.OpenRead(path));
            FileStream.Platform_Dispose = fs =>
            {
                // A second Dispose, or one on a stream never opened, finds no entry and does
                // nothing.
                if (_streams.TryGetValue(fs, out var stream))
                {
                    stream.Dispose();
                    _streams.Remove(fs);
                }
            };
            FileStream.Platform_Write = (fs, buffer, offset, count) => Get(fs).Write(buffer, offset, count);
            FileStream.Platform_Read = (fs, buffer, offset, count) => Get(fs).Read(buffer, offset, count);
            FileStream.Platform_Seek = (fs, offset, origin) => Get(fs).Seek(offset, origin);
            FileStream.Platform_CanRead = fs => Get(fs).CanRead;
            FileStream.Platform_CanSeek = fs => Get(fs).CanSeek;
            FileStream.Platform_CanWrite = fs => Get(fs).CanWrite;
            FileStream.Platform_Length = fs => Get(fs).Length;
            FileStream.Platform_PositionGet = fs => Get(fs).Position;
            FileStream.Platform_PositionSet = (fs, position) => Get(fs).Position = position;
            FileStream.Platform_Flush = fs => Get(fs).Flush();
        }

        private static System.IO.FileStream Get(FileStream fs)
        {
            // Gives null for a stream that was disposed or never opened, so the hooks above then
            // throw NullReferenceException.
            _streams.TryGetValue(fs, out var stream);
            return stream;
        }
    }
}
