/*
 * Base exception for zip reading errors; the one-argument constructor chains with a null inner
 * exception, and both constructors pass the message and the inner exception on to Exception.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipReaderException : Exception
    {
        private Exception m_innerException;
        private string m_message;

        public ZipReaderException( string message )
            : this( message, null )
        {
        }

        public ZipReaderException( string message, Exception innerException )
            : base( message, innerException )
        {
            if( string.IsNullOrEmpty( message ) )
                m_message = string.Empty;
            else
                m_message = message;

            m_innerException = innerException;
        }
    }
}
