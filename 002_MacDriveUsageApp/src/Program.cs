/*
 * Entry point that collects anonymous usage data for one action. The first argument names the
 * action. OS and product details go into a shared dictionary, and an anonymous ID is created once
 * and saved in user settings. Only a "mountVolume" action followed by a volume path adds volume
 * details and posts the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsInstaller;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Management;
using MacDrive.UsageApp.PropertyProviders;

namespace MacDrive.UsageApp
{
    class Program
    {
        static void Main(string[] rawArgs)
        {
            Trace.TraceInformation(string.Format("Arguments: {0}", string.Join(" ", rawArgs)));

            var args = new ArgsEnumerator(rawArgs);
            // With no arguments, nothing is collected or sent.
            if (!args.MoveNext())
                return;

            string action = args.Current;

            var properties = new Dictionary<string, object>();

            properties["usageVersion"] = 3; //Increment version when collected data changes.

            OSProperties.Add(properties);
            ProductProperties.Add(properties);

            // The generated ID persists in user settings, so later runs report the same ID.
            if (string.IsNullOrEmpty(Properties.Settings.Default.AnonymousID))
            {
                Properties.Settings.Default.AnonymousID = Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
            }
            properties["anonymousID"] = Properties.Settings.Default.AnonymousID;

            // For example, "mountVolume E:\" reads "E:\" as the volume path. Any other action, or
            // "mountVolume" without a path, collects data but logs nothing.
            if (action == "mountVolume" && args.MoveNext())
            {
                VolumeProperties.Add(args.Current, properties);
                Usage.Log(action, properties);
            }

            Trace.Flush();
        }
    }

}
