/*
 * Adapts a platform-supplied file implementation to System.IO.Stream: each stream member forwards
 * to a static delegate and passes this instance, so the platform code can keep its own per-stream
 * state keyed by it. The platform must assign the Platform_ delegates before the first FileStream
 * is constructed, because the constructor already calls Platform_FileStream, and invoking an
 * unassigned delegate throws NullReferenceException. Disposal releases the platform side once per
 * instance.
 */
using System;
using System.IO;

namespace DoDaWord.Common.IO
{
    public class FileStream : Stream
    {
        #region Variables
        #region Private
        /// <summary>
        /// Set after Platform_Dispose runs, so repeated Dispose calls release the platform side
        /// only once.
        /// </summary>
        private bool _Disposed;
        #endregion Private

        #region Static
        /// <summary>
        /// Invoked from the constructor with the new instance, the path and the mode; every later
        /// delegate identifies the file only by that instance.
        /// </summary>
        public static System.Action<FileStream, string, FileMode> Platform_FileStream;

        public static System.Action<FileStream> Platform_Dispose;

        public static System.Action<FileStream, byte[], int, int> Platform_Write;

        public static System.Func<FileStream, byte[], int, int, int> Platform_Read;

        public static System.Func<FileStream, long, SeekOrigin, long> Platform_Seek;

        public static System.Func<FileStream, bool> Platform_CanRead;

        public static System.Func<FileStream, bool> Platform_CanSeek;

        public static System.Func<FileStream, bool> Platform_CanWrite;

        public static System.Func<FileStream, long> Platform_Length;

        public static System.Func<FileStream, long> Platform_PositionGet;

        public static System.Action<FileStream, long> Platform_PositionSet;

        public static System.Action<FileStream> Platform_Flush;
        #endregion Static
        #endregion Variables

        #region Properties
        #region these are implemented by the interface platform code
        public override bool CanRead
        {
            get
            {
                return Platform_CanRead(this);
            }
        }

        public override bool CanSeek
        {
            get
            {
                return Platform_CanSeek(this);
            }
        }

        public override bool CanWrite
        {
            get
            {
                return Platform_CanWrite(this);
            }
        }

        public override long Length
        {
            get
            {
                return Platform_Length(this);
            }
        }

        public override long Position
        {
            get
            {
                return Platform_PositionGet(this);
            }
            set
            {
                Platform_PositionSet(this, value);
            }
        }
        #endregion these are implemented by the interface platform code
        #endregion Properties

        #region Functions
        #region Public
        #region Constructors
        public FileStream(string path, FileMode mode)
        {
            Platform_FileStream(this, path, mode);
        }
        #endregion Constructors

        /// <summary>
        /// Hides Stream.Dispose, so a call on a FileStream-typed reference goes straight to
        /// Dispose(true); calls through Stream or IDisposable use the base method, which also ends
        /// in the override below.
        /// </summary>
        public new void Dispose()
        {
            this.Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            // The base cleanup runs first and the platform release second, on every call, but the
            // flag keeps a second call from reaching Platform_Dispose.
            base.Dispose(disposing);
            if (!this._Disposed)
            {
                DoDaWord.Common.IO.FileStream.Platform_Dispose(this);
                this._Disposed = true;
            }
        }

        public override void Flush()
        {
            DoDaWord.Common.IO.FileStream.Platform_Flush(this);
        }

        /// <summary>
        /// Returns whatever count the platform delegate reports; by Stream convention 0 means the
        /// end of the stream was reached.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return DoDaWord.Common.IO.FileStream.Platform_Read(this, buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return DoDaWord.Common.IO.FileStream.Platform_Seek(this, offset, origin);
        }

        /// <summary>
        /// Resizing is not offered, so this throws NotSupportedException on every call.
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            DoDaWord.Common.IO.FileStream.Platform_Write(this, buffer, offset, count);
        }
        #endregion Public
#endregion Functions
    }
}
