/*
 * Chooses what happens when a destination file already exists: prompt, always skip, always
 * overwrite, or overwrite older files only.
 */
namespace Xceed.Zip.Sfx
{
  public enum ExistingFileBehavior
  {
    Prompt,
    SkipAlways,
    OverwriteAlways,
    OverwriteOlderOnly
  }
}
