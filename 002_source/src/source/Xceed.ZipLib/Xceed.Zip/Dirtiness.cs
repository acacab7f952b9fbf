/*
 * Records whether something is Clean (0) or Dirty (1), stored as a ushort.
 */
namespace Xceed.Zip
{
	internal enum Dirtiness : ushort
	{
		Clean,
		Dirty,
    }
}
