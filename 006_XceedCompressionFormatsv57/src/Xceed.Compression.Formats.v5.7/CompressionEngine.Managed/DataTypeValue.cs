namespace Xceed.Compression.CompressionEngine.Managed
{
    /* Possible values of the data_type field */
    internal enum DataTypeValue
    {
        Z_BINARY = 0,
        Z_ASCII = 1,
        Z_UNKNOWN = 2
    }
}
