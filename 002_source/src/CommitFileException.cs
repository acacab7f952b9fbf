/*
 * A plain exception type; the spanned commit loop catches it for each part and carries on.
 */
namespace Xceed.Utils.Storage {

	using System;

	internal class CommitFileException : Exception {
		public CommitFileException( string message ) : base( message ) {
		}

		public CommitFileException( string message, Exception innerException ) : base( message, innerException ) {
		}
	}
}
