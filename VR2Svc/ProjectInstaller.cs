using System.ComponentModel;
using System.Windows.Forms;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VR2Svc
{
  /// <summary>
  /// RunInstaller(true) lets the installer tool find this class and run it when the assembly is
  /// installed.
  /// </summary>
  [RunInstaller(true)]
	public class ProjectInstaller:System.Configuration.Install.Installer
	{
	#region Member Variables

		private System.ComponentModel.IContainer components;
    private ServiceProcessInstaller serviceProcessInstaller1;
    private ServiceInstaller serviceInstaller1;

    private ServiceInstaller serviceInstaller2;
    private ServiceInstaller serviceInstaller4;
    private ServiceInstaller serviceInstaller3;
    private ServiceInstaller serviceInstaller5;

	#endregion Member Variables


	#region  Class Constructors
	/// <summary>
	/// Only the process installer and the first service installer are added to Installers, so only
	/// those take part in install and uninstall.
	/// </summary>
	public ProjectInstaller()
	{
		// This call is required by the Windows.Forms Designer.
		InitializeComponent();
	}
	#endregion Class Constructors

	private void serviceProcessInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
	{

	}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on an explicit dispose, while the base call runs on
			// both paths.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      this.serviceProcessInstaller1 = new ServiceProcessInstaller();
      this.serviceInstaller1 = new ServiceInstaller();
      this.serviceInstaller2 = new ServiceInstaller();
      this.serviceInstaller3 = new ServiceInstaller();
      this.serviceInstaller4 = new ServiceInstaller();
      this.serviceInstaller5 = new ServiceInstaller();

		  // 
      // serviceProcessInstaller1
      // 
      this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
      this.serviceProcessInstaller1.Password = null;
      this.serviceProcessInstaller1.Username = null;
      this.serviceProcessInstaller1.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
      // 
      // serviceInstaller1
      // 
      this.serviceInstaller1.Description = "A passive recorder which can record VoIP calls on the network";
      this.serviceInstaller1.DisplayName = "PeltaRen Networks VoIP Recorder v2";
      this.serviceInstaller1.ServiceName = "PeltaRen Networks VoIP Recorder v2";
      // 
      // serviceInstaller2
      // 
      this.serviceInstaller2.Description = "Voice Recorder V2 For OptiLogix Boards";
      this.serviceInstaller2.DisplayName = "Voice Recorder v2 (OptiLogix)";
      this.serviceInstaller2.ServiceName = "Voice Recorder v2 (OptiLogix)";

      // 
      // serviceInstaller3
      // 
      this.serviceInstaller3.Description = "Dormetix-Syn";
      this.serviceInstaller3.DisplayName = "Dormetix-Syn";
      this.serviceInstaller3.ServiceName = "Dormetix-Syn";

      // 
      // serviceInstaller4
      // 
      this.serviceInstaller4.Description = "Voice Recorder V2 For SWIPPA";
      this.serviceInstaller4.DisplayName = "Voice Recorder v2 (SWIPPA)";
      this.serviceInstaller4.ServiceName = "Voice Recorder v2 (SWIPPA)";

      // 
      // serviceInstaller5
      // 
      this.serviceInstaller5.Description = "A passive recorder which can record VoIP calls on the network";
      this.serviceInstaller5.DisplayName = "Dormetix VoIP Recorder Service";
      this.serviceInstaller5.ServiceName = "Dormetix VoIP Recorder Service";


      // 
      // ProjectInstaller
      // 
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

    }
		#endregion
	}
}
