/*
 * Looks up text in an embedded resource set and returns the key itself when the set can't be
 * created or the lookup throws.
 */
using System.Resources;
using System.Reflection;

namespace Studio.ADOServer
{
	public class StResourceMgr
	{
		private StResourceMgr()
		{
		}


		private static ResourceManager m_ResMan = null;
		private static bool m_loadResource = true;

    public static string GetString(string str)
    {
      if (m_ResMan == null && m_loadResource == true)
      {
        // Cleared before the attempt, so a failing constructor is tried only once.
        m_loadResource = false;
        try 
        {
          m_ResMan = new ResourceManager("Studio.ADOServer.StResourceMgrCE",System.Reflection.Assembly.GetExecutingAssembly());
        }
        catch
        {
        }
      }
      try
      {
        if (m_ResMan != null)
          return m_ResMan.GetString(str);
        else
          return str;
      }
      catch
      {
        return str;
      }
		}
	}
}
