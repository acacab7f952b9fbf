namespace Xceed.Compression.PPMd
{
  /// <summary>
  /// What the PPMd model does when its memory is exhausted. The value is stored in the
  /// PPMd header of a zip item (bits 12 to 15).
  /// </summary>
  public enum ModelRestorationMethod : byte
  {
    /// <summary>The model is restarted from scratch.</summary>
    Restart = 0,
    /// <summary>The least used contexts are cut off.</summary>
    CutOff = 1
  }
}
