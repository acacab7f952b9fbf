/*
 * Signals zip data whose internal structure is invalid; the parameterless constructor supplies a
 * default message saying the file may be corrupted or may not be a zip.
 */
namespace Xceed.Zip.ReaderWriter
{
    public class InvalidZipStructureException : ZipReaderException
    {
        private const string m_defaultMessage =
           "The internal structure of the zip file is invalid. " +
           "The file may be corrupted, or it may not be a zip file.";

        public InvalidZipStructureException( )
            : base( m_defaultMessage )
        {
        }

        public InvalidZipStructureException( string message )
            : base( message )
        {
        }
    }
}
