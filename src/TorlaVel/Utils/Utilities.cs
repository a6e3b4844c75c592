/*
 * Lists running processes that have a main window title and whose lowercased name contains
 * "hooktest", writing each match's name to the console and returning them in the order
 * Process.GetProcesses gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace TorlaVel
{
    public static class Utilities
    {
        public static List<Process> GetOpenApps()
        {            
            List<Process> openApps = new List<Process>();
            
            foreach (Process item in Process.GetProcesses())
            {
                if (!String.IsNullOrEmpty(item.MainWindowTitle) && item.ProcessName.ToLower().Contains("hooktest"))
                {
                    openApps.Add(item);
                    Console.WriteLine(item.ProcessName);
                }
            }

            return openApps;
        }
    }
}
