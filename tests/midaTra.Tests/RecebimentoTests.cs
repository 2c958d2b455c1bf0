/*
 * Tests the service that loads NF-e XML files from an inbound folder. Each test gets its own pair
 * of temporary folders, points the configuration at them through Define, and writes XML files into
 * the inbound one. It then runs the service through Executa until a file-based or call-count
 * condition holds. Finally it checks which files moved or stayed, the calls recorded by Stub() and
 * the messages found by Logou.
 */
using System;
using System.IO;
using Xunit;

namespace midaTra.Tests
{
	public class RecebimentoTests : Ambiente
	{
		/// <summary>
		/// Both paths end in "/" so that tests can append a file name by plain concatenation.
		/// </summary>
		readonly string entrada, processado;

		public RecebimentoTests()
		{
			// xUnit builds a new class instance per test, and the Guid gives each one its own
			// folders, so files from one test never reach another.
			string pasta = Path.Combine(Path.GetTempPath(), "midatra-" + Guid.NewGuid());
			entrada = Directory.CreateDirectory(Path.Combine(pasta, "entrada")).FullName + "/";
			processado = Directory.CreateDirectory(Path.Combine(pasta, "processado")).FullName + "/";
			Define("UpLoad.Path", entrada);
			Define("UpLoad.Path.Processado", processado);
			Define("UpLoad.Sleep", "200");
			Define("CarregaNF", "false");
			Define("CarregaCancelamento", "false");
		}

		[Fact]
		public void CarregaAoIniciarAsNotasDaPastaEAsMove()
		{
			string nota = NotaXml(2, 2101);
			File.WriteAllText(entrada + "nota.xml", nota);

			// Execution stops once the file shows up in the processed folder. The next assertion
			// proves it was moved, not copied.
			Executa(() => File.Exists(processado + "nota.xml"));

			Assert.False(File.Exists(entrada + "nota.xml"));
			// The expected text stops at "protocolo=" because a bare NFe carries no protocol.
			// Compare the nfeProc test, which expects 135999.
			Assert.Contains("CarregaNFEntrada empresa=1 chave=" + Chave(nota) + " cnpj=11222333000181 protocolo=", Stub());
			Assert.Contains("CarregaPrePedido empresa=1 chave=" + Chave(nota) + " itens=A1 x 3;", Stub());
		}

		[Fact]
		public void CarregaANotaQueChegaComOServicoRodando()
		{
			string nota = NotaXml(2, 2201);

			// The second lambda writes the file from inside Executa, so the note arrives after the
			// run has begun.
			Executa(() => File.Exists(processado + "chegou.xml"), () => File.WriteAllText(entrada + "chegou.xml", nota));

			Assert.False(File.Exists(entrada + "chegou.xml"));
			Assert.Contains("CarregaNFEntrada empresa=1 chave=" + Chave(nota) + " cnpj=11222333000181 protocolo=", Stub());
			Assert.Contains("CarregaPrePedido empresa=1 chave=" + Chave(nota) + " itens=A1 x 3;", Stub());
		}

		[Fact]
		public void ValidaNaSefazAntesDeCarregar()
		{
			Define("ValidaEntrada", "true");
			// Only 2301 and 2302 are registered with ws, and 2302 is then cancelled. 2303 stays
			// unknown, which the log check expects to come back as code 217.
			string autorizada = NotaXml(2, 2301), cancelada = NotaXml(2, 2302), desconhecida = NotaXml(2, 2303);
			ws.IncluirNotaFiscalEletronicaNaoAssinada(2, autorizada, "");
			ws.IncluirNotaFiscalEletronicaNaoAssinada(2, cancelada, "");
			ws.CancelarNotaFiscalEletronicaNaoAssinada(2, 2302, "Erro", 1, 2);
			File.WriteAllText(entrada + "autorizada.xml", autorizada);
			File.WriteAllText(entrada + "cancelada.xml", cancelada);
			File.WriteAllText(entrada + "desconhecida.xml", desconhecida);

			// Only the authorized note is awaited. The cancelled and unknown ones must stay in the
			// inbound folder.
			Executa(() => File.Exists(processado + "autorizada.xml"));

			Assert.True(File.Exists(entrada + "cancelada.xml"));
			Assert.True(File.Exists(entrada + "desconhecida.xml"));
			Assert.True(Logou(Chave(cancelada) + " está CANCELADO na Sefaz"));
			Assert.True(Logou(Chave(desconhecida) + " não validado na Sefaz. Código retornado: 217."));
		}

		[Fact]
		public void NotaComProtocoloECarregadaComAResposta()
		{
			string nota = NotaXml(2, 2401);
			// A note wrapped in nfeProc with a protNFe must be loaded through the Resposta call,
			// carrying nProt 135999 as its protocol.
			File.WriteAllText(entrada + "proc.xml", "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"2.00\">" + nota
				+ "<protNFe versao=\"2.00\"><infProt><chNFe>" + Chave(nota) + "</chNFe><nProt>135999</nProt></infProt></protNFe></nfeProc>");

			Executa(() => File.Exists(processado + "proc.xml"));

			Assert.Contains("CarregaNFEntradaResposta empresa=1 chave=" + Chave(nota) + " cnpj=11222333000181 protocolo=135999", Stub());
		}

		[Fact]
		public void ArquivoQueNaoENFeELogadoEFicaNaPasta()
		{
			File.WriteAllText(entrada + "a-pedido.xml", "<pedido><numero>1</numero></pedido>");
			File.WriteAllText(entrada + "b-texto.xml", "isto nao e xml");
			File.WriteAllText(entrada + "c-nota.xml", NotaXml(2, 2501));

			Executa(() => File.Exists(processado + "c-nota.xml"));

			foreach (string arquivo in new[] { "a-pedido.xml", "b-texto.xml" })
			{
				Assert.True(File.Exists(entrada + arquivo));
				// Each file that is not NF-e stays in place and gets its own failure message,
				// which includes the full path.
				Assert.True(Logou("Falha no serviço ao INICIAR. Carregando de NF eletrônica com NF de entrada. Arquivo: " + entrada + arquivo));
			}
		}

		[Fact]
		public void ExcluiEmVezDeMoverQuandoConfigurado()
		{
			Define("UpLoad.Exclui", "true");
			File.WriteAllText(entrada + "antes.xml", NotaXml(2, 2601));

			// The count of 4 matches two notes each producing the CarregaNFEntrada and
			// CarregaPrePedido entries seen in the other tests.
			Executa(() => Stub().Length == 4, () => File.WriteAllText(entrada + "depois.xml", NotaXml(2, 2602)));

			// Both folders being empty shows that UpLoad.Exclui deletes processed files instead of
			// moving them.
			Assert.Empty(Directory.GetFiles(entrada));
			Assert.Empty(Directory.GetFiles(processado));
			Assert.Contains("CarregaNFEntrada empresa=1 chave=" + Chave(NotaXml(2, 2602)) + " cnpj=11222333000181 protocolo=", Stub());
		}
	}
}
