// A namespace that a file of this part names in its using lines and that holds no type of its.
namespace Xceed.Utils.Debug
{
}
