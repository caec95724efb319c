/*
 * Writes CSV trace lines to an ASCII file opened in append mode. SetFileName opens the writer and
 * writes a header row, Trace writes only while Enabled is true, and End closes the file. Lines are
 * flushed once every 51 writes, so up to 50 recent lines can wait in the buffer until the next
 * flush or End.
 */
using System;
using System.IO;
using System.Text;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
  public class StTracer
  {
    private static bool m_isEnabled;
    private static String m_fileName = null;
    private static StreamWriter m_writer = null;
    private static String m_locker = "";
    private static int m_counter = 0;

    public static void SetFileName(String fileName)
    {
      m_fileName = fileName;
      OpenFile();
      WriteToFile("Date/Time,Client ID,Connection ID,Message Type,Message,Detail");
    }

    private StTracer(String fileName)
    {
      SetFileName(fileName);
    }

    public static bool Enabled
    {
      set { m_isEnabled = value; }
      get { return m_isEnabled; }
    }

    public static void Trace(LogType type, long clientID, int connID, String message)
    {
      Trace(type, clientID, connID, message, "");
    }

    public static String NewLine
    {
      get { return "\r\n"; }
    }

    public static void Trace(LogType type, long clientID, int connID, String message, String detail)
    {
      if (m_isEnabled == false)
        return;

      // Newlines become spaces so each entry stays on one CSV row; message and detail must not be
      // null.
      WriteToFile(FormatTraceMessage(clientID,connID,type, message.Replace(NewLine," "), detail.Replace(NewLine," ")));
    }

    private static void WriteToFile(String messageToWrite)
    {
      lock (m_locker)
      {
        if (m_writer != null)
        {
          //Wait until you can lock the stream exclusively
          lock (m_writer)
          {
            //Write to the stream
            m_writer.WriteLine(messageToWrite);
            m_counter++;
            if (m_counter > 50)
            {
              m_writer.Flush();
              m_counter = 0;
            }
          }
        }
      }
    }

    private static String FormatTraceMessage(long clientID, int connID, LogType type, String message, String detail)
    {
      // For example, clientID 7 prints as 007 and connID 255 as 0xFF; double quotes become single
      // quotes so the quoted fields stay intact.
      return String.Format("{0:yyyy-MM-dd HH:mm:ss.fff},{1:000},0x{2:X},{3},\"{4}\",\"{5}\"",
        DateTime.Now, clientID, connID, type, message.Replace("\"", "'"), detail.Replace("\"", "'"));
    }

    private static void OpenFile()
    {
      if (m_writer == null)
      {
        m_writer = new StreamWriter(m_fileName, true, System.Text.Encoding.ASCII);
      }
    }
    internal static void End()
    {
      if (m_writer != null)
      {
        // Closing under the write lock keeps a concurrent WriteToFile from using the writer
        // mid-close.
        lock (m_locker)
        {
          try
          {
            m_writer.Close();
          }
          finally
          {
            m_writer = null;
          }
        }
      }
    }
  }
}
