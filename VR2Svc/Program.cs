using System.ServiceProcess;

namespace VR2Svc
{
  internal static class Program
  {
    /// <summary>
    /// Run blocks, handing this single service to the Service Control Manager until it stops.
    /// </summary>
    static void Main()
    {
      ServiceBase[] ServicesToRun;

      ServicesToRun = new ServiceBase[] {  new VRService()};
      ServiceBase.Run(ServicesToRun);
    }
  }
}
