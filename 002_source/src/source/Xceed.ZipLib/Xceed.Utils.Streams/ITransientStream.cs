/*
 * Marks a stream with a settable Transient flag; ISpannedStream inherits this contract.
 */
namespace Xceed.Utils.Streams
{
	internal interface ITransientStream
	{
		bool Transient{ get; set; }
	}
}
