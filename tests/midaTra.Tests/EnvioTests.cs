/*
 * Integration tests of sending notes. Rows inserted into QueryDadosNfe and ItensNfe are picked up
 * by the service that Executa runs, built into NF-e XML, registered at the test web service and
 * marked PEND_ELTALIO. The XML that was sent is fetched back with ConsultaSerieNFe and checked by
 * XPath under the nfe prefix. The web service's printed lines and the event log show what was
 * called and what failed. Each test changes settings through Define before starting the service.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace midaTra.Tests
{
	public class EnvioTests : Ambiente
	{
		static readonly XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());

		static EnvioTests()
		{
			// The nfe prefix is registered once here and then used by every XPath in the class.
			ns.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
		}

		/// <summary>
		/// Returns the infNFe of the XML registered for series 1 and this number; ConsultaSerieNFe
		/// faults when there is no such note, failing the test.
		/// </summary>
		XmlElement Enviada(int numero, int empresa = 1)
		{
			XmlDocument nota = new XmlDocument();
			nota.LoadXml(ws.ConsultaSerieNFe(empresa, numero, false, 1));
			return (XmlElement)nota.SelectSingleNode("/nfe:NFe/nfe:infNFe", ns);
		}

		static string[] Textos(XmlNode no, string caminho)
		{
			return no.SelectNodes(caminho, ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
		}

		static void InsereNotaComItem(int numero)
		{
			InsereNota(1, numero);
			InsereItem(1, numero, 1, "00,50,01,01", null);
		}

		[Fact]
		public void EnviaAsNotasPendentesEMarcaAsLinhas()
		{
			InsereNotaComItem(101);
			InsereNotaComItem(102);
			InsereNotaComItem(103);
			// Note 103 is already marked sent, so the service must skip it and the web service
			// answers an empty string for it.
			Sql("UPDATE PUB.QueryDadosNfe SET STATUS_TRANSACAO = 'PEND_ELTALIO' WHERE NUMERO_NOTA = 103");

			Executa(() => Status(101) == "PEND_ELTALIO" && Status(102) == "PEND_ELTALIO");

			Assert.Equal("PEND_ELTALIO", Status(101));
			Assert.Equal("PEND_ELTALIO", Status(102));
			Assert.StartsWith("100|", ws.RetornoSituacaoNF(1, 101, false, 1));
			Assert.StartsWith("100|", ws.RetornoSituacaoNF(1, 102, false, 1));
			Assert.Equal("", ws.RetornoSituacaoNF(1, 103, false, 1));
		}

		[Fact]
		public void MontaANotaComChaveItensEmailsEGruposDoCST()
		{
			InsereNota(1, 201, destNome: "Lampadas & Cia <Filial>");
			// The CST text is split on commas into ICMS, IPI, PIS and COFINS, in that order.
			InsereItem(1, 201, 1, "41,50,07,02", "Entrega urgente");
			InsereItem(1, 201, 2, "00,53,01,01", null);
			InsereNota(1, 202);
			InsereItem(1, 202, 1, "90,99,99,99", "Outro");
			Sql("INSERT INTO PUB.EmailsNfe VALUES (1, 201, 'compras@cliente.com'), (1, 202, 'outro@cliente.com')");

			Executa(() => Status(201) == "PEND_ELTALIO" && Status(202) == "PEND_ELTALIO");

			XmlElement nota = Enviada(201), outra = Enviada(202);
			string chave = nota.GetAttribute("Id").Substring(3);
			// Key layout: UF 35, year-month 2612, the CNPJ digits, model 55, series 001, number
			// 000000201, emission type 1, then an 8-digit code and the check digit.
			Assert.Matches("^35261212345678000195550010000002011[0-9]{9}$", chave);
			Assert.Equal(DigitoVerificador(chave.Substring(0, 43)), chave.Substring(43));
			Assert.Equal(chave.Substring(43), Textos(nota, "nfe:ide/nfe:cDV").Single());
			// The random code is the 8 digits at positions 35 to 42, and cDV repeats the last key
			// digit.
			Assert.Equal(chave.Substring(35, 8), Textos(nota, "nfe:ide/nfe:cNF").Single());

			Assert.Equal(new[] { "P201-1", "P201-2" }, Textos(nota, "nfe:det/nfe:prod/nfe:cProd"));
			Assert.Equal(new[] { "P202-1" }, Textos(outra, "nfe:det/nfe:prod/nfe:cProd"));
			Assert.Contains(Stub(), l => l.Contains(chave) && l.EndsWith("emails=compras@cliente.com;"));

			Assert.Equal(new[] { "41", "00" }, Textos(nota, "nfe:det/nfe:imposto/nfe:ICMS/*[1]/nfe:CST"));
			Assert.Equal(new[] { "ICMS40", "ICMS00" }, nota.SelectNodes("nfe:det/nfe:imposto/nfe:ICMS/*", ns).Cast<XmlNode>().Select(n => n.LocalName));
			// For IPI the group is the second child: CST 50 gives IPITrib, CST 53 gives IPINT.
			Assert.Equal(new[] { "IPITrib", "IPINT" }, nota.SelectNodes("nfe:det/nfe:imposto/nfe:IPI/*[2]", ns).Cast<XmlNode>().Select(n => n.LocalName));
			Assert.Equal(new[] { "PISNT", "PISAliq" }, nota.SelectNodes("nfe:det/nfe:imposto/nfe:PIS/*", ns).Cast<XmlNode>().Select(n => n.LocalName));
			Assert.Equal(new[] { "COFINSAliq", "COFINSAliq" }, nota.SelectNodes("nfe:det/nfe:imposto/nfe:COFINS/*", ns).Cast<XmlNode>().Select(n => n.LocalName));
			// With CSTs 90,99,99,99 the last child of every tax group is its catch-all form.
			Assert.Equal(new[] { "ICMS90", "IPITrib", "PISOutr", "COFINSOutr" }, outra.SelectNodes("nfe:det/nfe:imposto/*/*[last()]", ns).Cast<XmlNode>().Select(n => n.LocalName));

			Assert.Contains("<infAdProd><![CDATA[Entrega urgente]]></infAdProd>", nota.OuterXml);
			Assert.Single(nota.SelectNodes("nfe:det/nfe:infAdProd", ns).Cast<XmlNode>());
			// infAdProd appears only for the item with INFO_ADICIONAL, and no infCpl is written
			// since OBSERVACOES is null.
			Assert.Empty(nota.SelectNodes("nfe:infAdic/nfe:infCpl", ns).Cast<XmlNode>());

			Assert.Equal(new[] { "Campinas" }, Textos(nota, "nfe:emit/nfe:enderEmit/nfe:xMun"));
			// The ampersand is dropped from the name while the angle brackets are kept as text.
			Assert.Equal(new[] { "Lampadas  Cia <Filial>" }, Textos(nota, "nfe:dest/nfe:xNome"));
		}

		/// <summary>
		/// Modulus 11 check digit: weights 2 to 9 from the rightmost digit, wrapping back to 2. For
		/// "12", 2×2 + 1×3 = 7 and 11 − 7 gives "4".
		/// </summary>
		static string DigitoVerificador(string chave)
		{
			int soma = 0, peso = 2;
			for (int i = chave.Length - 1; i >= 0; i--)
			{
				soma += (chave[i] - '0') * peso;
				peso = peso == 9 ? 2 : peso + 1;
			}
			// A remainder of 0 or 1 yields 11 or 10, which both become 0.
			int digito = 11 - soma % 11;
			return (digito > 9 ? 0 : digito).ToString();
		}

		[Fact]
		public void LigaOsItensPorChaveDeDataComEspacosETiraATagDaColunaNula()
		{
			string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "midatra-modelo-" + Guid.NewGuid())).FullName + "/";
			// Builds a copy of the output formats where notes are keyed by three spaced columns
			// including a date, both queries return EMISSAO, and CFOP is always NULL.
			File.WriteAllText(pasta + "OutputFormats.xml", File.ReadAllText(Path.Combine(Base, "OutputFormats.xml"))
				.Replace("Query=\"Notas\" Key=\"SERIE,NUMERO_NOTA\"", "Query=\"Notas\" Key=\"SERIE, NUMERO_NOTA, EMISSAO\"")
				.Replace("OBSERVACOES FROM", "OBSERVACOES, DATA_EMISSAO AS EMISSAO FROM")
				.Replace("i.INFO_ADICIONAL FROM", "i.INFO_ADICIONAL, n.DATA_EMISSAO AS EMISSAO FROM")
				.Replace("i.CFOP,", "NULL AS CFOP,"));
			Define("AplicationPath", pasta);
			// The e-mail query needs the same EMISSAO column to join under the three-column key.
			Define("ConsultaEmails", new AppSettingsReader().GetValue("lormero.midaTra.ConsultaEmails", typeof(string)).ToString().Replace("e.EMAIL FROM", "e.EMAIL, n.DATA_EMISSAO AS EMISSAO FROM"));
			InsereNotaComItem(901);

			Executa(() => Status(901) == "PEND_ELTALIO");

			Assert.Equal("PEND_ELTALIO", Status(901));
			XmlElement nota = Enviada(901);
			Assert.Equal(new[] { "P901-1" }, Textos(nota, "nfe:det/nfe:prod/nfe:cProd"));
			Assert.Equal(new[] { "Produto" }, Textos(nota, "nfe:det/nfe:prod/nfe:xProd"));
			// With CFOP null the tag is left out rather than written empty.
			Assert.Empty(nota.SelectNodes("nfe:det/nfe:prod/nfe:CFOP", ns).Cast<XmlNode>());
		}

		[Fact]
		public void UnitarioEnviaUmaNotaPorPassagemEPulaAQueOWebServiceJaTem()
		{
			// Tempo 3 spaces the passes, so the service stops once 302 is sent and before a pass
			// reaches 303; 301, already held by the web service, is skipped and stays pending.
			Define("CarregaUnitario", "true");
			Define("Tempo", "3");
			ws.IncluirNotaFiscalEletronicaNaoAssinada(1, NotaXml(1, 301), "");
			InsereNotaComItem(301);
			InsereNotaComItem(302);
			InsereNotaComItem(303);

			Executa(() => Status(302) == "PEND_ELTALIO");

			Assert.Equal("PEND_ELTALIO", Status(302));
			Assert.Equal("PEND_LORMERO", Status(303));
			Assert.Equal("PEND_LORMERO", Status(301));
		}

		[Fact]
		public void CarregaAsObservacoesDoArquivoEOTiraDaPasta()
		{
			string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "midatra-obs-" + Guid.NewGuid())).FullName + "/";
			Define("CarregaNF.CarregaOBSArquivo", "true");
			Define("CarregaNF.PathObservacao", pasta);
			Define("CarregaNF.PathObservacao.Processado", pasta + "processado");
			// A file named after the note number replaces the database observations and must be
			// moved out of the folder.
			File.WriteAllText(pasta + "401_obs.txt", "Pedido 77 entregue");
			InsereNota(1, 401, observacoes: "Do banco");
			InsereItem(1, 401, 1, "00,50,01,01", null);

			Executa(() => Status(401) == "PEND_ELTALIO");

			Assert.Equal(new[] { "Pedido 77 entregue" }, Textos(Enviada(401), "nfe:infAdic/nfe:infCpl"));
			Assert.False(File.Exists(pasta + "401_obs.txt"));
		}

		[Fact]
		public void AssinaANotaComOCertificado()
		{
			Assina();
			InsereNotaComItem(501);

			Executa(() => Status(501) == "PEND_ELTALIO");

			Assert.Equal("PEND_ELTALIO", Status(501));
			Assert.Contains(Stub(), l => l.StartsWith("IncluirNotaFiscalEletronicaAssinada empresa=1 chave=35261212345678000195550010000005011"));
			Assert.Contains("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", ws.ConsultaSerieNFe(1, 501, false, 1));
		}

		[Fact]
		public void NotaQueNaoSeAssinaELogadaSalvaEFicaPendente()
		{
			// No Assinatura.Codigo is set, so signing fails. The note XML is saved as a file in
			// Base and the row stays pending.
			Define("Assinatura.AssinaAutomaticamente", "true");
			Define("Assinatura.ArquivoDigital", Path.Combine(Base, "certificado.pfx"));
			// The listing taken beforehand isolates the files this run saves, which are deleted at
			// the end.
			string[] antes = Directory.GetFiles(Base, "*.xml");
			InsereNotaComItem(601);

			Executa(() => Logou("Falha no serviço registrando NF eletrônica Assinada"));

			Assert.True(Logou("Falha no serviço assinando NF eltrônica"));
			Assert.Equal("PEND_LORMERO", Status(601));
			Assert.Equal("", ws.RetornoSituacaoNF(1, 601, false, 1));
			string[] salvos = Directory.GetFiles(Base, "*.xml").Except(antes).ToArray();
			Assert.Contains(salvos, f => File.ReadAllText(f).Contains("<nNF>601</nNF>"));
			foreach (string arquivo in salvos)
				File.Delete(arquivo);
		}

		[Fact]
		public void ConsultaQueFalhaELogadaEAProximaPassagemEnvia()
		{
			// The working e-mail query is kept so aoIniciar can restore it once the failure is
			// logged, and a later pass then sends the note.
			object consultaEmails = new AppSettingsReader().GetValue("lormero.midaTra.ConsultaEmails", typeof(string));
			Define("ConsultaEmails", "SELECT EMAIL FROM PUB.TabelaQueNaoExiste");
			InsereNotaComItem(801);

			Executa(() => Status(801) == "PEND_ELTALIO", () =>
			{
				Espera(() => Logou("Falha no serviço executando query"));
				Define("ConsultaEmails", (string)consultaEmails);
			});

			Assert.True(Logou("TabelaQueNaoExiste"));
			Assert.Equal("PEND_ELTALIO", Status(801));
		}

		[Fact]
		public void Empresa10007MarcaIdentificacaoNFe()
		{
			// With company 10007 the service also marks IDENTIFICACAONFE, and the test expects the
			// ampersand kept in xNome, unlike note 201.
			Define("CodigoEmpresa", "10007");
			Sql("INSERT INTO PUB.IDENTIFICACAONFE (NUMERONF) VALUES (701)");
			InsereNota(1, 701, destNome: "Lampadas & Cia");
			InsereItem(1, 701, 1, "00,50,01,01", null);

			Executa(() => "OK".Equals(Consulta("SELECT RETORNONF FROM PUB.IDENTIFICACAONFE WHERE NUMERONF = 701")));

			Assert.Equal("PEND_CLIENTE", Consulta("SELECT SITUACAONF FROM PUB.IDENTIFICACAONFE WHERE NUMERONF = 701"));
			Assert.StartsWith("100|", ws.RetornoSituacaoNF(10007, 701, false, 1));
			Assert.Equal(new[] { "Lampadas & Cia" }, Textos(Enviada(701, 10007), "nfe:dest/nfe:xNome"));
		}
	}
}
