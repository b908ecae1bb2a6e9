namespace Calranex.ACI.Opflex.HyperV.Agent
{
    internal class Program
    {
        private static void Main(string[] args)
        {

            Service service = Service.GetInstance(); 
            // Any argument, whatever its value, starts the service directly instead of under the
            // service control manager.
            if (args.Length>0)
            {
                service.Start();
            }
            else
            { 
                // Blocks while the service control manager runs the service.
                System.ServiceProcess.ServiceBase.Run(service);
            }
        }
    }
}
