// Namespaces that files of this part name in their using lines and that hold no type of theirs.
namespace Xceed.FileSystem.Util
{
}

namespace Xceed.Utils.Diagnostics
{
}
