/*
 * Lets callers supply the AES implementation; CreateAesAlgorithm returns a
 * System.Security.Cryptography SymmetricAlgorithm.
 */
using System.Security.Cryptography;

namespace Xceed.Zip
{
	public interface IAesAlgorithmManager
	{
		SymmetricAlgorithm CreateAesAlgorithm();
	}
}
