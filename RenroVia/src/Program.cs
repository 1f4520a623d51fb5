using System.ServiceProcess;

namespace RenroVia
{
    static class Program
    {
        /// <summary>
        /// Runs the ExchangeMWI service
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ExchangeMWI() });
        }
    }
}
