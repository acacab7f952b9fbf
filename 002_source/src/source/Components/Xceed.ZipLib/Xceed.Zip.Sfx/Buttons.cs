/*
 * Names the buttons a self-extractor dialog can show, from Ok and Cancel through Skip, Yes and No
 * and the overwrite choices to Agree and Refuse.
 */
namespace Xceed.Zip.Sfx
{
  public enum Buttons
  {
    Ok,
    Cancel,
    Abort,
    Skip,
    AlwaysSkip,
    Yes,
    No,
    OverwriteAll,
    OverwriteNone,
    Continue,
    Exit,
    Agree,
    Refuse
  }
}
