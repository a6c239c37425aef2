// Example host: does what Windows Installer does for the TCMS_Client.Custom custom action, and no
// more. It hands the name=value arguments to Context.Parameters, then calls Install, or Uninstall
// when the first argument is /u.
using System;
using System.Collections;
using System.Configuration.Install;

namespace TCMS_Client.Example
{
    public static class Setup
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Length > 0 && args[0] == "/u";
            Custom custom = new Custom();
            custom.Context = new InstallContext();
            foreach (string arg in args)
            {
                int split = arg.IndexOf('=');
                if (split > 0)
                {
                    custom.Context.Parameters[arg.Substring(0, split)] = arg.Substring(split + 1);
                }
            }
            try
            {
                if (uninstall)
                {
                    custom.Uninstall(new Hashtable());
                }
                else
                {
                    custom.Install(new Hashtable());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
