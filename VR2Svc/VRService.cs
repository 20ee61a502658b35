using System.ServiceProcess;
using System.IO;

namespace VR2Svc
{
  public class VRService : System.ServiceProcess.ServiceBase
  {
    private VR2.VR2Main vr2 = null;

    private System.ComponentModel.Container components = null;

    public VRService()
    {
      InitializeComponent();
    }

    protected override void OnStart(string[] args)
    {
      vr2 = new VR2.VR2Main();

      // Paths are built from the executable's folder, because a service's working directory cannot
      // be relied on.
      string strConfigFile = System.Windows.Forms.Application.StartupPath + @"\VR2Config.xml";
      // On first start the standard template is copied into place, and an existing VR2Config.xml
      // is never overwritten.
      if (!File.Exists(strConfigFile)) 
      {
        string strStdConfig = System.Windows.Forms.Application.StartupPath + @"\VR2Config-std.xml";
        if (!File.Exists(strStdConfig))
        {
          // With neither file present, start still succeeds but no recorder runs, and OnStop then
          // skips the stop.
          vr2 = null;
          return; 
        }
        File.Copy(strStdConfig, strConfigFile);
      }
      vr2.Start(System.Windows.Forms.Application.StartupPath + @"\VR2Config.xml");
    }

    protected override void OnStop()
    {
      if (vr2 != null)
      {
        vr2.Stop();
        vr2 = null;
      }
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

		private void InitializeComponent()
		{
      this.ServiceName = "PeltaRen Networks VoIP Recorder v2";

		}
	}
}
