/*
 * Runs as a Windows service that periodically reads hardware sensors through OpenHardwareMonitor
 * and pushes selected readings to a front panel over a port-driven bus. OnStart reads the poll
 * period and disabled sensor groups from the registry, builds the I2CPanelBus, Panel and
 * I3MReportVisitor chain, opens the Computer and starts a one-shot timer. Each OnTimeout walks the
 * computer with the visitor and then rearms the timer, so polls never overlap. OnStop and
 * OnTimeout share a lock on the timer and the stopped flag, so once stopping has begun no poll
 * runs and the timer is not rearmed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using OpenHardwareMonitor.Hardware;

namespace FrontPanelService
{
    public class FrontPanelService : ServiceBase
    {
        /// <summary>
        /// Shared by OnStart, every poll and OnStop; polls walk its hardware only while holding the
        /// timer lock.
        /// </summary>
        private readonly Computer computer = new Computer();
        /// <summary>
        /// One-shot timer that OnTimeout rearms after each poll; it is also the lock object shared
        /// with OnStop.
        /// </summary>
        private readonly System.Timers.Timer timer = new System.Timers.Timer();

        private I3MReportVisitor reportVisitor;

        private IContainer components;

        /// <summary>
        /// Set under the timer lock by OnStop; a timeout that fires afterwards sees it and returns
        /// without polling or rearming.
        /// </summary>
        private bool stopped;

        /// <summary>
        /// Registry.GetValue returns null when this key is missing, so both settings below fall
        /// back to their defaults.
        /// </summary>
        private static readonly string registryPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Front Panel Service";
        public FrontPanelService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Logger.Log("Service start", EventLogEntryType.Information);
            // Defaults when the registry has no value: a one-second poll and no groups disabled.
            int pollingCycle = 1;
            string featureDisable = "";

            try
            {
                // The (int?) cast needs a DWORD value; any other registry type throws here, and
                // start fails through the catch below.
                pollingCycle = (int?)Registry.GetValue(registryPath, "PollCycle", pollingCycle) ?? pollingCycle;
                featureDisable = (string)Registry.GetValue(registryPath, "FeatureDisable", featureDisable) ?? featureDisable;
                // Matching is exact and case-sensitive with no trimming: "CPU,GPU" disables both,
                // "CPU, GPU" disables only CPU, and the empty default yields one empty entry that
                // disables nothing.
                string[] disabled = featureDisable.Split(',');

                // Constructing the bus opens the Ring0 driver, which every later panel register
                // access depends on.
                reportVisitor = new I3MReportVisitor(new Panel(new I2CPanelBus(0xEFA0)));
                
                computer.Open();
                computer.MainboardEnabled = true;
                computer.FanControllerEnabled = true;
                if (!disabled.Contains("CPU")) { computer.CPUEnabled = true; }
                if (!disabled.Contains("RAM")) { computer.RAMEnabled = true; }
                if (!disabled.Contains("GPU")) { computer.GPUEnabled = true; }
                if (!disabled.Contains("HDD")) { computer.HDDEnabled = true; }

                // PollCycle is in seconds, so 2 gives 2000 ms; a value of 0 or less makes the
                // Interval setter throw, which the catch logs and rethrows.
                timer.Interval = pollingCycle * 1000;
                // With auto-reset off, the next tick is scheduled only after a poll finishes, so a
                // slow poll stretches the period instead of overlapping the next one.
                timer.AutoReset = false;
                timer.Elapsed += OnTimeout;
                timer.Start();
            }
            catch (Exception e)
            {
                // Rethrowing after logging makes the start itself fail rather than leaving a
                // half-initialised service running.
                Logger.Log(e.Message, EventLogEntryType.Error);
                throw e;
            }

            Logger.Log(
                $"Service running. PollCycle={pollingCycle}, FeatureDisable={featureDisable}",
                EventLogEntryType.Information
                );
        }

        public void OnTimeout(Object sender, ElapsedEventArgs elapsedEventArg)
        {
            try
            {
                // OnStop takes the same lock, so no poll runs or restarts the timer after it.
                lock (timer)
                {
                    if (stopped)
                    {
                        return;
                    }
                    computer.Accept(reportVisitor);
                    // Rearming inside the lock means that once OnStop holds the lock, this poll
                    // cannot schedule another tick.
                    timer.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.Message, EventLogEntryType.Error);
                throw e;
            }
        }

        protected override void OnStop()
        {
            Logger.Log("Service stop", EventLogEntryType.Information);
            // Waits for any poll in progress to finish before marking the service stopped.
            lock (timer)
            {
                stopped = true;
                timer.Stop();
            }
            // Runs outside the lock; by now no poll is running and none can start, so no sensor
            // walk overlaps the close.
            computer.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "FrontPanelService";
        }
    }
}
