/*
 * Entry point that sets up console encoding and a service context, hands a PribeFen service and
 * the ICmdLine command type to the context, then runs the context. When Run returns, the service
 * is closed; an exception escaping startup or Run is logged instead of rethrown. A process-wide
 * handler logs each nested exception as it descends the InnerException chain. It then reports the
 * innermost one as fatal and asks the context to exit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using EasyGame;

namespace BelnoLor
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceContext context = new ServiceContext();
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
           {
               Exception ex = (Exception)e.ExceptionObject;
               // Only the inner exceptions are logged here, one per level; the outermost exception
               // object itself is not printed by this handler.
               while (ex.InnerException != null)
               {
                   ex = ex.InnerException;
                   Log.Error("Error message: {0}\n\tCall Stack:{1}", ex.Message, ex.StackTrace);
               }
               Log.Fatal("UnhandledException. Error message: {0}\n\tCall Stack:{1}\n\n", ex.Message, ex.StackTrace);
               context.Exit();
           };

            try
            {
                // UTF-8 in both directions lets non-ASCII text, such as Chinese player or channel
                // names, pass through the console intact.
                Console.InputEncoding = Encoding.UTF8;
                Console.OutputEncoding = Encoding.UTF8;
                System.Threading.Thread.CurrentThread.Name = "Main";
                PribeFen service = new PribeFen();
                // Registration must happen before Run, since the context is started with the
                // service already attached.
                context.LaunchCmdline(typeof(ICmdLine), service);
                context.Run();
                Log.Info("service exit");
                service.Close();
            }
            catch (Exception e)
            {
                Log.Error("service failed. error:{0}\ncall stack:{1}", e.Message, e.StackTrace);
            }
        }
    }

    /// <summary>
    /// Declares the operations passed by type to LaunchCmdline alongside the service instance.
    /// </summary>
    interface ICmdLine
    {
        void Load(string path);

        Task ConnectServiceManager(string uri, int port, string sessionId);

        Task Launch(string connection);

        void SaveConstant();

        Task SendMail(int sid, int pid, string items);

        Task test();
    }
}
