using System;

namespace Xceed.Zip.ReaderWriter
{
    // Raised when the password given cannot decrypt an item. Setting NewPassword
    // tries again with it; leaving it empty or setting Abort stops the reading.
    public class ZipReaderInvalidPasswordEventArgs : EventArgs
    {
        private ZipItemLocalHeader m_zipItemLocalHeader;
        private string m_newPassword;
        private bool m_abort;

        public ZipReaderInvalidPasswordEventArgs( ZipItemLocalHeader zipItemLocalHeader )
        {
            m_zipItemLocalHeader = zipItemLocalHeader;
            m_newPassword = string.Empty;
        }

        public ZipItemLocalHeader ZipItemLocalHeader
        {
            get
            {
                return m_zipItemLocalHeader;
            }
        }

        public string NewPassword
        {
            get
            {
                return m_newPassword;
            }
            set
            {
                m_newPassword = value;
            }
        }

        public bool Abort
        {
            get
            {
                return m_abort;
            }
            set
            {
                m_abort = value;
            }
        }
    }
}
