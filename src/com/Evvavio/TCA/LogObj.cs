/*
 * Gives one shared logger, created on the first getReference call, that passes a message to
 * WriteLog when its level is at most LogLevel.
 */
namespace com.Evvavio.TCA
{
   internal class LogObj
   {    

      private static LogObj reference = null;
      private System.Diagnostics.EventLog  l;
      private int    logLevel;
      private string source= "TCAProxy";

      private LogObj()
      {
      }

      static public LogObj getReference()
      {
         if ( reference == null)
            reference = new LogObj();

         return reference;
      }

      /// <summary>
      /// Uses level 1, so while LogLevel stays at its default of zero these messages are filtered
      /// out.
      /// </summary>
      public void log(string s)
      {log(1,s);}

      public void log(int level,string s)
      {
         if (level <= logLevel)
            WriteLog(s);
      }

      public int LogLevel
      {
         get{return logLevel;}
         set{logLevel = value;}
      }
      private void  WriteLog(string s)
      {

      }
   }
}
