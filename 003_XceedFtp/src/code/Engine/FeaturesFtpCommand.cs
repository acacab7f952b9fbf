/*
 * Sends FEAT and keeps the feature lines from the multi-line reply; ExtractFeatureInfo then looks
 * up one feature by name in such a list and returns its parameters.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class FeaturesFtpCommand : FtpCommand
  {
    //*******************************************************************
    private StringList m_lines = new StringList();

    //*******************************************************************
    public FeaturesFtpCommand()
    {
    }

    //*******************************************************************
    protected FeaturesFtpCommand(FeaturesFtpCommand template) :
      base(template)
    {
    }

    //*******************************************************************
    //*******************************************************************
    public StringList Lines
    {
      get
      {
        return m_lines;
      }
    }

    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new FeaturesFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      return "FEAT";
    }

    //*******************************************************************
    protected override void ProcessSuccessReply(FtpCommandChannel commandChannel, FtpReply reply)
    {
      if (reply.Lines.Count <= 1)
        return;

      for (int i = 1; i < reply.Lines.Count - 1; i++)
      {
        m_lines.Add(reply.Lines[i]);
      }
    }

    //*******************************************************************
    internal static string ExtractFeatureInfo(StringList features, string featureName)
    {
      if (featureName == null || featureName.Length == 0)
      {
        return null;
      }

      string s = null;
      foreach (string feature in features)
      {
        if (feature != null)
        {
          // ' REST STREAM' trims to 'REST STREAM', its type 'REST' matches 'rest' ignoring case
          // and 'STREAM' is returned; for ' MDTM' there is no space, firstSpace is -1 and
          // Substring(0) returns 'MDTM' itself.
          string trimedFeature = feature.TrimStart(new char[] { ' ' });

          int firstSpace = trimedFeature.IndexOf(' ');
          string featureType = (firstSpace != -1) ? trimedFeature.Substring(0, firstSpace) : trimedFeature;

          if (string.Equals(featureType, featureName, StringComparison.InvariantCultureIgnoreCase))
          {
            s = trimedFeature.Substring(firstSpace + 1);
            break;
          }
        }
      }
      // Null when the name is null, empty or not found; the first matching line wins.
      return s;
    }
  }
}
