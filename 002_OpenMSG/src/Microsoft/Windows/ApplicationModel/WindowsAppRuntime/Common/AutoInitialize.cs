/*
 * A module initializer runs the Windows App SDK deployment check when the assembly loads, before
 * any app code.
 */
using System.Runtime.CompilerServices;

namespace  Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentManagerCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
