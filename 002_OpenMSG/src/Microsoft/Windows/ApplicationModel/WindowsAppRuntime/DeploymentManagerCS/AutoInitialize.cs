/*
 * Initializes the Windows App SDK runtime through DeploymentManager with its error UI enabled, and
 * ends the process when the returned status is anything but Ok.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentManagerCS
{
    // Initialize/deploy the Windows App SDK runtime first thing in our app's process.
    internal class  AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            DeploymentInitializeOptions options = Options;
            DeploymentResult result = DeploymentManager.Initialize(options);
            if (result.Status != DeploymentStatus.Ok)
            {
                // The extended error's HResult becomes the process exit code.
                var hr = result.ExtendedError.HResult;
                Environment.Exit(hr);
                Environment.FailFast($"WindowsAppRuntime.DeploymentManager.Initialize error 0x{{hr:X}}");
            }
        }

        /// <summary>
        /// Each read builds a new options object, so changes to one instance don't affect later
        /// reads.
        /// </summary>
        internal static DeploymentInitializeOptions Options
        {
            get
            {
                // Show a UI on Initialize errors
                var options = new DeploymentInitializeOptions();

                options.OnErrorShowUI = true;
                return options;
            }
        }
    }
}
