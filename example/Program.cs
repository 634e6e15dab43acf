/*
 * Example host of the PnP driver plug-ins: does the loading service's part. It subscribes the
 * monitor to a message source, then reads commands from standard input, one a line:
 *   detected <DeviceID> / removed <DeviceID>  a device event, with that Win32_PnPEntity from WMI
 *   timetriggered                             a snapshot refresh
 *   collect                                   an inventory collection by the provider
 *   cancel                                    the monitor's task is cancelled
 * The end of input completes the source. Collected records go to standard output, the log to
 * standard error.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Example
{
    public static class Program
    {
        private static void Main()
        {
            var appender = new ConsoleAppender { Layout = new PatternLayout("%level %logger - %message%newline"), Target = ConsoleAppender.ConsoleError };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);

            var source = new MonitorSource();
            var monitor = new PnPDriverMonitor();
            monitor.Subscribe(source);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "detected":
                    case "removed":
                        var device = FindDevice(words.ElementAtOrDefault(1)?.Trim());
                        if (device == null)
                            Console.WriteLine($"Unknown device: {line}");
                        else
                            source.Publish(new PnPEntityModel { Message = device, EventType = words[0], EventTime = DateTime.Now });
                        break;
                    case "timetriggered":
                        source.Publish(new PnPEntityModel { EventType = "timetriggered", EventTime = DateTime.Now });
                        break;
                    case "collect":
                        new PnPDriverProvider().CollectNewDataClasses(new ProviderStateFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PnPDriver.state.json")), new ConsoleCollector());
                        break;
                    case "cancel":
                        monitor.DeleteSnapshotOnTaskCancel();
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {line}");
                        break;
                }
            }
            source.Complete();
        }

        public static ManagementBaseObject FindDevice(string deviceId)
        {
            return new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity").Get().Cast<ManagementBaseObject>()
                .FirstOrDefault(device => string.Equals(device["DeviceID"]?.ToString(), deviceId, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Prints each collected record: its data class key, then its JSON.
    /// </summary>
    internal class ConsoleCollector : IDataClassCollector
    {
        public void Collect(DataClass dataClass)
        {
            Console.WriteLine($"{dataClass.GetType().GetCustomAttribute<DataClassKeyAttribute>().Key} {JsonConvert.SerializeObject(dataClass)}");
        }
    }

    /// <summary>
    /// The monitor messages of this host, handed to the one subscriber.
    /// </summary>
    public class MonitorSource : IObservable<MonitorModel>, IDisposable
    {
        private IObserver<MonitorModel> _observer;

        public IDisposable Subscribe(IObserver<MonitorModel> observer)
        {
            _observer = observer;
            return this;
        }

        public void Dispose() => _observer = null;
        public void Publish(MonitorModel message) => _observer?.OnNext(message);
        public void Complete() => _observer?.OnCompleted();
    }
}
