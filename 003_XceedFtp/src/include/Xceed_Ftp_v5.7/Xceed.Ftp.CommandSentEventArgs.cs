/*
 * Carries the text of a sent command to event handlers; the constructor overwrites the
 * empty-string default, so a null argument yields a null Command.
 */
using System;

namespace Xceed.Ftp
{
  public class CommandSentEventArgs : EventArgs
  {
    internal CommandSentEventArgs( string command )
    {
      m_command = command;
    }

    public string Command
    {
      get
      {
        return m_command;
      }
    }

    private string m_command = string.Empty;
  }
}
