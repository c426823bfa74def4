using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using System.IO;

namespace ProcessControllerBlock
{
    /// <summary>
    /// Shared with the monitoring thread: Stop writes IsServiceStop and the loop reads it.
    /// </summary>
    public class ProcessControllerParameterT
    {
        #region - Fields -
        private int durationField;
        private bool isServiceStopField;
        private string configurationPathField;
        #endregion

        #region - Properties -
        public int Duration
        {
            get { return durationField; }
            set { durationField = value; }
        }

        public bool IsServiceStop
        {
            get { return isServiceStopField; }
            set { isServiceStopField = value; }
        }

        public string ConfigurationPath
        {
            get { return configurationPathField; }
            set { configurationPathField = value; }
        }
        #endregion            
    }

    public class ProcessController
    {
        private ProcessControllerParameterT parameter;
        private FileSystemWatcher configWatcher;
        private ProcessConfigurationT controllerSettings;

        public ProcessController(ProcessControllerParameterT parameter)
        {
            this.parameter = parameter;

            // The watcher fires for any *.config file in the folder, not just the settings file;
            // each event only triggers a harmless reload.
            this.configWatcher = new FileSystemWatcher(parameter.ConfigurationPath, "*.config");
            this.configWatcher.IncludeSubdirectories = false;
            this.configWatcher.Changed += new FileSystemEventHandler(this.configWatcher_Changed);
            this.configWatcher.Created += new FileSystemEventHandler(this.configWatcher_Changed);
            this.configWatcher.Renamed += new RenamedEventHandler(this.configWatcher_Changed);
            // A delete also reloads, which yields null settings and stops all killing.
            this.configWatcher.Deleted += new FileSystemEventHandler(this.configWatcher_Changed);
            this.configWatcher.EnableRaisingEvents = true;

            // Loaded after the watcher is enabled so a change made during startup still triggers a
            // reload. An invalid file here throws out of the constructor.
            try
            {
                this.controllerSettings = this.LoadConfiguration(this.parameter);
            }
            catch (Exception)
            {
                // no watcher is left raising events for a controller that was never made
                this.configWatcher.Dispose();
                throw;
            }
        }

        private void configWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // queue updated the configuration context           
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.RefreshConfiguration));
        }

        private void RefreshConfiguration(object state)
        {
            // Change events arrive before the writer has finished and often several per save;
            // waiting a second lets the file settle before it is read again.
            Thread.Sleep(1000);

            try
            {                
                this.controllerSettings = this.LoadConfiguration(this.parameter);
            }
            catch (IOException)
            {
                // delay for other process to stop access the configuration.
                // We will try to update it again when another file modified event trigger.
            }
            catch (InvalidOperationException)
            {
                // a partly written or malformed file keeps the last settings until the next change.
            }
        }

        public void Start()
        {
            // run the task in thread pool
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.MonitoringLoop));
        }

        public void Stop()
        {
            // yea, stop monitoring loop
            this.parameter.IsServiceStop = true;
        }

        private void MonitoringLoop(object param)
        {
            // The first check runs immediately instead of waiting a full Duration.
            this.CheckProcess();

            int i = 0;
            // Duration counts one-second ticks between checks, e.g. Duration = 30 checks about
            // every 30 seconds; zero or less checks every second. Stop takes effect within one
            // tick.
            while (!parameter.IsServiceStop)
            {
                Thread.Sleep(1000);
                i++;
                if (i >= parameter.Duration)
                {
                    i = 0;
                    this.CheckProcess();
                }
            }
        }

        private ProcessConfigurationT LoadConfiguration(ProcessControllerParameterT parameter)
        {
            // Lock the configuration context
            lock (this.configWatcher)
            {
                // The file name comes from the type name, so the file must be
                // ProcessConfigurationT.config in ConfigurationPath.
                string configPathAndName = Path.Combine(parameter.ConfigurationPath, typeof(ProcessConfigurationT).Name);
                configPathAndName = Path.ChangeExtension(configPathAndName, ".config");
                if (!File.Exists(configPathAndName))
                {
                    // there is no configuration
                    return null;
                }
                
                XmlSerializer serializer = new XmlSerializer(typeof(ProcessConfigurationT));
                using (StreamReader reader = new StreamReader(configPathAndName))
                {
                    ProcessConfigurationT configuration = serializer.Deserialize(reader) as ProcessConfigurationT;

                    if (configuration != null)
                    {
                        // there is configuration, prepare it.
                        configuration.Prepare();
                    }

                    return configuration;
                }
            }
        }

        private void CheckProcess()
        {
            // Holds the same lock as LoadConfiguration, so a check never interleaves with a reload
            // on a thread-pool thread.
            lock (this.configWatcher)
            {
                // A missing file or an empty deserialization leaves the settings null, which
                // disables checking until a valid file appears.
                if (this.controllerSettings == null)
                {
                    // no configuration
                    return;
                }

                // enumerate all the TimeLimit in configuration
                ProcessTimeLimitT[] limitArray = this.controllerSettings.TimeLimits;
                for (int i = 0; i < limitArray.Length; i++)
                {
                    ProcessTimeLimitT limit = limitArray[i];
                    if (limit == null)
                    {
                        continue;
                    }

                    // enumerate all the related process in the system
                    Process[] processArray = Process.GetProcessesByName(limit.ProcessName);
                    for (int j = 0; j < processArray.Length; j++)
                    {
                        Process process = processArray[j];
                        // the allowed running time
                        TimeSpan runningTime = new TimeSpan(0, 0, limit.Time);

                        try
                        {
                            // StartTime is local time, so the comparison uses DateTime.Now rather
                            // than UtcNow. Reading StartTime or killing can raise Win32Exception
                            // for processes this account cannot open, or InvalidOperationException
                            // for ones that already exited; those are skipped.
                            if ((DateTime.Now - process.StartTime) > runningTime)
                            {
                                // If time lasts beyond the limit, throw attemp to kill it.
                            	// May cause any problem when the process we want to kill released the eminence resources, like network or others
                            	process.Kill();
                            }
                        }
                        catch (Win32Exception)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
            } 
        }
    }

    public class ProcessTimeLimitT
    {
        #region - Fields -
        private string processNameField;
        private int timeField;
        #endregion

        #region - Properties -
        public string ProcessName
        {
            get { return processNameField; }
            set { processNameField = value; }
        }

        public int Time
        {
            get { return timeField; }
            set { timeField = value; }
        }
        #endregion
    }

    public class ProcessConfigurationT
    {
        
        public ProcessTimeLimitT[] TimeLimits;
        public void Prepare()
        {
            // TimeLimits is null when the file has no limits element; that loads as no limits.
            if (this.TimeLimits == null)
            {
                this.TimeLimits = new ProcessTimeLimitT[0];
            }

            ProcessTimeLimitT[] limitArray = this.TimeLimits;
            for (int i = 0; i < limitArray.Length; i++)
            {
                ProcessTimeLimitT limit = limitArray[i];
                if (limit == null)
                {
                    continue;
                }

                // Process.GetProcessesByName matches names without the ".exe" extension, so
                // entries like "notepad.exe" are reduced to "notepad" here; a path prefix is
                // dropped as well.
                limit.ProcessName = Path.GetFileNameWithoutExtension(limit.ProcessName);
            }
        }
    }
}
