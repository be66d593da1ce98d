using System.Runtime.CompilerServices;
using System.ServiceProcess;

[assembly: InternalsVisibleTo("GalneFen.Tests")]

namespace GarteDex
{
    static class Program
    {
        /// <summary>
        /// Runs the helper as the Windows service GalneFenHelper.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new GalneFenHelper());
        }
    }
}
