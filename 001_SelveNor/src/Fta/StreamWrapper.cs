using System;
using System.IO;
using System.Text;

namespace SelveNor.Fta
{
    /////
    // Simple wrapper around some stream that helps to safely fill this
    // stream with a bunch of text and leave the stream still open after we're done.
    //
    // - Allows to take the ownership of the stream by calling Dispose(). In this case,
    // the underlying stream is also closeed in transparent way.
    //
    // - Allows to transfer the ownership of the stream without closing it by calling Release().
    // In this case, the underlying stream remains open and ready to be used and the only difference
    // from just calling StreamReader/StreamWriter explicitly is protection agains leaks.
    //
    // If no exception happen in code, using this method does absolutely the same as just
    // using StreamReader/StreamWriter.
    ////
    internal sealed class StreamWrapper : IDisposable
    {
        private Stream _stream;
        private bool _released;

        /////
        // Opens StreamWriter over the stream owned by the current wrapper class.
        //
        // If any exception happen in code, the wrapper closes the stream.
        //
        // This behavior is controlled by StreamWrapper.Release()
        //
        // The fugunction is exception-safe, automatically releases unmanaged resource in 
        // case of any errors and passes the ownership to the opened stream.
        ////
        public StreamWriter OpenWriter()
        {
            try
            {
                // The writer takes over the stream, so ownership is released only after it was
                // created; if construction throws, the stream is still ours and gets closed below.
                StreamWriter writer = new StreamWriter(_stream, Encoding.UTF8);
                Release();
                return writer;
            }
            catch
            {
                // Closes the stream only if Release() was not reached, then rethrows the original
                // error unchanged.
                Dispose();
                throw;
            }
        }

        /////
        // Opens StreamReader over the stream owned by the current wrapper class.
        //
        // If any exception happen in code, the wrapper closes the stream.
        //
        // This behavior is controlled by StreamWrapper.Release()
        //
        // The fugunction is exception-safe, automatically releases unmanaged resource in 
        // case of any errors and passes the ownership to the opened stream.
        ////
        public StreamReader OpenReader()
        {
            try
            {
                // Same order as OpenWriter: release ownership only once the reader exists, so a
                // failed constructor never leaks the stream.
                StreamReader reader = new StreamReader(_stream, Encoding.UTF8);
                Release();
                return reader;
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        

        public StreamWrapper(Stream stream)
        {
            _stream = stream;
        }

        /////
        // Releases ownership of the stream.
        //
        // Once called, releases ownership of the stream, 
        // causing Dispose() to do nothing when called to prevent closing of the stream.
        ////
        public void Release()
        {
            // Only a flag; the stream itself is left untouched and a later Dispose() becomes a
            // no-op.
            _released = true;
        }
        

        /////
        // Closes underlying stream if the class still owns it.
        ////
        public void Dispose()
        {
            // Guards against closing a stream now owned by a reader or writer, and against a
            // second close.
            if (!_released && _stream != null)
            {
                try
                {
                    // A stream already closed elsewhere is not an error here; it is swallowed.
                    _stream.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }

                // Marks the stream as gone so repeated Dispose() calls do nothing.
                _released = true;
            }
        }
    }
}
