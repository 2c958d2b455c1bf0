using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace midaTra
{
  /// <summary>
  /// Picked up by installutil to register the service as "lormeRoNFe".
  /// </summary>
  [RunInstallerAttribute(true)]
  public class ProjectInstaller : System.Configuration.Install.Installer
  {
    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
    private System.ServiceProcess.ServiceInstaller serviceInstaller1;

    protected override void Dispose(bool disposing)
    {
      if(disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
      this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
      // 
      // serviceProcessInstaller1
      // 
      this.serviceProcessInstaller1.Password = null;
      this.serviceProcessInstaller1.Username = null;
      // 
      // serviceInstaller1
      // 
      this.serviceInstaller1.Description = "Serviço de envio de Nota Fiscal Eletrônica";
      this.serviceInstaller1.DisplayName = "lormeRo NFe";
      this.serviceInstaller1.ServiceName = "lormeRoNFe";
      // 
      // ProjectInstaller
      // 
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

    }

    #region Códigos gerados pelo Designer de Componentes

    //Requerido pelo Designer
    private System.ComponentModel.IContainer components = null;

    #endregion

		public ProjectInstaller()
			: base()
		{
			InitializeComponent();

		}
  }
}
