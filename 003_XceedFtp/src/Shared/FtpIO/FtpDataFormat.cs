/*
 * Holds the representation type, structure and transfer mode for one engine's transfers, and wraps
 * raw data streams to match them. Each setter rejects values not defined in its enum. GetStream
 * adds wrappers from the inside out: an optional starting buffer combined with the stream, then
 * zlib compression, then ASCII line-ending conversion on the outside.
 */
using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Ftp.Engine
{
	internal class FtpDataFormat
	{
		public FtpDataFormat( FtpEngine engine )
		{
			if( engine == null )
				throw new System.ArgumentNullException( "engine" );

			m_engine = engine;
		}

		public FtpEngine Engine
		{
			get
			{
				return m_engine;
			}
		}

		public RepresentationType RepresentationType
		{
			get
			{
				return m_representationType;
			}
			set
			{
				if( Enum.IsDefined( typeof( RepresentationType ), value ) == false )
					throw new ArgumentException( "Invalid encoding format.", "RepresentationType" );

				m_representationType = value;
			}
		}

		public RepresentationTypeOption RepresentationTypeOption
		{
			get
			{
				return m_encodingOption;
			}
			set
			{
				if( Enum.IsDefined( typeof( RepresentationTypeOption ), value ) == false )
					throw new ArgumentException( "Invalid encoding format option.", "RepresentationTypeOption" );

				m_encodingOption = value;
			}
		}

		public StructureType StructureType
		{
			get
			{
				return m_structureType;
			}
			set
			{
				if( Enum.IsDefined( typeof( StructureType ), value ) == false )
					throw new ArgumentException( "Invalid structure type.", "StructureType" );

				m_structureType = value;
			}
		}

		public TransferMode TransferMode
		{
			get
			{
				return m_transferMode;
			}
			set
			{
				if( Enum.IsDefined( typeof( TransferMode ), value ) == false )
					throw new ArgumentException( "Invalid transfer mode.", "TransferMode" );

				m_transferMode = value;
			}
		}

		public Stream GetStream( Stream stream )
		{
			return this.GetStream( stream, null );
		}

		public Stream GetStream( Stream stream, byte[] startingBuffer )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );

			// With both zlib mode and the ASCII type set, a write goes through ASCII conversion,
			// then compression, then into the combined or raw stream.
			if( startingBuffer != null )
				stream = new CombinedStream( startingBuffer, stream );

			if( this.TransferMode == TransferMode.ZLibCompressed )
				stream = new Xceed.Compression.Formats.ZLibCompressedStream( stream, Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Level6 );

			if( this.RepresentationType == RepresentationType.Ascii )
				stream = new FtpAsciiDataStream( stream );
			else if( this.RepresentationType != RepresentationType.Binary )
				throw new FtpInternalException( "This encoding format is not supported." );

			return stream;
		}

		public void Close()
		{
			// Only drops the engine reference; Engine returns null after this.
			m_engine = null;
		}

		private FtpEngine m_engine;
		/// <summary>
		/// Binary by default; the other settings start at their enums' zero values.
		/// </summary>
		private RepresentationType m_representationType = RepresentationType.Binary;
		private RepresentationTypeOption m_encodingOption;
		private StructureType m_structureType;
		private TransferMode m_transferMode;
	}
}
