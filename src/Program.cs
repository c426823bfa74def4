using System;
using System.Threading;

namespace ProcessControllerBlock
{
    public class Program
    {
        /// <summary>
        /// Arguments: [configurationFolder] [durationSeconds], by default the program's own folder and 30.
        /// </summary>
        public static void Main(string[] args)
        {
            ProcessControllerParameterT parameter = new ProcessControllerParameterT();
            parameter.ConfigurationPath = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
            parameter.Duration = args.Length > 1 ? int.Parse(args[1]) : 30;

            ProcessController controller = new ProcessController(parameter);
            controller.Start();

            // Ctrl+C is cancelled so that Main itself stops the controller and ends.
            ManualResetEvent stopEvent = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stopEvent.Set();
            };
            Console.WriteLine("Watching " + parameter.ConfigurationPath + " for ProcessConfigurationT.config; Ctrl+C stops.");
            stopEvent.WaitOne();

            controller.Stop();
        }
    }
}
