/*
 * An I/O failure met while reading or writing a zip archive, raised as a ZipReaderException so
 * that handlers for the reader's exceptions also catch it.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipIOException : ZipReaderException
    {
        public ZipIOException( string message )
            : base( message )
        {
        }

        public ZipIOException( string message, Exception innerException )
            : base( message, innerException )
        {
        }
    }
}
