/*
 * Names the three text items of a self-extractor dialog: the progress bar, the title and the
 * current folder.
 */
namespace Xceed.Zip.Sfx
{
  public enum DialogStrings
  {
    ProgressBar,
    Title,
    CurrentFolder
  }
}
