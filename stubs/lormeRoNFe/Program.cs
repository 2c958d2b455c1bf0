// Stand-in for the company's NF-e web service (lormeRoNFe.asmx), which cannot be had here.
// A small SOAP 1.1 server on HttpListener: it keeps in memory, per company, the notes it is sent
// and the notes it receives, answers as the tax authority for every note issued through it,
// prints one line per call and answers every error as a SOAP fault.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace lormeRoNFe
{
	class Nota
	{
		public string Chave, Xml, Emails, Protocolo, Cnpj;
		public int Status;
	}

	static class Program
	{
		const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		const string Tempuri = "http://tempuri.org/";
		const string PortalFiscal = "http://www.portalfiscal.inf.br/nfe";

		// Notas emitidas por empresa|serie|numero, e as mesmas por chave (o que a Sefaz conhece).
		static readonly Dictionary<string, Nota> emitidas = new Dictionary<string, Nota>();
		static readonly Dictionary<string, Nota> sefaz = new Dictionary<string, Nota>();
		// Notas recebidas e pré-pedidos por empresa|chave.
		static readonly Dictionary<string, Nota> recebidas = new Dictionary<string, Nota>();
		static readonly Dictionary<string, string> prePedidos = new Dictionary<string, string>();
		static long ultimoProtocolo = 135000000000000;

		static void Main(string[] args)
		{
			Uri url = new Uri(args.Length > 0 ? args[0] : "http://localhost:8080/e-gestao/lormero.paginas/nfe/lormeRoNFe.asmx");
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url.GetLeftPart(UriPartial.Authority) + "/");
			listener.Start();
			Console.WriteLine("lormeRoNFe (stand-in) ouvindo em " + url);
			while (true)
				Atende(listener.GetContext());
		}

		static void Atende(HttpListenerContext contexto)
		{
			string metodo = "?", corpo, linha;
			try
			{
				XmlDocument envelope = new XmlDocument();
				envelope.Load(contexto.Request.InputStream);
				XmlElement chamada = (XmlElement)envelope.GetElementsByTagName("Body", Soap)[0].SelectSingleNode("*");
				metodo = chamada.LocalName;
				string resultado = Executa(metodo, chamada, out linha);
				corpo = "<" + metodo + "Response xmlns=\"" + Tempuri + "\">"
					+ (resultado == null ? "" : "<" + metodo + "Result>" + SecurityElement.Escape(resultado) + "</" + metodo + "Result>")
					+ "</" + metodo + "Response>";
				contexto.Response.StatusCode = 200;
				Console.WriteLine(metodo + " " + linha);
			}
			catch (Exception ex)
			{
				corpo = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
				contexto.Response.StatusCode = 500;
				Console.WriteLine(metodo + " falha: " + ex.Message);
			}
			byte[] resposta = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + Soap + "\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
			contexto.Response.ContentType = "text/xml; charset=utf-8";
			contexto.Response.ContentLength64 = resposta.Length;
			contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
			contexto.Response.Close();
		}

		/// <summary>
		/// Runs one call; returns its result as text (null for a method without one) and, in
		/// linha, what the call did.
		/// </summary>
		static string Executa(string metodo, XmlElement chamada, out string linha)
		{
			Func<string, string> p = nome => chamada[nome, Tempuri] == null ? null : chamada[nome, Tempuri].InnerText;
			string empresa = p("empresa");
			string chaveEmitida = empresa + "|" + p("serie") + "|" + p("numero");
			Nota nota;
			XmlNamespaceManager ns;
			switch (metodo)
			{
				case "IncluirNotaFiscalEletronicaNaoAssinada":
				case "IncluirNotaFiscalEletronicaAssinada":
					XmlNode infNFe = CarregaNFe(p("xml"), out ns);
					if (metodo == "IncluirNotaFiscalEletronicaAssinada")
						VerificaAssinatura(infNFe.OwnerDocument);
					nota = new Nota { Chave = Chave(infNFe), Xml = p("xml"), Emails = p("emails"), Status = 100, Protocolo = (++ultimoProtocolo).ToString() };
					chaveEmitida = empresa + "|" + Valor(infNFe, ns, "nfe:ide/nfe:serie") + "|" + Valor(infNFe, ns, "nfe:ide/nfe:nNF");
					emitidas[chaveEmitida] = nota;
					sefaz[nota.Chave] = nota;
					linha = "empresa=" + empresa + " chave=" + nota.Chave + " protocolo=" + nota.Protocolo + " emails=" + nota.Emails;
					return null;

				case "RetornoSituacaoNF":
					linha = chaveEmitida;
					return emitidas.TryGetValue(chaveEmitida, out nota) ? nota.Status + "|" + Motivo(nota.Status) + "|" + nota.Chave + "|" + nota.Protocolo : "";

				case "ConsultaSerieNFe":
					if (!emitidas.TryGetValue(chaveEmitida, out nota))
						throw new Exception("Nota " + chaveEmitida + " não encontrada");
					linha = chaveEmitida;
					return nota.Xml;

				case "ConsultaNFeSefaz":
				case "ConsultaNFeSefazXML":
					int status = sefaz.TryGetValue(p("chave"), out nota) ? nota.Status : 217;
					linha = "chave=" + p("chave") + " cStat=" + status;
					if (metodo == "ConsultaNFeSefaz")
						return status.ToString();
					return "<retConsSitNFe xmlns=\"" + PortalFiscal + "\" versao=\"2.00\"><cStat>" + status + "</cStat><xMotivo>" + Motivo(status)
						+ "</xMotivo><chNFe>" + SecurityElement.Escape(p("chave")) + "</chNFe>"
						+ (nota == null ? "" : "<infProt><chNFe>" + nota.Chave + "</chNFe><nProt>" + nota.Protocolo + "</nProt><cStat>" + status + "</cStat></infProt>")
						+ "</retConsSitNFe>";

				case "CancelarNotaFiscalEletronicaNaoAssinada":
					if (!emitidas.TryGetValue(chaveEmitida, out nota) || nota.Status != 100)
						throw new Exception("Nenhuma nota autorizada " + chaveEmitida);
					nota.Status = 101;
					linha = chaveEmitida + " chave=" + nota.Chave + " justificativa=" + p("justificativa");
					return null;

				case "CancelarNotaFiscalEletronicaAssinada":
					XmlDocument canc = new XmlDocument();
					canc.LoadXml(p("xml"));
					VerificaAssinatura(canc);
					ns = Namespaces(canc);
					string chNFe = Valor(canc, ns, "/nfe:cancNFe/nfe:infCanc/nfe:chNFe"), nProt = Valor(canc, ns, "/nfe:cancNFe/nfe:infCanc/nfe:nProt");
					bool cancelada = emitidas.TryGetValue(chaveEmitida, out nota) && nota.Status == 100 && nota.Chave == chNFe && nota.Protocolo == nProt;
					if (cancelada)
						nota.Status = 101;
					linha = chaveEmitida + " chNFe=" + chNFe + " nProt=" + nProt + " cancelada=" + cancelada;
					return cancelada ? "true" : "false";

				case "CarregaNFEntrada":
				case "CarregaNFEntradaResposta":
					infNFe = CarregaNFe(p("nfe"), out ns);
					nota = new Nota { Chave = Chave(infNFe), Xml = p("nfe"), Cnpj = p("cnpj") };
					if (metodo == "CarregaNFEntradaResposta")
					{
						XmlDocument prot = new XmlDocument();
						prot.LoadXml(p("protNFe"));
						nota.Protocolo = Valor(prot, Namespaces(prot), "//nfe:infProt/nfe:nProt");
					}
					recebidas[empresa + "|" + nota.Chave] = nota;
					linha = "empresa=" + empresa + " chave=" + nota.Chave + " cnpj=" + nota.Cnpj + " protocolo=" + nota.Protocolo;
					return null;

				case "CarregaPrePedido":
					infNFe = CarregaNFe(p("nfe"), out ns);
					StringBuilder itens = new StringBuilder();
					foreach (XmlNode prod in infNFe.SelectNodes("nfe:det/nfe:prod", ns))
						itens.Append(Valor(prod, ns, "nfe:cProd") + " x " + Valor(prod, ns, "nfe:qCom") + ";");
					string chave = Chave(infNFe);
					prePedidos[empresa + "|" + chave] = itens.ToString();
					linha = "empresa=" + empresa + " chave=" + chave + " itens=" + itens;
					return null;
			}
			throw new Exception("Método desconhecido: " + metodo);
		}

		/// <summary>Loads an NF-e and returns its infNFe; faults when it is not one.</summary>
		static XmlNode CarregaNFe(string xml, out XmlNamespaceManager ns)
		{
			XmlDocument nfe = new XmlDocument();
			nfe.LoadXml(xml);
			ns = Namespaces(nfe);
			XmlNode infNFe = nfe.SelectSingleNode("//nfe:NFe/nfe:infNFe", ns);
			if (infNFe == null || infNFe.Attributes["Id"] == null || infNFe.SelectSingleNode("nfe:ide/nfe:serie", ns) == null || infNFe.SelectSingleNode("nfe:ide/nfe:nNF", ns) == null)
				throw new Exception("XML não é uma NF-e: faltam infNFe/@Id, ide/serie ou ide/nNF");
			return infNFe;
		}

		static XmlNamespaceManager Namespaces(XmlDocument doc)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("nfe", PortalFiscal);
			return ns;
		}

		static string Chave(XmlNode infNFe)
		{
			string id = infNFe.Attributes["Id"].Value;
			return id.StartsWith("NFe") ? id.Substring(3) : id;
		}

		static string Valor(XmlNode no, XmlNamespaceManager ns, string caminho)
		{
			XmlNode valor = no.SelectSingleNode(caminho, ns);
			return valor == null ? null : valor.InnerText;
		}

		static void VerificaAssinatura(XmlDocument doc)
		{
			XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (assinaturas.Count == 0)
				throw new Exception("XML sem assinatura");
			SignedXml assinado = new SignedXml(doc);
			assinado.LoadXml((XmlElement)assinaturas[0]);
			if (!assinado.CheckSignature())
				throw new Exception("Assinatura inválida");
		}

		static string Motivo(int status)
		{
			return status == 100 ? "Autorizado o uso da NF-e" : status == 101 ? "Cancelamento de NF-e homologado" : "NF-e nao consta na base de dados da SEFAZ";
		}
	}
}
