using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace midaTra.Tests
{
	/// <summary>
	/// Runs the service as Program does, against the MariaDB and the lormeRoNFe stand-in that
	/// ./run.sh test starts; every test begins with the shipped settings, empty tables and
	/// Tempo = 1.
	/// </summary>
	public abstract class Ambiente
	{
		const BindingFlags Privado = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;
		static readonly KeyValueConfigurationCollection settings = Settings();
		static readonly Dictionary<string, string> originais = settings.AllKeys.ToDictionary(k => k, k => settings[k].Value);
		protected static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
		static readonly object travaLog = typeof(EventLog).Assembly.GetType("System.Diagnostics.LocalFileEventLog").GetField("lockObject", Privado).GetValue(null);
		const string SenhaCertificado = "TqR7Y+fo/bBx1yJKkk2HWQ==";
		protected readonly lormeRoNFe.lormeRoNFe ws = new lormeRoNFe.lormeRoNFe();
		readonly int inicioLog, inicioStub;

		protected Ambiente()
		{
			foreach (KeyValuePair<string, string> par in originais)
				settings[par.Key].Value = par.Value;
			Define("Tempo", "1");
			Directory.SetCurrentDirectory(Base);
			Directory.CreateDirectory("entrada");
			foreach (string tabela in new[] { "QueryDadosNfe", "ItensNfe", "EmailsNfe", "IDENTIFICACAONFE", "DADOSCANCELAMENTO" })
				Sql("DELETE FROM PUB." + tabela);
			if (!EventLog.SourceExists("midaTra"))
				EventLog.CreateEventSource("midaTra", "Application");
			inicioLog = new EventLog("Application").Entries.Count;
			inicioStub = LinhasStub().Length;
		}

		/// <summary>
		/// Under Mono every AppSettingsReader copies the appSettings of the loaded configuration
		/// when it is made, so a value is changed there and the readers that NFeWorkerThread and
		/// Query keep in static fields are made again. Mono's System.Web, loaded with the first web
		/// service client, installs a configuration system that does not read the test's
		/// .dll.config: the client one is put back.
		/// </summary>
		static KeyValueConfigurationCollection Settings()
		{
			FieldInfo campo = typeof(ConfigurationManager).GetField("configSystem", Privado);
			ConfigurationManager.GetSection("appSettings");
			object sistema = campo.GetValue(null);
			new lormeRoNFe.lormeRoNFe();
			campo.SetValue(null, sistema);
			return ((Configuration)sistema.GetType().GetField("cfg", Privado).GetValue(sistema)).AppSettings.Settings;
		}

		protected static void Define(string chave, string valor)
		{
			settings["lormero.midaTra." + chave].Value = valor;
			foreach (Type tipo in new[] { typeof(NFeWorkerThread), typeof(Query) })
				tipo.GetField("v_appSettings", Privado).SetValue(null, new AppSettingsReader());
		}

		/// <summary>Signs with the test certificate and its encrypted password.</summary>
		protected static void Assina()
		{
			Define("Assinatura.AssinaAutomaticamente", "true");
			Define("Assinatura.ArquivoDigital", Path.Combine(Base, "certificado.pfx"));
			Define("Assinatura.Codigo", SenhaCertificado);
		}

		/// <summary>
		/// Starts the service, runs aoIniciar, waits until pronto holds (at most 30 s) and stops it.
		/// </summary>
		protected static void Executa(Func<bool> pronto, Action aoIniciar = null)
		{
			NFeService servico = new NFeService();
			servico.Start(null);
			try
			{
				if (aoIniciar != null)
					aoIniciar();
				Espera(pronto);
			}
			finally
			{
				servico.Stop();
				Thread.Sleep(300);
			}
		}

		protected static void Espera(Func<bool> pronto)
		{
			for (int i = 0; i < 300 && !pronto(); i++)
				Thread.Sleep(100);
		}

		/// <summary>
		/// Mono's local event log writes each entry to a file of its own while it holds a lock:
		/// the entries are read holding it, so none is read while a worker is still writing it.
		/// </summary>
		protected IEnumerable<EventLogEntry> Log()
		{
			lock (travaLog)
				return new EventLog("Application").Entries.Cast<EventLogEntry>().Skip(inicioLog).ToList();
		}

		protected bool Logou(string texto)
		{
			return Log().Any(e => e.Source == "midaTra" && e.Message.Contains(texto));
		}

		static string[] LinhasStub()
		{
			using (FileStream f = new FileStream(Path.Combine(Environment.GetEnvironmentVariable("MIDATRA_RUN") ?? "/tmp/midatra", "lormeRoNFe.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(f).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>Lines the stand-in printed since the test began.</summary>
		protected string[] Stub()
		{
			return LinhasStub().Skip(inicioStub).ToArray();
		}

		protected static void Sql(string sql, params object[] valores)
		{
			Consulta(sql, valores);
		}

		protected static object Consulta(string sql, params object[] valores)
		{
			using (OdbcConnection conexao = new OdbcConnection(NFeWorkerThread.GetConnectionString()))
			{
				conexao.Open();
				OdbcCommand comando = new OdbcCommand(sql, conexao);
				foreach (object valor in valores)
					comando.Parameters.AddWithValue("?", valor ?? DBNull.Value);
				return comando.ExecuteScalar();
			}
		}

		protected static string Status(int numero)
		{
			return (string)Consulta("SELECT STATUS_TRANSACAO FROM PUB.QueryDadosNfe WHERE NUMERO_NOTA = ?", numero);
		}

		protected static void InsereNota(int serie, int numero, string statusNf = "NOR", string destNome = "Cliente", string observacoes = null)
		{
			Sql("INSERT INTO PUB.QueryDadosNfe (SERIE, NUMERO_NOTA, STATUS_NF, JUSTIFICATIVA, CODIGOUF, anomes, CNPJ, NATUREZA_OPERACAO, DATA_EMISSAO, RAZAO_SOCIAL, MUNICIPIO, DEST_CNPJ, DEST_NOME, OBSERVACOES)"
				+ " VALUES (?, ?, ?, 'Erro de digitacao na nota', '35', '2612', '12.345.678/0001-95', 'Venda', '2026-12-14', 'Emitente', 'Campinas', '98765432000110', ?, ?)",
				serie, numero, statusNf, destNome, observacoes);
		}

		protected static void InsereItem(int serie, int numero, int item, string cst, string infoAdicional)
		{
			string[] csts = cst.Split(',');
			Sql("INSERT INTO PUB.ItensNfe (SERIE, NUMERO_NOTA, ITEM, CODIGO_PRODUTO, DESCRICAO, CFOP, QUANTIDADE, VALOR_UNITARIO, VALOR_PRODUTO, CST_ICMS, CST_IPI, CST_PIS, CST_COFINS, INFO_ADICIONAL)"
				+ " VALUES (?, ?, ?, ?, 'Produto', '5102', 2, 5, 10, ?, ?, ?, ?, ?)",
				serie, numero, item, "P" + numero + "-" + item, csts[0], csts[1], csts[2], csts[3], infoAdicional);
		}

		/// <summary>A plain NF-e with a 44-digit key made from the series and number.</summary>
		protected static string NotaXml(int serie, int numero, string cnpj = "11222333000181")
		{
			string chave = "352612" + cnpj + "55" + serie.ToString("000") + numero.ToString("000000000") + "1123456780";
			return "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + chave + "\" versao=\"2.00\"><ide><serie>" + serie + "</serie><nNF>" + numero
				+ "</nNF><tpAmb>2</tpAmb></ide><emit><CNPJ>" + cnpj + "</CNPJ></emit><det nItem=\"1\"><prod><cProd>A1</cProd><qCom>3</qCom></prod></det></infNFe></NFe>";
		}

		protected static string Chave(string notaXml)
		{
			int inicio = notaXml.IndexOf("Id=\"NFe") + 7;
			return notaXml.Substring(inicio, 44);
		}
	}
}
