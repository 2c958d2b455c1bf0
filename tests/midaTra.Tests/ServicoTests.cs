/*
 * Checks that NFeService starts and stops with the project settings, logging its two success
 * messages and no OnStart or OnStop failure. Also checks that the project installer registers a
 * service under the same ServiceName.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace midaTra.Tests
{
	public class ServicoTests : Ambiente
	{
		[Fact]
		public void IniciaEParaComAsConfiguracoesDoProjeto()
		{
			NFeService servico = new NFeService();
			// Start is called with null arguments, as the service gets them when started without
			// parameters.
			servico.Start(null);
			servico.Stop();

			Assert.Contains(Log(), e => e.Message == "Serviço de integração de NF eletrônica iniciado com sucesso.");
			Assert.Contains(Log(), e => e.Message == "Serviço de integração de NF eletrônica parado com sucesso.");
			Assert.DoesNotContain(Log(), e => e.Message.StartsWith("Falha no serviço - OnStart") || e.Message.StartsWith("Falha no serviço - OnStop"));
		}

		[Fact]
		public void InstaladorRegistraOMesmoServico()
		{
			// Single() fails the test if the installer holds no ServiceInstaller or more than one.
			ServiceInstaller instalador = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

			Assert.Equal(new NFeService().ServiceName, instalador.ServiceName);
		}
	}
}
