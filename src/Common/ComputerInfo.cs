using System;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Facts about the machine this process runs on.
    /// </summary>
    public static class ComputerInfo
    {
        public static int LogicalProcessors()
        {
            return Environment.ProcessorCount;
        }

        public static string ComputerName()
        {
            return Environment.MachineName;
        }
    }
}
