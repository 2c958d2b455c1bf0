/*
 * Runs as a Windows service that imports received electronic invoice XML files and starts two
 * background workers. OnStart reads its switches from appSettings, imports the files already in
 * the upload folder, and then, if incoming loading is on, watches that folder so that
 * ArquivoRecebido handles each new *.xml file the same way. Each file goes through the same steps:
 * parse NFe and the optional protNFe, check the key with ValidaNFe, load the note and an optional
 * pre-order, then delete or move the file. Separately, OnStart creates two worker threads, opens
 * one database connection per Transporte, and starts each worker whose switch is on. The shared
 * ManualResetEvent and the ExcluiArquivo flag tie OnStart, the file handler and OnStop together,
 * and every failure is written to the event log under a configured source.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using midaTra.lormeRoNFe;

namespace midaTra
{
    /// <summary>
    /// Hosted by the service control manager through ServiceBase; Start and Stop let the same start
    /// and stop sequence be driven directly, each followed by an information entry in the event
    /// log.
    /// </summary>
    public class NFeService : ServiceBase
    {
        /// <summary>
        /// Single settings reader for the whole service; every configuration value is fetched
        /// through it at the moment it is used rather than cached, except ExcluiArquivo.
        /// </summary>
        private System.Configuration.AppSettingsReader objRead = new System.Configuration.AppSettingsReader();
        private Thread m_thNFe;                         // Thread para recepcao de notas
        private Thread m_thCancelaNota;
        private ManualResetEvent m_evtThreadEnd;        // Evento para terminar thread da nota
        /// <summary>
        /// Parameter object handed to whichever worker is started with it; it carries the end event
        /// and at most one open connection (ODBC or OLE DB, the other left null).
        /// </summary>
        private Transporte m_transpEnvio = null;
        /// <summary>
        /// Second parameter object, built like m_transpEnvio with its own connection, so the two
        /// workers never share a connection.
        /// </summary>
        private Transporte m_transpCancelamento = null;
        /// <summary>
        /// Created only when incoming loading is enabled, so it stays null otherwise and OnStop
        /// checks for null before disposing it.
        /// </summary>
        private FileSystemWatcher m_objMonitoradorArquivo;
        /// <summary>
        /// Set once in OnStart and then read by ArquivoRecebido on the watcher's callback threads;
        /// true deletes imported files, false moves them to the processed folder.
        /// </summary>
        private bool ExcluiArquivo;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The end event starts non-signaled; OnStop is the only place that sets it, and it is
        /// never reset, so a stopped instance keeps it signaled.
        /// </summary>
        public NFeService()
        {
            InitializeComponent();
            m_thNFe = null;
            m_thCancelaNota = null;
            m_evtThreadEnd = new ManualResetEvent(false);
        }

        protected override void OnStart(string[] args)
        {
            try
            {


                // Guard so that a repeated call, once the threads exist, does nothing; all setup
                // below runs at most once per instance.
                if (null == m_thNFe)
                {
                    bool carregaCancelamento = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.CarregaCancelamento", typeof(bool)));
                    bool carregaNF = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.CarregaNF", typeof(bool)));
                    bool carregaNFEntrada = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.CarregaNFRecebida", typeof(bool)));
                    int codigoEmpresaAdmin = Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)));
                    bool AV_ValidaEntrada = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.ValidaEntrada", typeof(bool)));
                    bool gerarPrePedido = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.PrePedido", typeof(bool)));
                    // Stored in a field rather than a local because the watcher handler needs the
                    // same choice later.
                    ExcluiArquivo = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.UpLoad.Exclui", typeof(bool)));


                    // The initial scan and the watcher exist only for incoming notes; the worker
                    // setup further down runs whatever this switch is.
                    if (carregaNFEntrada)
                    {
                        // busca os arquivos que devem ser processados
                        string[] arrayNFePasta = Directory.GetFiles(objRead.GetValue("lormero.midaTra.UpLoad.Path", typeof(string)).ToString());

                        // Directory.GetFiles takes every file in the folder, with no *.xml filter
                        // unlike the watcher, so a non-XML file fails in Load and is only logged.
                        if (arrayNFePasta.Length > 0)
                        {
                            // One document is reused for all files; each Load replaces the
                            // previous content.
                            System.Xml.XmlDocument objXMLDocument = new System.Xml.XmlDocument();
                            // With no resolver, Load does not fetch external DTDs or entities
                            // referenced by the file.
                            objXMLDocument.XmlResolver = null;

                            lormeRoNFe.lormeRoNFe objlormeRoNFe = new lormeRoNFe.lormeRoNFe();

                            // processar cada arquivo
                            for (int i = 0; i < arrayNFePasta.Length; i++)
                            {
                                // The try is per file, so a bad file is logged and left in the
                                // upload folder while the loop continues; it will be scanned again
                                // on the next start.
                                try
                                {
                                    objXMLDocument.Load(arrayNFePasta[i]);

                                    System.Xml.XPath.XPathNavigator objXPath = objXMLDocument.CreateNavigator();
                                    System.Xml.XmlNamespaceManager objNamespace = new System.Xml.XmlNamespaceManager(objXPath.NameTable);
                                    objNamespace.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");


                                    // Takes the first NFe element anywhere in the document; if
                                    // there is none, Item(0) returns null and OuterXml throws,
                                    // which lands in the catch below.
                                    string AV_NFe = objXMLDocument.SelectNodes("//nfe:NFe", objNamespace).Item(0).OuterXml;
                                    string AV_Xml_Resposta = string.Empty;

                                    // A protNFe element selects the load that also stores the
                                    // response, passing the key; without it only the note and CNPJ
                                    // are loaded.
                                    if (objXMLDocument.SelectNodes("//nfe:protNFe", objNamespace).Count > 0)
                                        AV_Xml_Resposta = objXMLDocument.SelectNodes("//nfe:protNFe", objNamespace).Item(0).OuterXml;



                                    string Chave = "";
                                    System.Xml.XPath.XPathNodeIterator objIterator = objXPath.Select("//nfe:NFe/nfe:infNFe", objNamespace);
                                    objIterator.MoveNext();
                                    // Drops the first three characters of the infNFe Id attribute;
                                    // an Id shorter than three characters makes Substring throw
                                    // and the file is logged as failed.
                                    Chave = objIterator.Current.GetAttribute("Id", "").Substring(3);

                                    string CNPJ = "";
                                    // Reads the issuer CNPJ; if the element is missing, MoveNext
                                    // returns false, Current is left unpositioned and the value
                                    // taken is not the CNPJ.
                                    objIterator = objXPath.Select("//nfe:NFe/nfe:infNFe/nfe:emit/nfe:CNPJ", objNamespace);
                                    objIterator.MoveNext();
                                    CNPJ = objIterator.Current.Value;

                                    // When validation is off ValidaNFe returns true at once; when
                                    // it is on and rejects the key, the file is neither loaded nor
                                    // moved and stays in the upload folder.
                                    if (ValidaNFe(objlormeRoNFe, Chave, codigoEmpresaAdmin, AV_ValidaEntrada))
                                    {
                                        if (AV_Xml_Resposta == string.Empty)
                                            objlormeRoNFe.CarregaNFEntrada(Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)).ToString()), AV_NFe, CNPJ);
                                        else
                                            objlormeRoNFe.CarregaNFEntradaResposta(Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)).ToString()), AV_NFe, AV_Xml_Resposta, Chave, CNPJ);

                                        // The pre-order is produced from the NFe element alone,
                                        // after the note itself has been loaded.
                                        if (gerarPrePedido)
                                        {
                                            objlormeRoNFe.CarregaPrePedido(Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)).ToString()), AV_NFe);
                                        }

                                        // Only files that passed validation and loaded without
                                        // throwing reach this point, so a failed load leaves the
                                        // file in place.
                                        if (ExcluiArquivo)
                                        {
                                            File.Delete(arrayNFePasta[i]);
                                        }
                                        else
                                        {
                                            // The destination is the processed path plus the file
                                            // path with the upload path removed, e.g. upload
                                            // "C:\in\", file "C:\in\a.xml" and processed
                                            // "C:\done\" give "C:\done\a.xml"; Replace removes
                                            // every occurrence, and a missing trailing separator
                                            // leaves "\a.xml".
                                            File.Move(arrayNFePasta[i], objRead.GetValue("lormero.midaTra.UpLoad.Path.Processado", typeof(string)).ToString()
                                                                                                                                                             + arrayNFePasta[i].Replace(objRead.GetValue("lormero.midaTra.UpLoad.Path", typeof(string)).ToString(), ""));
                                        }
                                    }
                                }
                                catch (Exception objErro)
                                {
                                    // The source is created on first use under the Application
                                    // log; the same check, create and write pattern appears in
                                    // every handler below.
                                    if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                                        EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
                                    EventLog MyLog = new EventLog();
                                    MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                                    MyLog.WriteEntry("Falha no serviço ao INICIAR. Carregando de NF eletrônica com NF de entrada. Arquivo: " + arrayNFePasta[i] + " descrição do erro: " + objErro.ToString(), EventLogEntryType.Error);
                                }
                            }
                        }

                        // Between BeginInit and EndInit the watcher defers applying its settings,
                        // so EnableRaisingEvents is set here before Path, the filter and the
                        // handler without raising events early.
                        m_objMonitoradorArquivo = new FileSystemWatcher();
                        m_objMonitoradorArquivo.BeginInit();
                        m_objMonitoradorArquivo.Filter = "*.xml";
                        m_objMonitoradorArquivo.Path = objRead.GetValue("lormero.midaTra.UpLoad.Path", typeof(string)).ToString();
                        m_objMonitoradorArquivo.EnableRaisingEvents = true;
                        // Only file-name changes are watched, so a file that is created or renamed
                        // into the folder raises Created, while rewriting an existing file does
                        // not.
                        m_objMonitoradorArquivo.NotifyFilter = System.IO.NotifyFilters.FileName;
                        m_objMonitoradorArquivo.Created += new FileSystemEventHandler(ArquivoRecebido);
                        m_objMonitoradorArquivo.EndInit();
                    }



                    // Both threads are created whatever the switches say, but only started
                    // conditionally below; OnStop relies on the Unstarted state to tell the two
                    // cases apart.
                    m_thNFe = new Thread(new ParameterizedThreadStart(NFeWorkerThread.ProcessaNotas));
                    m_thCancelaNota = new Thread(new ParameterizedThreadStart(NFeWorkerThread.CancelaNotas));
                    m_thNFe.Name = "NFeWorkerThread";
                    m_thCancelaNota.Name = "CancelamentoNota";
                    // Parametros para thread da nota

                    m_transpEnvio = new Transporte();
                    // Both transports share one end event, so a single Set in OnStop reaches both
                    // workers.
                    m_transpEnvio.fimThread = m_evtThreadEnd;
                    m_transpCancelamento = new Transporte();
                    m_transpCancelamento.fimThread = m_evtThreadEnd;

                    // Connections are opened only when a worker will run; with both switches off
                    // the transports keep null connections and OnStop has nothing to close.
                    if (carregaNF || carregaCancelamento)
                    {
                        // The setting is read as a string and converted, so only text that
                        // Convert.ToBoolean accepts works; anything else throws, is logged by the
                        // outer catch, and neither worker starts.
                        if (Convert.ToBoolean(objRead.GetValue("lormero.midaTra.UtilizaOLEDB", typeof(string))))
                        {
                            m_transpEnvio.OdbcDbConnection = null;
                            // Both connections use the same connection string from
                            // NFeWorkerThread; if Open throws, the outer catch logs it and no
                            // thread below is started.
                            m_transpEnvio.oleDbConnection = new System.Data.OleDb.OleDbConnection(NFeWorkerThread.GetConnectionString());
                            m_transpEnvio.oleDbConnection.Open();

                            m_transpCancelamento.OdbcDbConnection = null;
                            m_transpCancelamento.oleDbConnection = new System.Data.OleDb.OleDbConnection(NFeWorkerThread.GetConnectionString());
                            m_transpCancelamento.oleDbConnection.Open();
                        }
                        else
                        {
                            m_transpEnvio.OdbcDbConnection = new System.Data.Odbc.OdbcConnection(NFeWorkerThread.GetConnectionString());
                            m_transpEnvio.oleDbConnection = null;
                            m_transpEnvio.OdbcDbConnection.Open();

                            m_transpCancelamento.OdbcDbConnection = new System.Data.Odbc.OdbcConnection(NFeWorkerThread.GetConnectionString());
                            m_transpCancelamento.oleDbConnection = null;
                            m_transpCancelamento.OdbcDbConnection.Open();
                        }
                    }

                    // Each enabled worker receives one of the two transports, so each thread works
                    // on its own open connection.
                    if (carregaCancelamento)
                        m_thCancelaNota.Start(m_transpEnvio);

                    if (carregaNF)
                        m_thNFe.Start(m_transpCancelamento);
                }

            }
            catch (Exception exception)
            {
                // Any failure in OnStart is logged here and not rethrown, so the service is
                // reported as started even when files, the watcher or the workers were not set up.
                if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                    EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
                EventLog MyLog = new EventLog();
                MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                MyLog.WriteEntry("Falha no serviço - OnStart:" + exception.ToString(), EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Returns true only for the code 100 from ConsultaNFeSefaz; 101 and every other code are
        /// logged with the key and return false. Skips the query entirely when validation is off.
        /// </summary>
        private bool ValidaNFe(lormeRoNFe.lormeRoNFe objNFe, string chave, int codigoEmpresaAdmin, bool VerificaValidacaoEntrada)
        {
            if (!VerificaValidacaoEntrada)
                return true;

            // The second argument 1 selects a query; the company code comes from configuration.
            int result = objNFe.ConsultaNFeSefaz(chave, 1, codigoEmpresaAdmin); // 1 Representa Consulta

            // Only 100 lets the caller import the file; no other value does.
            if (result == 100)
            {
                return true;
            }
            else if (result == 101)
            {
                if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                    EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
                EventLog MyLog = new EventLog();
                MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                MyLog.WriteEntry("Arquivo de NFe recebido: " + chave + " está CANCELADO na Sefaz. Favor verificar com o fornecedor.", EventLogEntryType.Error);
            }
            else
            {
                // Any other code is logged together with the value returned so it can be looked
                // up.
                if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                    EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
                EventLog MyLog = new EventLog();
                MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                MyLog.WriteEntry("Arquivo de NFe recebido: " + chave + " não validado na Sefaz. Código retornado: " + result.ToString() + ". Favor verificar com o fornecedor.", EventLogEntryType.Error);
            }
            return false;
        }
        /// <summary>
        /// Runs on a watcher callback thread for each new *.xml file and repeats the per-file
        /// import from OnStart, except the processed name comes from e.Name.
        /// </summary>
        private void ArquivoRecebido(object sender, FileSystemEventArgs e)
        {
            // Waits a configured number of milliseconds before opening the file; this blocks the
            // callback thread, so several files arriving together are handled on separate callback
            // threads or one after another.
            Thread.Sleep(Convert.ToInt32(objRead.GetValue("lormero.midaTra.UpLoad.Sleep", typeof(int)).ToString()));
            string strNomeArquivo = e.FullPath;


            // Carrega parametros de configuração
            System.Configuration.AppSettingsReader objReadConfig = new System.Configuration.AppSettingsReader();
            // Company code and validation switch are read fresh through a local reader, so the
            // values in effect are those of the configuration at the time the event fires.
            int AV_CodigoEmpresaAdmin = Convert.ToInt32(objReadConfig.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)));
            bool AV_ValidaEntrada = Convert.ToBoolean(objReadConfig.GetValue("lormero.midaTra.ValidaEntrada", typeof(bool)));
            // Read through the shared reader, unlike the two values above; both readers return the
            // current appSettings.
            bool gerarPrePedido = Convert.ToBoolean(objRead.GetValue("lormero.midaTra.PrePedido", typeof(bool)));

            System.Xml.XmlDocument objXMLDocument = new System.Xml.XmlDocument();
            // As in OnStart, no external resources referenced by the file are fetched while
            // loading.
            objXMLDocument.XmlResolver = null;
            // Any failure from here on is logged with the file name, and the file is left in the
            // upload folder; the watcher will not raise Created for it again.
            try
            {
                objXMLDocument.Load(strNomeArquivo);

                lormeRoNFe.lormeRoNFe objlormeRoNFe = new lormeRoNFe.lormeRoNFe();

                System.Xml.XPath.XPathNavigator objXPath = objXMLDocument.CreateNavigator();
                System.Xml.XmlNamespaceManager objNamespace = new System.Xml.XmlNamespaceManager(objXPath.NameTable);
                objNamespace.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");


                // Same extraction as in OnStart: first NFe element, optional protNFe, key from the
                // Id attribute minus three characters, issuer CNPJ.
                string AV_NFe = objXMLDocument.SelectNodes("//nfe:NFe", objNamespace).Item(0).OuterXml;
                string AV_Xml_Resposta = string.Empty;

                if (objXMLDocument.SelectNodes("//nfe:protNFe", objNamespace).Count > 0)
                    AV_Xml_Resposta = objXMLDocument.SelectNodes("//nfe:protNFe", objNamespace).Item(0).OuterXml;



                string Chave = "";
                System.Xml.XPath.XPathNodeIterator objIterator = objXPath.Select("//nfe:NFe/nfe:infNFe", objNamespace);
                objIterator.MoveNext();
                Chave = objIterator.Current.GetAttribute("Id", "").Substring(3);

                string CNPJ = "";
                objIterator = objXPath.Select("//nfe:NFe/nfe:infNFe/nfe:emit/nfe:CNPJ", objNamespace);
                objIterator.MoveNext();
                CNPJ = objIterator.Current.Value;

                // A rejected key leaves the file unloaded and in place, the same as a failed load.
                if (ValidaNFe(objlormeRoNFe, Chave, AV_CodigoEmpresaAdmin, AV_ValidaEntrada))
                {
                    if (AV_Xml_Resposta == string.Empty)
                        objlormeRoNFe.CarregaNFEntrada(Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)).ToString()), AV_NFe, CNPJ);
                    else
                        objlormeRoNFe.CarregaNFEntradaResposta(Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)).ToString()), AV_NFe, AV_Xml_Resposta, Chave, CNPJ);


                    if (gerarPrePedido)
                    {
                        objlormeRoNFe.CarregaPrePedido(Convert.ToInt32(objRead.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)).ToString()), AV_NFe);
                    }

                    // ExcluiArquivo is the value fixed in OnStart; the target name is the
                    // processed path plus e.Name, e.g. "C:\done\" and "b.xml" give
                    // "C:\done\b.xml".
                    if (ExcluiArquivo)
                        File.Delete(strNomeArquivo);
                    else
                        File.Move(strNomeArquivo, objRead.GetValue("lormero.midaTra.UpLoad.Path.Processado", typeof(string)).ToString() + e.Name);


                }
            }
            catch (Exception ex)
            {
                // Logged as a load failure with the full path and exception text; the handler does
                // not rethrow, so the watcher keeps running.
                if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                    EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
                EventLog MyLog = new EventLog();
                MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                MyLog.WriteEntry("Falha no serviço carregando de NF eletrônica com NF de entrada. Arquivo: " + strNomeArquivo + " descrição do erro: " + ex.ToString(), EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// One shared event signals every worker to end. Each worker that was started is waited
        /// on before the connections are closed. The watcher of the upload folder is disposed.
        /// </summary>
        protected override void OnStop()
        {


            // The watcher is disposed first so no new file import starts while the workers and
            // connections are being shut down.
            try
            {
                if (!(null == m_objMonitoradorArquivo))
                    m_objMonitoradorArquivo.Dispose();

                // m_thNFe is null only if OnStart never got past its guard, in which case neither
                // thread exists and there is nothing to signal.
                if (!(null == m_thNFe))
                {
                    // Indica final de thread
                    m_evtThreadEnd.Set();

                    // espera finalizar thread
                    if (m_thNFe.ThreadState != System.Threading.ThreadState.Unstarted)
                        m_thNFe.Join();
                    // Join on a thread that was never started would throw, so unstarted threads
                    // are skipped; Join has no timeout and blocks until the worker returns.
                    if (m_thCancelaNota.ThreadState != System.Threading.ThreadState.Unstarted)
                        m_thCancelaNota.Join();
                }


                // Connections are closed only after both joins, so no started worker still holds
                // them; a connection that is not Open keeps its reference and is not disposed.
                if (!(null == m_transpEnvio))
                {

                    if (!(null == m_transpEnvio.OdbcDbConnection))
                    {
                        // fecha conexao
                        if (System.Data.ConnectionState.Open == m_transpEnvio.OdbcDbConnection.State)
                        {
                            m_transpEnvio.OdbcDbConnection.Close();
                            m_transpEnvio.OdbcDbConnection.Dispose();
                            m_transpEnvio.OdbcDbConnection = null;
                        }
                    }

                    if (!(null == m_transpEnvio.oleDbConnection))
                    {
                        // fecha conexao
                        if (System.Data.ConnectionState.Open == m_transpEnvio.oleDbConnection.State)
                        {
                            m_transpEnvio.oleDbConnection.Close();
                            m_transpEnvio.oleDbConnection.Dispose();
                            m_transpEnvio.oleDbConnection = null;
                        }
                    }

                }

                // Same cleanup for the second transport; either connection field may be null
                // depending on the UtilizaOLEDB choice in OnStart.
                if (!(null == m_transpCancelamento))
                {

                    if (!(null == m_transpCancelamento.OdbcDbConnection))
                    {
                        // fecha conexao
                        if (System.Data.ConnectionState.Open == m_transpCancelamento.OdbcDbConnection.State)
                        {
                            m_transpCancelamento.OdbcDbConnection.Close();
                            m_transpCancelamento.OdbcDbConnection.Dispose();
                            m_transpCancelamento.OdbcDbConnection = null;
                        }
                    }

                    if (!(null == m_transpCancelamento.oleDbConnection))
                    {
                        // fecha conexao
                        if (System.Data.ConnectionState.Open == m_transpCancelamento.oleDbConnection.State)
                        {
                            m_transpCancelamento.oleDbConnection.Close();
                            m_transpCancelamento.oleDbConnection.Dispose();
                            m_transpCancelamento.oleDbConnection = null;
                        }
                    }

                }

            }
            catch (Exception exception)
            {
                // Errors during stop are logged and not rethrown, so the remaining cleanup after
                // the failing step is skipped.
                if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                    EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
                EventLog MyLog = new EventLog();
                MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                MyLog.WriteEntry("Falha no serviço - OnStop:" + exception.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Runs the same sequence as a service start; OnStart logs its own failures and does not
        /// rethrow, so this success entry follows any return from it.
        /// </summary>
        public void Start(string[] args)
        {
            OnStart(args);
            if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
            EventLog MyLog = new EventLog();
            MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
            MyLog.WriteEntry("Serviço de integração de NF eletrônica iniciado com sucesso.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Runs the stop sequence, then writes the success entry; OnStop does not rethrow, so the
        /// entry follows any return from it.
        /// </summary>
        public void Stop()
        {
            OnStop();
            if (!EventLog.SourceExists(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                EventLog.CreateEventSource(objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
            EventLog MyLog = new EventLog();
            MyLog.Source = objRead.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
            MyLog.WriteEntry("Serviço de integração de NF eletrônica parado com sucesso.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Releases designer components when disposing explicitly, then lets ServiceBase release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // NFeService
            // 
            this.ServiceName = "lormeRoNFe";

        }

        #endregion
    }
}
