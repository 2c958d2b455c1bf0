/*
 * Integration tests of cancellation. Notes are registered at the test web service through the
 * client, then marked CAN in QueryDadosNfe. The service that Executa runs must then cancel them
 * there and move STATUS_TRANSACAO to PEND_ELTALIO. When the web service does not hold or refuses a
 * note, the row must stay PEND_LORMERO. Results are read back through the client and the lines the
 * web service printed.
 */
using System;
using System.Linq;
using Xunit;

namespace midaTra.Tests
{
	public class CancelamentoTests : Ambiente
	{
		/// <summary>
		/// Registers the note directly, as if sent on an earlier run, so the service's only work is
		/// the cancellation.
		/// </summary>
		void NotaEnviadaParaCancelar(int numero, int empresa = 1)
		{
			ws.IncluirNotaFiscalEletronicaNaoAssinada(empresa, NotaXml(1, numero), "");
			InsereNota(1, numero, statusNf: "CAN");
		}

		[Fact]
		public void CancelaAsNotasEnviadasQueOErpMarcou()
		{
			foreach (int numero in new[] { 1101, 1102 })
			{
				InsereNota(1, numero);
				InsereItem(1, numero, 1, "00,50,01,01", null);
			}
			Executa(() => Status(1101) == "PEND_ELTALIO" && Status(1102) == "PEND_ELTALIO");
			// After the first run sent both notes, this turns every row into cancellation work for
			// the second run.
			Sql("UPDATE PUB.QueryDadosNfe SET STATUS_NF = 'CAN', STATUS_TRANSACAO = 'PEND_LORMERO'");

			Executa(() => Status(1101) == "PEND_ELTALIO" && Status(1102) == "PEND_ELTALIO");

			foreach (int numero in new[] { 1101, 1102 })
			{
				Assert.Equal("PEND_ELTALIO", Status(numero));
				// The test web service answers status|reason|key|protocol, so field 2 is the
				// note's key.
				string chave = ws.RetornoSituacaoNF(1, numero, false, 1).Split('|')[2];
				Assert.Equal(101, ws.ConsultaNFeSefaz(chave, 1, 1));
			}
		}

		[Fact]
		public void AssinaOCancelamentoComAChaveEOProtocoloDaNota()
		{
			Assina();
			NotaEnviadaParaCancelar(1201);
			string chave = Chave(NotaXml(1, 1201));

			Executa(() => Status(1201) == "PEND_ELTALIO");

			Assert.Equal(101, ws.ConsultaNFeSefaz(chave, 1, 1));
			// The signed request must carry the key and the protocol the note got on inclusion,
			// whose numbers begin with 135.
			Assert.Contains(Stub(), l => l.StartsWith("CancelarNotaFiscalEletronicaAssinada 1|1|1201 chNFe=" + chave + " nProt=135") && l.EndsWith("cancelada=True"));
		}

		[Fact]
		public void NotaQueOWebServiceNaoTemOuRecusaFicaPendente()
		{
			InsereNota(1, 1301, statusNf: "CAN");
			// Note 1301 was never registered, so its cancellation fails, the failure is logged and
			// the row stays PEND_LORMERO.
			Executa(() => Logou("Falha no serviço registrando cancelamento NF: 1301"));
			Assert.Equal("PEND_LORMERO", Status(1301));

			Assina();
			NotaEnviadaParaCancelar(1300);
			NotaEnviadaParaCancelar(1302);
			// Cancelling 1302 beforehand leaves it no longer authorized, so the signed
			// cancellation the service sends is answered false and the row stays PEND_LORMERO.
			ws.CancelarNotaFiscalEletronicaNaoAssinada(1, 1302, "Ja cancelada", 1, 1);
			Executa(() => Status(1300) == "PEND_ELTALIO" && Logou("Falha no serviço assinando Cancelamento da NF eltrônica") && Stub().Any(l => l.StartsWith("CancelarNotaFiscalEletronicaAssinada 1|1|1302")));

			Assert.Equal("PEND_ELTALIO", Status(1300));
			Assert.Equal("PEND_LORMERO", Status(1301));
			Assert.Contains(Stub(), l => l.StartsWith("CancelarNotaFiscalEletronicaAssinada 1|1|1302") && l.EndsWith("cancelada=False"));
			Assert.Equal("PEND_LORMERO", Status(1302));
		}

		[Fact]
		public void ParadaEsperaOCancelamentoEmAndamento()
		{
			// SLEEP(2) keeps the cancellation query running, so the predicate sees it in
			// PROCESSLIST and Stop is called mid-pass; the assertion shows Stop waits for that
			// pass to finish.
			Define("ConsultaCancelamento", "SELECT SERIE, NUMERO_NOTA, JUSTIFICATIVA, SLEEP(2) AS ESPERA FROM PUB.QueryDadosNfe WHERE STATUS_TRANSACAO = 'PEND_LORMERO' AND STATUS_NF = 'CAN'");
			NotaEnviadaParaCancelar(1501);

			Executa(() => Convert.ToInt64(Consulta("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE INFO LIKE 'SELECT SERIE, NUMERO_NOTA, JUSTIFICATIVA, SLEEP%'")) > 0);

			Assert.Equal("PEND_ELTALIO", Status(1501));
		}

		[Fact]
		public void Empresa10007MarcaDadosCancelamento()
		{
			Define("CodigoEmpresa", "10007");
			// With CodigoEmpresa 10007 the service also writes RETORNONF and SITUACAONF on the
			// DADOSCANCELAMENTO row with the note's number.
			Sql("INSERT INTO PUB.DADOSCANCELAMENTO (NUMERONF) VALUES (1401)");
			NotaEnviadaParaCancelar(1401, 10007);

			Executa(() => "OK".Equals(Consulta("SELECT RETORNONF FROM PUB.DADOSCANCELAMENTO WHERE NUMERONF = 1401")));

			Assert.Equal("PEND_CLIENTE", Consulta("SELECT SITUACAONF FROM PUB.DADOSCANCELAMENTO WHERE NUMERONF = 1401"));
			Assert.Equal(101, ws.ConsultaNFeSefaz(Chave(NotaXml(1, 1401)), 1, 10007));
		}
	}
}
