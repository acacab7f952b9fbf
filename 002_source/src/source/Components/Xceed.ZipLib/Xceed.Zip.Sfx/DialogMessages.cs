/*
 * Lists the messages a self-extractor dialog can show, from the introduction and license through
 * the destination folder, password and disk prompts, and the abort, folder-creation and overwrite
 * questions, to progress and the final success or error.
 */
namespace Xceed.Zip.Sfx
{
  public enum DialogMessages
  {
    Success,
    Error,
    ErrorCreatingFolder,
    Introduction,
    License,
    DestinationFolder,
    Password,
    InsertLastDisk,
    InsertDisk,
    AbortUnzip,
    CreateFolder,
    Overwrite,
    Progress
  }
}
