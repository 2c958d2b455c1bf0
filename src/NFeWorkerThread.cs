/*
 * Runs two polling loops, each meant for its own thread with a Transporte argument, that move
 * electronic invoices (NF-e) between a local database and the lormeRoNFe client. ProcessaNotas
 * rebuilds Query and Section objects from OutputFormats.xml on every pass, runs the queries,
 * merges each root row into XML and hands it to EnviaNotaFiscal, which reshapes the tax groups,
 * optionally signs the document and submits it. CancelaNotas reads pending cancellations and sends
 * each one either unsigned or as a signed cancNFe document. After an accepted submission, either
 * path can mark the source row through the ODBC connection, or through the OLE DB one when
 * transporte.oleDbConnection is set. Decrypt turns encrypted settings into the connection string
 * and the certificate password, and errors are written to the Windows event log while the loops go
 * on.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using midaTra.lormeRoNFe;
using System.Web.Services;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Xml.XPath;
using System.Xml;
using System.ServiceProcess;

namespace midaTra
{
    /// <summary>
    /// The class holds no mutable static state: the loops keep their working objects in locals, and
    /// the only static field is the settings reader.
    /// </summary>
    class NFeWorkerThread
    {
        /// <summary>
        /// Shared by every method and thread; each setting is fetched through it at the point of
        /// use, so a setting is looked up again on every call rather than held in a field.
        /// </summary>
        private static System.Configuration.AppSettingsReader v_appSettings = new System.Configuration.AppSettingsReader();

        /// <summary>
        /// Thread entry point: the object parameter fits ParameterizedThreadStart, and the argument
        /// must be a Transporte or the cast below throws before the loop starts. Each pass rebuilds
        /// the layout objects, runs every query once, then walks the rows of the root section's
        /// query, building one NF-e per row and passing it to EnviaNotaFiscal. A failing row does
        /// not stop the others, because each send has its own catch.
        /// </summary>
        public static void ProcessaNotas(object transp)
        {
            Transporte transporte = (Transporte)transp;
            Dictionary<String, Query> queries = null;
            Dictionary<String, Section> sections = null;
            Query queryEmail = null;
            Query query = null;
            // The layout file is read once when the thread starts, so edits to OutputFormats.xml
            // take effect only after a restart. The path is the AplicationPath setting with the
            // file name appended directly, so that setting must end with a directory separator.
            XPathDocument doc = new XPathDocument(v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + "OutputFormats.xml");
            XPathNavigator nav = doc.CreateNavigator();
            XPathNodeIterator it = null;
            Section outputSection = null;
            Section rootSection = null;
            String eMailDestinatarios = string.Empty;
            String strNFeXML = string.Empty;
            String strBody = string.Empty;
            String strKey = string.Empty;
            String strOuterSection = string.Empty;

            // WaitOne returns false when the timeout runs out and true once fimThread is signaled,
            // so each timeout starts a pass and a signal ends the loop. Tempo is in seconds: a
            // value of "30" gives a 30000 ms wait. The wait comes first, so the first pass starts
            // one interval after the thread does, and a signal sent during a pass takes effect
            // when that pass ends.
            while (transporte.fimThread.WaitOne(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.Tempo", typeof(string))) * 1000, false) == false)
            {
                try
                {
                    // Fresh dictionaries each pass, so Query objects and their results never carry
                    // over. Names must be unique in the layout file: a repeated Query or Section
                    // name makes Add throw, the outer catch logs it, and the pass is skipped.
                    queries = new Dictionary<String, Query>();
                    sections = new Dictionary<String, Section>();

                    // The e-mail query comes from the ConsultaEmails setting rather than from the
                    // layout file; it is attached to the root section below and run with the other
                    // queries.
                    queryEmail = new Query(new System.Configuration.AppSettingsReader().GetValue("lormero.midaTra.ConsultaEmails", typeof(string)).ToString(), transporte);

                    it = nav.Select("/NotaFiscal/Queries/Query");

                    while (it.MoveNext())
                    {
                        // Each Query element supplies its command text in the Command attribute
                        // and the key it is registered under in Name; sections refer to it by that
                        // key.
                        query = new Query(it.Current.GetAttribute("Command", ""), transporte);
                        queries.Add(it.Current.GetAttribute("Name", ""), query);
                    }

                    it = nav.Select("/NotaFiscal/Sections/Section");

                    while (it.MoveNext())
                    {
                        outputSection = new Section();
                        String name = it.Current.GetAttribute("Name", "");

                        // Key is a comma list split without trimming, so "A, B" yields "A" and "
                        // B". A missing attribute gives an empty string, which splits into one
                        // empty key.
                        outputSection.Keys = it.Current.GetAttribute("Key", "").Split(',');
                        strOuterSection = it.Current.GetAttribute("OuterSection", "").Trim();
                        outputSection.OuterNode = it.Current.GetAttribute("OuterNode", "");
                        outputSection.ParentNode = it.Current.GetAttribute("ParentNode", "");

                        // A section with no Query attribute gets no query; a name that matches no
                        // Query element throws KeyNotFoundException, which ends the pass through
                        // the outer catch.
                        strKey = it.Current.GetAttribute("Query", "").Trim();
                        if (strKey.Length == 0)
                            outputSection.Query = null;
                        else
                            outputSection.Query = queries[strKey];

                        // The section body is the inner XML of the section's first child node,
                        // cleaned by RetiraEspeciais. Moving back to the parent is required before
                        // the Root attribute is read below, because that attribute belongs to the
                        // Section element itself.
                        it.Current.MoveToFirstChild();

                        outputSection.Body = RetiraEspeciais(it.Current.InnerXml);
                        it.Current.MoveToParent();
                        sections.Add(name, outputSection);

                        // Root is parsed with Convert.ToBoolean, which accepts "true" or "false"
                        // in any letter case; a missing or other value throws FormatException and
                        // skips the pass, so every Section needs this attribute.
                        if (Convert.ToBoolean(it.Current.GetAttribute("Root", "")) == true)
                        {
                            // strBody keeps the root template text so that each row below can
                            // start again from it. The root is also its own RootSection, and it is
                            // the section that receives the e-mail query.
                            rootSection = outputSection;
                            strBody = rootSection.Body;
                            rootSection.QueryEmail = queryEmail;
                            outputSection.RootSection = rootSection;
                        }
                        else
                        {
                            // A non-root section is nested under the section named in
                            // OuterSection, which must appear earlier in the file or the lookup
                            // throws. For its RootSection to refer to this pass's root, the Root
                            // section must also come before it. A non-root section without
                            // OuterSection is kept only in the sections dictionary.
                            if (strOuterSection.Length !=0)
                            {
                                outputSection.RootSection = rootSection;
                                sections[strOuterSection].InnerSections.Add(name, outputSection);
                            }
                        }
                    }

                    try
                    {
                        // All queries, the e-mail one first, run before any row is built, so every
                        // section works with results taken in the same pass. The order among the
                        // layout queries follows the dictionary's enumeration.
                        queryEmail.ExecuteQuery();
                        foreach (KeyValuePair<String, Query> pair in queries)
                            pair.Value.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        // If any query fails, the error is logged and the pass ends; the next pass
                        // runs the queries again. The outer catch does not apply here.
                        if (! System.Diagnostics.EventLog.SourceExists("midaTra"))
                            System.Diagnostics.EventLog.CreateEventSource("midaTra", "Application");

                        System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                        // This handler logs under the fixed source name midaTra, while the other
                        // handlers use the NomeSource setting.
                        log.Source = "midaTra";
                        log.WriteEntry(ex.Message);
                        Console.Write(ex.Message);
                        continue;
                    }

                    //limite de notas a serem processadas em cada passagem
                    
                    lormeRoNFe.lormeRoNFe v_NotasFiscais = new lormeRoNFe.lormeRoNFe();
                    // With CarregaUnitario on, each row's current situation is asked of the
                    // service first, and at most one note is sent per pass. CodigoEmpresa is
                    // passed to the service calls and also chooses several company-specific
                    // branches.
                    bool unitario = Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.CarregaUnitario", typeof(bool)));
                    int empresa =  Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)));

                    // The rows of the root section's query drive the output, one NF-e per row.
                    // When CarregaUnitario is on, each row must carry NUMERO_NOTA and SERIE
                    // columns that convert to Int32.
                    foreach (System.Data.DataRow row in rootSection.Query.Table.Rows)
                    {
                        bool carregaNF = true;

                        if (unitario)
                        {
                            // The service is asked about this note number and series; an empty
                            // reply lets the row be loaded.
                            String consultaSituacaoNF = v_NotasFiscais.RetornoSituacaoNF(empresa, Convert.ToInt32(row["NUMERO_NOTA"]), false, Convert.ToInt32(row["SERIE"]));

                            if (consultaSituacaoNF != "")
                            {
                                // Split always returns at least one element, so the length test
                                // holds for any non-empty reply: every non-empty answer, with or
                                // without a pipe, skips the row.
                                String[] retornoBusca = consultaSituacaoNF.Split(Convert.ToChar("|"));
                                if (retornoBusca.Length > 0)
                                    carregaNF = false;
                            }
                        }

                        if (carregaNF)
                        {
                            // The root body is reset to the template before each row, so every row
                            // starts from the unchanged text whatever the previous row left in
                            // Body. The code is inserted first, then the XML is built, then the
                            // recipients are read.
                            rootSection.Body = strBody;
                            rootSection.InsereCodigoNotaFiscal(row);
                            strNFeXML = rootSection.MontaXML(row);
                            eMailDestinatarios = rootSection.DevolveEmails();

                            try
                            {
                                // The whole generated document passes through RetiraEspeciais
                                // again, which also strips every tab and line break. A throw from
                                // EnviaNotaFiscal is logged here, and the loop moves on to the
                                // next row.
                                EnviaNotaFiscal(RetiraEspeciais(strNFeXML), eMailDestinatarios, transporte);
                            }
                            catch (Exception ex)
                            {
                                if (!System.Diagnostics.EventLog.SourceExists("midaTra"))
                                    System.Diagnostics.EventLog.CreateEventSource("midaTra", "Application");

                                System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                                log.Source = "midaTra";
                                log.WriteEntry("Erro: " + ex.Message);
                            }
                            // In single mode the pass ends after the first row handed to
                            // EnviaNotaFiscal, whether or not it succeeded; rows skipped by the
                            // situation check do not count. The remaining rows wait for later
                            // passes.
                            if (unitario)
                                break;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Any other failure in the pass, such as a layout error or a missing setting,
                    // is logged with its full stack trace as an Error entry under the NomeSource
                    // setting, and the loop then waits for the next pass.
                    if (! System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                        System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                    System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                    log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                    log.WriteEntry("Falha no serviço, descrição do erro: " + ex.ToString(), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Second thread entry point, with the same Transporte argument and wait rule as
        /// ProcessaNotas. Each pass runs the ConsultaCancelamento query on the ODBC connection, or
        /// on the OLE DB one when transporte.oleDbConnection is set; the two branches below follow
        /// the same steps with different provider types. For each row it either asks the service to
        /// cancel without a signature or builds, signs and sends a cancNFe document, then marks the
        /// row when GravaRetorno is on.
        /// </summary>
        public static void CancelaNotas(object transp)
        {
            String strNumeroNF = string.Empty;
            String strNumeroSerie = string.Empty;
            String strConsultaCancelamento = string.Empty;
            String strColunaCancelamento = string.Empty;
            String strColunaSerie = string.Empty;
            Transporte transporte = (Transporte)transp;
            // This local reader hides the static field inside this method; both read the same
            // application settings.
            System.Configuration.AppSettingsReader v_appSettings = new System.Configuration.AppSettingsReader();
            DataTable dt = null;
            OdbcCommand comm = null;
            OdbcDataAdapter adap = null;
            lormeRoNFe.lormeRoNFe lormeRoCancel = null;
            OleDbCommand commDeFoxPro = null;
            OleDbDataAdapter adapDeFoxPro = null;

            // Same interval and stop rule as the ProcessaNotas loop.
            while (transporte.fimThread.WaitOne(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.Tempo", typeof(string))) * 1000, false) == false)
            {
                try
                {
                    // All settings are read again on each pass. The query must return the columns
                    // named by ColunaCancelamento and ColunaSerie, plus JUSTIFICATIVA, and the
                    // number and series must convert to Int32.
                    strConsultaCancelamento = v_appSettings.GetValue("lormero.midaTra.ConsultaCancelamento", typeof(string)).ToString();

                    strColunaCancelamento = v_appSettings.GetValue("lormero.midaTra.ColunaCancelamento", typeof(string)).ToString();
                    strColunaSerie = v_appSettings.GetValue("lormero.midaTra.ColunaSerie", typeof(string)).ToString();

                    int empresa = Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)));
                    // The same AssinaAutomaticamente setting that makes EnviaNotaFiscal sign new
                    // notes makes this method sign cancellations.
                    Boolean CancelarAutomatico = Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.Assinatura.AssinaAutomaticamente", typeof(bool)));

                    // gravaRetorno is reset for each row, so a row whose cancel throws is not
                    // marked even after an earlier row of the pass was.
                    bool gravaRetorno = false;
                    
                    // When oleDbConnection is set, the OLE DB provider is used for both the read
                    // and the update; otherwise OdbcDbConnection serves both.
                    if (transporte.oleDbConnection == null)
                    {
                        comm = new OdbcCommand(strConsultaCancelamento, transporte.OdbcDbConnection);
                        adap = new OdbcDataAdapter(comm);

                        dt = new DataTable();
                        // Fill opens the connection if it is closed and restores that state
                        // afterwards, so the whole result is in memory before any service call is
                        // made.
                        adap.Fill(dt);

                        lormeRoCancel = new lormeRoNFe.lormeRoNFe();

                        foreach (DataRow row in dt.Rows)
                        {
                            gravaRetorno = false;
                            // Kept as strings so the update below can bind them; a value that is
                            // not numeric throws at the first Convert.ToInt32 applied to it.
                            strNumeroNF = row[strColunaCancelamento].ToString();
                            strNumeroSerie = row[strColunaSerie].ToString();
                            if (!CancelarAutomatico)
                            {
                                // The unsigned cancel has no catch of its own: a failure here
                                // reaches the outer catch, which ends the pass and leaves this row
                                // and all later rows for the next pass. The justification is
                                // cleaned by RetiraEspeciais first.
                                lormeRoCancel.CancelarNotaFiscalEletronicaNaoAssinada(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))), Convert.ToInt32(row[strColunaCancelamento]), RetiraEspeciais(row["JUSTIFICATIVA"].ToString()), 1, Convert.ToInt32(strNumeroSerie));
                                gravaRetorno = true;
                            }
                            else
                            {
                                string strNFeXML = "";
                                string strAssinadaXML = "";

                                try
                                {
                                    // The certificate is loaded from the file in ArquivoDigital
                                    // for every row, with its password decrypted from the
                                    // Assinatura.Codigo setting by Decrypt. Any failure from here
                                    // up to the cancel call lands in the catch below.
                                    System.Security.Cryptography.X509Certificates.X509Certificate2 myCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(v_appSettings.GetValue("lormero.midaTra.Assinatura.ArquivoDigital", typeof(string)).ToString(), Decrypt(v_appSettings.GetValue("lormero.midaTra.Assinatura.Codigo", typeof(string)).ToString(), "<encryption-key>", true));
                                    midaTra.AssinaturaDigital myAss = new AssinaturaDigital();

                                    //Monta o xml do cancelamento a ser assinado
                                    strNFeXML = lormeRoCancel.ConsultaSerieNFe(empresa, Convert.ToInt32(strNumeroNF), false, Convert.ToInt32(strNumeroSerie));

                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(strNFeXML);
                                    XPathNavigator nav = doc.CreateNavigator();
                                    XmlNamespaceManager manager = new XmlNamespaceManager(nav.NameTable);
                                    manager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                                    string chNFe = "";
                                    XPathNodeIterator it = nav.Select("//nfe:NFe/nfe:infNFe", manager);
                                    it.MoveNext();
                                    // The infNFe Id is the letters NFe followed by the access key,
                                    // so Substring(3) keeps only the key: "NFe" plus 44 digits
                                    // gives the 44 digits. An Id shorter than three characters
                                    // throws.
                                    chNFe = it.Current.GetAttribute("Id", "").Substring(3);

                                    string tpAmb = "";
                                    it = nav.Select("//nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpAmb", manager);
                                    it.MoveNext();
                                    // tpAmb is copied unchanged, so the cancellation names the
                                    // same environment as the note.
                                    tpAmb = it.Current.Value;

                                    string nProt = string.Empty;

                                    // The same XmlDocument is reloaded with the status reply for
                                    // that key. A new navigator and namespace manager are created
                                    // because the old navigator pointed into the replaced content.
                                    doc.LoadXml(lormeRoCancel.ConsultaNFeSefazXML(chNFe, 1, Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)))));
                                    nav = doc.CreateNavigator();
                                    manager = new XmlNamespaceManager(nav.NameTable);
                                    manager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                                    it = nav.Select("//nfe:retConsSitNFe/nfe:infProt/nfe:nProt", manager);
                                    it.MoveNext();
                                    // nProt, the protocol number from infProt in the status reply,
                                    // goes into the cancellation; the reply must contain
                                    // retConsSitNFe/infProt/nProt in the nfe namespace.
                                    nProt = it.Current.Value;

                                    StringWriter stringwriter = new StringWriter();
                                    XmlWriter writer = new XmlTextWriter(stringwriter);
                                    // Builds the cancellation request by hand: cancNFe with its
                                    // namespace and versao 2.00, holding infCanc with tpAmb,
                                    // xServ, chNFe, nProt and xJust in that order.
                                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                                    writer.WriteStartElement("cancNFe");
                                    EscreverAtributo(writer, "xmlns", "http://www.portalfiscal.inf.br/nfe");
                                    EscreverAtributo(writer, "versao", "2.00");

                                    writer.WriteStartElement("infCanc");
                                    // The infCanc Id is "ID" followed by the access key, and
                                    // infCanc is the element named to Assinar below.
                                    EscreverAtributo(writer, "Id", "ID" + chNFe);
                                    writer.WriteElementString("tpAmb", tpAmb);
                                    writer.WriteElementString("xServ", "CANCELAR");
                                    writer.WriteElementString("chNFe", chNFe);
                                    writer.WriteElementString("nProt", nProt);
                                    writer.WriteElementString("xJust", RetiraEspeciais(row["JUSTIFICATIVA"].ToString()));

                                    //Fecha as tags infCanc, cancNfe
                                    writer.WriteEndElement();
                                    writer.WriteEndElement();

                                    strNFeXML = stringwriter.ToString();
                                    // The built text and the infCanc element name are passed to
                                    // Assinar with the certificate, and its result is what the
                                    // service receives.
                                    strAssinadaXML = myAss.Assinar(strNFeXML, "infCanc", myCert);
                                    // The row is marked only when the service accepts the cancel.
                                    gravaRetorno = lormeRoCancel.CancelarNotaFiscalEletronicaAssinada(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))), strAssinadaXML, Convert.ToInt32(strNumeroNF), Convert.ToInt32(strNumeroSerie));
                                }
                                catch (Exception ex)
                                {
                                    // The infCpl empty-string schema error is skipped without
                                    // logging. gravaRetorno stays false for this row.
                                    if (ex.Message.IndexOf("infCpl' element is") > 0 && ex.Message.IndexOf("The value '' is invalid according to its datatype 'String'") > 0)
                                        Console.Write("");
                                    else
                                    {
                                        if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                                            System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                                        System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                                        log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                                        log.WriteEntry("Falha no serviço assinando Cancelamento da NF eltrônica: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + strNumeroNF, EventLogEntryType.Error);
                                    }
                                }
                            }

                            try
                            {
                                // GravaRetorno is read as a string and parsed with
                                // Convert.ToBoolean; a missing or invalid value throws here and is
                                // logged by this catch, not the outer one, so the loop moves on to
                                // the next row.
                                if (gravaRetorno && Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.GravaRetorno", typeof(string))))
                                {
                                    String strUpdate = string.Empty;
                                    OdbcCommand cmd = null;

                                    // For companies other than 10007, the update only touches rows
                                    // still PEND_LORMERO with STATUS_NF CAN, so running it again
                                    // is harmless once the row has moved on.
                                    if (Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))) == 10007)
                                        strUpdate = "UPDATE DADOSCANCELAMENTO SET RETORNONF = 'OK', SITUACAONF = 'PEND_CLIENTE' WHERE NUMERONF = ?";
                                    else
                                        strUpdate = "UPDATE PUB.QueryDadosNfe SET STATUS_TRANSACAO = 'PEND_ELTALIO' WHERE STATUS_TRANSACAO = 'PEND_LORMERO' AND STATUS_NF = 'CAN' AND NUMERO_NOTA = ?";

                                    // ODBC binds ? by position, so the single parameter supplies
                                    // the note number, as a string, to NUMERONF or NUMERO_NOTA.
                                    cmd = new OdbcCommand(strUpdate, transporte.OdbcDbConnection);
                                    cmd.Parameters.AddWithValue("?", strNumeroNF);
                                    cmd.ExecuteNonQuery();
                                    cmd.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                                    System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                                System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                                log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                                log.WriteEntry("Falha gravando retorno do processamento da NF-e NÃO Assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: ", EventLogEntryType.Error);
                            }
                        }
                    }
                    else
                    {
                        // The OLE DB branch repeats the ODBC branch step by step, using
                        // transporte.oleDbConnection for both the query and the update.
                        commDeFoxPro = new System.Data.OleDb.OleDbCommand(strConsultaCancelamento, transporte.oleDbConnection);
                        adapDeFoxPro = new OleDbDataAdapter(commDeFoxPro);

                        dt = new DataTable();
                        adapDeFoxPro.Fill(dt);

                        lormeRoCancel = new lormeRoNFe.lormeRoNFe();

                        foreach (DataRow row in dt.Rows)
                        {
                            gravaRetorno = false;
                            strNumeroNF = row[strColunaCancelamento].ToString();
                            strNumeroSerie = row[strColunaSerie].ToString();
                            if (!CancelarAutomatico)
                            {
                                // The same unsigned cancel as in the ODBC branch, with the series
                                // converted straight from the row; a failure again ends the pass
                                // through the outer catch.
                                lormeRoCancel.CancelarNotaFiscalEletronicaNaoAssinada(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))), Convert.ToInt32(row[strColunaCancelamento]), RetiraEspeciais(row["JUSTIFICATIVA"].ToString()), 1, Convert.ToInt32(row[strColunaSerie]));
                                gravaRetorno = true;
                            }
                            else
                            {
                                string strNFeXML = "";
                                string strAssinadaXML = "";

                                try
                                {
                                    System.Security.Cryptography.X509Certificates.X509Certificate2 myCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(v_appSettings.GetValue("lormero.midaTra.Assinatura.ArquivoDigital", typeof(string)).ToString(), Decrypt(v_appSettings.GetValue("lormero.midaTra.Assinatura.Codigo", typeof(string)).ToString(), "<encryption-key>", true));
                                    midaTra.AssinaturaDigital myAss = new AssinaturaDigital();

                                    //Monta o xml do cancelamento a ser assinado
                                    strNFeXML = lormeRoCancel.ConsultaSerieNFe(empresa, Convert.ToInt32(strNumeroNF), false, Convert.ToInt32(strNumeroSerie));

                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(strNFeXML);
                                    XPathNavigator nav = doc.CreateNavigator();
                                    XmlNamespaceManager manager = new XmlNamespaceManager(nav.NameTable);
                                    manager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                                    string chNFe = "";
                                    XPathNodeIterator it = nav.Select("//nfe:NFe/nfe:infNFe", manager);
                                    it.MoveNext();
                                    chNFe = it.Current.GetAttribute("Id", "").Substring(3);

                                    string tpAmb = "";
                                    it = nav.Select("//nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpAmb", manager);
                                    it.MoveNext();
                                    tpAmb = it.Current.Value;

                                    string nProt = string.Empty;

                                    doc.LoadXml(lormeRoCancel.ConsultaNFeSefazXML(chNFe, 1, Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)))));
                                    nav = doc.CreateNavigator();
                                    manager = new XmlNamespaceManager(nav.NameTable);
                                    manager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                                    it = nav.Select("//nfe:retConsSitNFe/nfe:infProt/nfe:nProt", manager);
                                    it.MoveNext();
                                    nProt = it.Current.Value;

                                    StringWriter stringwriter = new StringWriter();
                                    XmlWriter writer = new XmlTextWriter(stringwriter);
                                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                                    writer.WriteStartElement("cancNFe");
                                    EscreverAtributo(writer, "xmlns", "http://www.portalfiscal.inf.br/nfe");
                                    EscreverAtributo(writer, "versao", "2.00");

                                    writer.WriteStartElement("infCanc");
                                    EscreverAtributo(writer, "Id", "ID" + chNFe);
                                    writer.WriteElementString("tpAmb", tpAmb);
                                    writer.WriteElementString("xServ", "CANCELAR");
                                    writer.WriteElementString("chNFe", chNFe);
                                    writer.WriteElementString("nProt", nProt);
                                    writer.WriteElementString("xJust", RetiraEspeciais(row["JUSTIFICATIVA"].ToString()));

                                    //Fecha as tags infCanc, cancNfe
                                    writer.WriteEndElement();
                                    writer.WriteEndElement();

                                    strNFeXML = stringwriter.ToString();
                                    strAssinadaXML = myAss.Assinar(strNFeXML, "infCanc", myCert);
                                    gravaRetorno = lormeRoCancel.CancelarNotaFiscalEletronicaAssinada(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))), strAssinadaXML, Convert.ToInt32(strNumeroNF), Convert.ToInt32(strNumeroSerie));
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message.IndexOf("infCpl' element is") > 0 && ex.Message.IndexOf("The value '' is invalid according to its datatype 'String'") > 0)
                                        Console.Write("");
                                    else
                                    {
                                        if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                                            System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                                        System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                                        log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                                        log.WriteEntry("Falha no serviço assinando Cancelamento da NF eltrônica: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + strNumeroNF, EventLogEntryType.Error);
                                    }
                                }
                            }

                            try
                            {
                                if (gravaRetorno && Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.GravaRetorno", typeof(string))))
                                {
                                    String strUpdate = string.Empty;
                                    OleDbCommand cmdDeFoxPro = null;

                                    if (Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))) == 10007)
                                        strUpdate = "UPDATE DADOSCANCELAMENTO SET RETORNONF = 'OK', SITUACAONF = 'PEND_CLIENTE' WHERE NUMERONF = ?";
                                    else
                                        strUpdate = "UPDATE PUB.QueryDadosNfe SET STATUS_TRANSACAO = 'PEND_ELTALIO' WHERE STATUS_TRANSACAO = 'PEND_LORMERO' AND STATUS_NF = 'CAN' AND NUMERO_NOTA = ?";

                                    // OLE DB also binds ? by position, so the one parameter fills
                                    // the note number in either UPDATE.
                                    cmdDeFoxPro = new OleDbCommand(strUpdate, transporte.oleDbConnection);
                                    cmdDeFoxPro.Parameters.AddWithValue("?", strNumeroNF);
                                    cmdDeFoxPro.ExecuteNonQuery();
                                    cmdDeFoxPro.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                                    System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                                System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                                log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                                log.WriteEntry("Falha gravando retorno do processamento da NF-e NÃO Assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: ", EventLogEntryType.Error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                        System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                    System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                    log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                    log.WriteEntry("Falha no serviço registrando cancelamento NF: " + strNumeroNF + " descrição erro: " + ex.ToString(), EventLogEntryType.Error);
                }
                finally
                {
                    // The ODBC and the OLE DB command and adapter are both disposed here.
                    if (dt != null) dt.Dispose();
                    if (adap != null) adap.Dispose();
                    if (comm != null) comm.Dispose();
                    if (adapDeFoxPro != null) adapDeFoxPro.Dispose();
                    if (commDeFoxPro != null) commDeFoxPro.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes one attribute whose text form is chosen by the runtime type of valor: XmlConvert
        /// gives culture-independent text for Boolean, Double, Decimal, Int32 and Int64, and other
        /// values use ToString. The MinValue of a numeric type and an empty string mean "no value"
        /// and write nothing: (writer, "versao", "2.00") writes versao="2.00", while (writer, "n",
        /// int.MinValue) writes no attribute. A null valor throws at GetType.
        /// </summary>
        private static void EscreverAtributo(XmlWriter writer, string nomeAtributo, object valor)
        {
            switch (valor.GetType().Name)
            {
                case "Boolean":
                    // XmlConvert writes booleans in lower case, so true gives "true", not "True".
                    writer.WriteAttributeString(nomeAtributo, XmlConvert.ToString((System.Boolean)valor));
                    return;
                case "Double":
                    double tmpDouble = (System.Double)valor;
                    // double.MinValue is skipped; any other value, for example 1.5, is written as
                    // "1.5" whatever the thread culture.
                    if (tmpDouble != double.MinValue)
                        writer.WriteAttributeString(nomeAtributo, XmlConvert.ToString(tmpDouble));
                    return;
                case "Decimal":
                    Decimal tmpDecimal = (System.Decimal)valor;
                    if (tmpDecimal != Decimal.MinValue)
                        writer.WriteAttributeString(nomeAtributo, XmlConvert.ToString(tmpDecimal));
                    return;
                case "int":
                case "Int32":
                    int tmpInt32 = (System.Int32)valor;
                    if (tmpInt32 != int.MinValue)
                        writer.WriteAttributeString(nomeAtributo, XmlConvert.ToString(tmpInt32));
                    return;
                case "long":
                case "Int64":
                    long tmpInt64 = (System.Int64)valor;
                    if (tmpInt64 != long.MinValue)
                        writer.WriteAttributeString(nomeAtributo, XmlConvert.ToString(tmpInt64));
                    return;
                default:
                    // Strings and all other types land here; ToString must yield non-empty text
                    // for the attribute to appear.
                    String tmpString = valor.ToString();
                    if (tmpString != String.Empty)
                        writer.WriteAttributeString(nomeAtributo, tmpString);
                    return;
            }
        }

        public static String GetConnectionString()
        {
            // Decrypts the ConexaoBaseDeDados setting with hashing on; the setting must hold
            // Base64 text that was encrypted with the matching key.
            return Decrypt(v_appSettings.GetValue("lormero.midaTra.ConexaoBaseDeDados", typeof(string)).ToString(), "<encryption-key>", true);
        }
		
		
        /// <summary>
        /// Reverses Triple DES encryption of a Base64 string and returns the plaintext decoded as
        /// UTF-8. With useHashing, the key is the MD5 digest of the key text; without it, the UTF-8
        /// bytes of the key text are used directly.
        /// </summary>
        private static string Decrypt(string toDecrypt, string key, bool useHashing)
        {
            byte[] keyArray;
            // Text that is not valid Base64 throws FormatException here.
            byte[] toDecryptArray = System.Convert.FromBase64String(toDecrypt);

            if (useHashing)
            {
                System.Security.Cryptography.MD5CryptoServiceProvider hashmd5 =
                 new System.Security.Cryptography.MD5CryptoServiceProvider();
                // MD5 yields 16 bytes, which Triple DES takes as a two-part key. In the unhashed
                // branch, the key text must encode to exactly 16 or 24 bytes, or the Key setter
                // below throws.
                keyArray = hashmd5.ComputeHash(ASCIIEncoding.UTF8.GetBytes(key));
            }
            else
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);

            System.Security.Cryptography.TripleDESCryptoServiceProvider tdes = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            // ECB with PKCS7 padding needs no IV; both settings must match the ones used for
            // encryption, or the final block fails to unpad or yields the wrong text.
            tdes.Mode = System.Security.Cryptography.CipherMode.ECB;
            tdes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            System.Security.Cryptography.ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            // The decrypted bytes are decoded as UTF-8, so the plaintext must have been UTF-8 when
            // it was encrypted.
            return System.Text.Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Takes one generated NF-e, reshapes each item's tax groups, reads nNF and serie,
        /// serializes and rewrites the text, then submits it unsigned or signed according to
        /// AssinaAutomaticamente. After a successful submission it marks the source row when
        /// GravaRetorno is on. Most parse, sign and submit failures are logged here, with the XML
        /// written to a file named by the current tick count; errors in the tax rewrite are not
        /// caught here and reach the caller.
        /// </summary>
        public static void EnviaNotaFiscal(String strNFeXML, String streMailDestinatario, Transporte transporte)
        {
            Boolean assina = Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.Assinatura.AssinaAutomaticamente", typeof(bool)));
            lormeRoNFe.lormeRoNFe lormeRo = new lormeRoNFe.lormeRoNFe();
            XmlDocument doc = new XmlDocument();
            String strToFile = string.Empty;

            try
            {
                // An unparsable document is logged and written as it was received to
                // AplicationPath plus the tick count and .xml, and the method returns with nothing
                // submitted or marked.
                doc.LoadXml(strNFeXML);
            }
            catch (Exception ex)
            {
                if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                    System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                strToFile = DateTime.Now.Ticks.ToString();
                log.WriteEntry("Falha no serviço carregando XML gerado: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml", EventLogEntryType.Error);

                StreamWriter myWriter = new StreamWriter(v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml");
                myWriter.Write(strNFeXML);
                myWriter.Close();

                return;
            }

            //tratamento do xml comtemplando as manipulações diferentes dependendo da situação tributária de PIS COFINS E ICMS.


            XPathNavigator nav = doc.CreateNavigator();
            XmlNamespaceManager manager = new XmlNamespaceManager(nav.NameTable);
            manager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

            // The path is absolute, so the root must be an NFe element in the nfe namespace;
            // otherwise no items are found and the whole tax rewrite is skipped.
            XPathNodeIterator itDet = nav.Select("/nfe:NFe/nfe:infNFe/nfe:det", manager);
            
            while (itDet.MoveNext())
            {
                //ICMS
                XPathNodeIterator itCST = itDet.Current.Select("nfe:imposto/nfe:ICMS/nfe:ICMSTAG/nfe:CST", manager);
                // Each item's ICMS fields arrive inside an ICMSTAG element; this loop replaces it
                // with a new element named from the CST and moves the children across. CST 40, 41
                // and 50 all map to ICMS40, and any other code is appended to ICMS, so CST 00
                // gives ICMS00 and 60 gives ICMS60.
                while (itCST.MoveNext())
                {
                    string nome = itCST.Current.Value;

                    if (nome == "40" || nome == "41" || nome == "50")
                        nome = "40";

                    // MoveToParent moves the iterator's own current node from CST up to ICMSTAG;
                    // oldICMS is the same iterator under another name, so it now points at the
                    // element to be replaced.
                    itCST.Current.MoveToParent();
                    XPathNodeIterator oldICMS = itCST;

                    XPathNodeIterator itICMS = itDet.Current.Select("nfe:imposto/nfe:ICMS", manager);
                    itICMS.MoveNext();
                    // The new element is appended last under ICMS with an empty namespace, which
                    // is why an xmlns="" appears in the serialized text and is stripped later.
                    itICMS.Current.AppendChildElement("", "ICMS" + nome, "", "");

                    // Two steps over ICMS's element children reach the second one, which is the
                    // new element only when ICMSTAG was ICMS's sole element child.
                    itICMS = itICMS.Current.SelectChildren(XPathNodeType.Element);
                    itICMS.MoveNext();
                    itICMS.MoveNext();

                    // Each child of ICMSTAG is copied by prefix, name, namespace and text value,
                    // so leaf elements arrive as they were while a nested element would become
                    // plain text. Each name is also echoed to the console.
                    XPathNodeIterator itChild = oldICMS.Current.SelectChildren(XPathNodeType.Element);
                    while (itChild.MoveNext())
                    {
                        System.Console.Write(itChild.Current.Name);
                        itICMS.Current.AppendChildElement(itChild.Current.Prefix, itChild.Current.LocalName, itChild.Current.NamespaceURI, itChild.Current.Value);
                    }

                    // ICMSTAG is deleted once its children are copied, so ICMS/ICMSTAG/CST=00
                    // becomes ICMS/ICMS00/CST=00.
                    oldICMS.Current.DeleteSelf();
                }

                //IPI
                itCST = itDet.Current.Select("nfe:imposto/nfe:IPI/nfe:IPITAG/nfe:CST", manager);
                while (itCST.MoveNext())
                {
                    string nome = itCST.Current.Value;

                    // IPI CST 00, 49, 50 and 99 select IPITrib, and every other code selects
                    // IPINT.
                    if (nome == "00" || nome == "49" || nome == "50" || nome == "99")
                        nome = "IPITrib";
                    else
                        nome = "IPINT";

                    itCST.Current.MoveToParent();
                    XPathNodeIterator oldIPI = itCST;

                    XPathNodeIterator itIPI = itDet.Current.Select("nfe:imposto/nfe:IPI", manager);
                    itIPI.MoveNext();
                    itIPI.Current.AppendChildElement("", nome, "", "");

                    // Three steps reach the third element child of IPI, so the new element is
                    // found only when IPI held exactly two element children before it, IPITAG and
                    // one other.
                    itIPI = itIPI.Current.SelectChildren(XPathNodeType.Element);
                    itIPI.MoveNext();
                    itIPI.MoveNext();
                    itIPI.MoveNext();

                    XPathNodeIterator itChild = oldIPI.Current.SelectChildren(XPathNodeType.Element);
                    while (itChild.MoveNext())
                    {
                        System.Console.Write(itChild.Current.Name);
                        itIPI.Current.AppendChildElement(itChild.Current.Prefix, itChild.Current.LocalName, itChild.Current.NamespaceURI, itChild.Current.Value);
                    }

                    oldIPI.Current.DeleteSelf();
                }

                //PIS
                itCST = itDet.Current.Select("nfe:imposto/nfe:PIS/nfe:PISTAG/nfe:CST", manager);
                while (itCST.MoveNext())
                {
                    string nome = itCST.Current.Value;

                    // PIS CST 01 maps to PISAliq, 03 to PISQtde, 04 and 06 to 09 to PISNT, and
                    // anything else, including 02 and 05, to PISOutr. As with ICMS, the new
                    // element is reached as the second child, so PISTAG must be the only element
                    // child of PIS.
                    if (nome == "01")
                        nome = "PISAliq";
                    else if (nome == "03")
                        nome = "PISQtde";
                    else if (nome == "04" || nome == "06" || nome == "07" || nome == "08" || nome == "09")
                        nome = "PISNT";
                    else
                        nome = "PISOutr";

                    itCST.Current.MoveToParent();
                    XPathNodeIterator oldPIS = itCST;

                    XPathNodeIterator itPIS = itDet.Current.Select("nfe:imposto/nfe:PIS", manager);
                    itPIS.MoveNext();
                    itPIS.Current.AppendChildElement("", nome, "", "");

                    itPIS = itPIS.Current.SelectChildren(XPathNodeType.Element);
                    itPIS.MoveNext();
                    itPIS.MoveNext();

                    XPathNodeIterator itChild = oldPIS.Current.SelectChildren(XPathNodeType.Element);
                    while (itChild.MoveNext())
                    {
                        System.Console.Write(itChild.Current.Name);
                        itPIS.Current.AppendChildElement(itChild.Current.Prefix, itChild.Current.LocalName, itChild.Current.NamespaceURI, itChild.Current.Value);
                    }

                    oldPIS.Current.DeleteSelf();
                }

                //COFINS
                itCST = itDet.Current.Select("nfe:imposto/nfe:COFINS/nfe:COFINSTAG/nfe:CST", manager);
                while (itCST.MoveNext())
                {
                    string nome = itCST.Current.Value;

                    // COFINS sends 02 to COFINSAliq together with 01, while PIS sends 02 to
                    // PISOutr; 03 gives COFINSQtde, 04 and 06 to 09 give COFINSNT, and anything
                    // else gives COFINSOutr. COFINSTAG must be the only element child of COFINS.
                    if (nome == "01" || nome == "02")
                        nome = "COFINSAliq";
                    else if (nome == "03")
                        nome = "COFINSQtde";
                    else if (nome == "04" || nome == "06" || nome == "07" || nome == "08" || nome == "09")
                        nome = "COFINSNT";
                    else
                        nome = "COFINSOutr";

                    itCST.Current.MoveToParent();
                    XPathNodeIterator oldCOFINS = itCST;

                    XPathNodeIterator itCOFINS = itDet.Current.Select("nfe:imposto/nfe:COFINS", manager);
                    itCOFINS.MoveNext();
                    itCOFINS.Current.AppendChildElement("", nome, "", "");

                    itCOFINS = itCOFINS.Current.SelectChildren(XPathNodeType.Element);
                    itCOFINS.MoveNext();
                    itCOFINS.MoveNext();

                    XPathNodeIterator itChild = oldCOFINS.Current.SelectChildren(XPathNodeType.Element);
                    while (itChild.MoveNext())
                    {
                        System.Console.Write(itChild.Current.Name);
                        itCOFINS.Current.AppendChildElement(itChild.Current.Prefix, itChild.Current.LocalName, itChild.Current.NamespaceURI, itChild.Current.Value);
                    }

                    oldCOFINS.Current.DeleteSelf();
                }
            }


            String strNumeroNF = "";
            XPathNodeIterator itIdentidade;

            // Number and series are taken from ide for the status update at the end.
            itIdentidade = nav.Select("/nfe:NFe/nfe:infNFe/nfe:ide/nfe:nNF", manager);
            itIdentidade.MoveNext();
            strNumeroNF = itIdentidade.Current.Value;

            String strSerie = "";

            itIdentidade = nav.Select("/nfe:NFe/nfe:infNFe/nfe:ide/nfe:serie", manager);
            itIdentidade.MoveNext();
            strSerie = itIdentidade.Current.Value;

            //retirada de namespace de dentro do arquivo, para evitar problemas no no servidor
            strNFeXML = doc.OuterXml;
            strNFeXML = strNFeXML.Substring(0, 50) + strNFeXML.Substring(50).Replace("xmlns=\"http://www.portalfiscal.inf.br/nfe\"", "").Replace(" xmlns=\"\"", "");

            //alteração para informações adicionais, caso tenhamos <>, pois o xml não valida com esses caracter na informação
            strNFeXML = strNFeXML.Replace("<infAdProd>", "<infAdProd><![CDATA[");
            // With the line above, the content of every infAdProd element is wrapped in a CDATA
            // section; only tags written exactly as <infAdProd>, with no attributes, are matched.
            strNFeXML = strNFeXML.Replace("</infAdProd>", "]]></infAdProd>");

            // Set only after the service call returns without throwing; it gates the status
            // update.
            Boolean gravaRetorno = false;

            if (! assina)
            {
                try
                {
                    // Unsigned submission of the company code, the prepared XML and the e-mail
                    // recipients.
                    lormeRo.IncluirNotaFiscalEletronicaNaoAssinada(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)) ), strNFeXML, streMailDestinatario);
                    gravaRetorno = true;
                }
                catch (Exception ex)
                {
                    // The infCpl empty-string schema error has its own handling: companies 10005
                    // and 10006 ignore it silently, other companies log it, and in both cases no
                    // XML file is written and gravaRetorno stays false.
                    if (ex.Message.IndexOf("infCpl' element is") > 0 && ex.Message.IndexOf("The value '' is invalid according to its datatype 'String'") > 0)
                    {
                        if (Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))) != 10005 && Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))) != 10006) 
                        {
                        if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                            System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                        System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                        log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                        strToFile = DateTime.Now.Ticks.ToString();
                        log.WriteEntry("Falha no serviço registrando NF eletrônica NÃO Assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + strToFile + ".xml", EventLogEntryType.Error);
                        }
                        else
                            Console.Write("");
                    }
                    else
                    {
                        if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                            System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                        System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                        log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                        strToFile = DateTime.Now.Ticks.ToString();
                        log.WriteEntry("Falha no serviço registrando NF eletrônica NÃO Assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + strToFile + ".xml", EventLogEntryType.Error);

                        // Nova versão -  Vai gravar o xml se der erro agora. 
                        StreamWriter myWriter = new StreamWriter(v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml");
                        // The file holds the prepared text, after namespace removal and CDATA
                        // wrapping, not the XML as it was received.
                        myWriter.Write(strNFeXML);
                        myWriter.Close();
                    }
                }

                try
                {
                    // The same GravaRetorno rule as in CancelaNotas; any failure in this block is
                    // logged by its own catch.
                    if (gravaRetorno && Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.GravaRetorno", typeof(string))))
                    {
                        String strEnvia = string.Empty;
                        OdbcCommand cmd = null;
                        OleDbCommand commDeFoxPro = null;
                        String[] parametros = null;

                        // Company 10007 marks IDENTIFICACAONFE by number alone, while other
                        // companies mark PUB.QueryDadosNfe by series and number. The ?
                        // placeholders are positional, so the parameters are added in array order:
                        // series "1" and number "123" set the row where SERIE = '1' and
                        // NUMERO_NOTA = '123'.
                        if (Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))) == 10007)
                        {
                            strEnvia = "UPDATE IDENTIFICACAONFE SET RETORNONF = 'OK', SITUACAONF = 'PEND_CLIENTE' WHERE NUMERONF = ?";
                            parametros = new String[] { strNumeroNF };
                        }
                        else
                        {
                            strEnvia = "UPDATE PUB.QueryDadosNfe SET STATUS_TRANSACAO = 'PEND_ELTALIO' WHERE SERIE = ? AND NUMERO_NOTA = ?";
                            parametros = new String[] { strSerie, strNumeroNF };
                        }

                        // The update goes through whichever connection Transporte carries: OLE DB
                        // when it is set, ODBC otherwise.
                        if (transporte.oleDbConnection == null)
                        {
                            cmd = new OdbcCommand(strEnvia, transporte.OdbcDbConnection);
                            foreach (String parametro in parametros)
                                cmd.Parameters.AddWithValue("?", parametro);
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            commDeFoxPro = new OleDbCommand(strEnvia, transporte.oleDbConnection);
                            foreach (String parametro in parametros)
                                commDeFoxPro.Parameters.AddWithValue("?", parametro);
                            commDeFoxPro.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                        System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                    System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                    log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                    log.WriteEntry("Falha gravando retorno do processamento da NF-e NÃO Assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: ", EventLogEntryType.Error);
                }

            }
            else
            {
                String strNFeAssinada = string.Empty;

                try
                {
                    // Signed path: the certificate is loaded for each note as in CancelaNotas, and
                    // Assinar receives the infNFe element name. When signing throws,
                    // strNFeAssinada keeps its empty value for the submission that follows, and
                    // the infCpl schema error is skipped with no log entry or file.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 myCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(v_appSettings.GetValue("lormero.midaTra.Assinatura.ArquivoDigital", typeof(string)).ToString(), Decrypt(v_appSettings.GetValue("lormero.midaTra.Assinatura.Codigo", typeof(string)).ToString(), "<encryption-key>", true));
                    midaTra.AssinaturaDigital myAss = new AssinaturaDigital();

                    strNFeAssinada = myAss.Assinar(strNFeXML, "infNFe", myCert);
                }
                catch (Exception ex)
                {
                    if (ex.Message.IndexOf("infCpl' element is") > 0 && ex.Message.IndexOf("The value '' is invalid according to its datatype 'String'") > 0)
                        Console.Write("");
                    else
                    {
                        if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                            System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                        System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                        log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                        strToFile = DateTime.Now.Ticks.ToString();
                        log.WriteEntry("Falha no serviço assinando NF eltrônica: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml", EventLogEntryType.Error);

                        StreamWriter myWriter = new StreamWriter(v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml");
                        myWriter.Write(strNFeXML);
                        myWriter.Close();
                    }
                }

                try
                {
                    // Signed submission. On success gravaRetorno lets the status update below run;
                    // on failure the prepared unsigned text is logged by file name and written to
                    // disk.
                    lormeRo.IncluirNotaFiscalEletronicaAssinada(Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))), strNFeAssinada, streMailDestinatario);
                    gravaRetorno = true;
                }
                catch (Exception ex)
                {
                    if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                        System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                    System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                    log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                    strToFile = DateTime.Now.Ticks.ToString();
                    log.WriteEntry("Falha no serviço registrando NF eletrônica Assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: " + v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml", EventLogEntryType.Error);

                    // Nova versão -  Vai gravar o xml se der erro agora. 
                    StreamWriter myWriter = new StreamWriter(v_appSettings.GetValue("lormero.midaTra.AplicationPath", typeof(string)).ToString() + strToFile + ".xml");
                    myWriter.Write(strNFeXML);
                    myWriter.Close();
                }

                try
                {
                    if (gravaRetorno && Convert.ToBoolean(v_appSettings.GetValue("lormero.midaTra.GravaRetorno", typeof(string))))
                    {
                        String strEnvia = string.Empty;
                        OdbcCommand cmd = null;
                        OleDbCommand commDeFoxPro = null;
                        String[] parametros = null;

                        if (Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int))) == 10007) 
                        {
                            strEnvia = "UPDATE IDENTIFICACAONFE SET RETORNONF = 'OK', SITUACAONF = 'PEND_CLIENTE' WHERE NUMERONF = ?";
                            parametros = new String[] { strNumeroNF };
                        }
                        else
                        {
                            strEnvia = "UPDATE PUB.QueryDadosNfe SET STATUS_TRANSACAO = 'PEND_ELTALIO' WHERE SERIE = ? AND NUMERO_NOTA = ?";
                            parametros = new String[] { strSerie, strNumeroNF };
                        }

                        if (transporte.oleDbConnection == null)
                        {
                            cmd = new OdbcCommand(strEnvia, transporte.OdbcDbConnection);
                            foreach (String parametro in parametros)
                                cmd.Parameters.AddWithValue("?", parametro);
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            commDeFoxPro = new OleDbCommand(strEnvia, transporte.oleDbConnection);
                            foreach (String parametro in parametros)
                                commDeFoxPro.Parameters.AddWithValue("?", parametro);
                            commDeFoxPro.ExecuteNonQuery();
                        }
                    }
                }
                catch(Exception ex)
                {
                    if (!System.Diagnostics.EventLog.SourceExists(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
                        System.Diagnostics.EventLog.CreateEventSource(v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");

                    System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
                    log.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
                    log.WriteEntry("Falha gravando retorno do processamento da NF-e assinada: Descrição do erro: " + ex.ToString() + " NF eletrônica: ", EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// This maps accented Portuguese letters to plain ASCII and removes tabs and line breaks.
        /// For companies other than 10007 it strips the &amp; characters and keeps the other
        /// entities. For 10007 every &amp; that starts no entity is escaped as &amp;amp;.
        /// </summary>
        private static string RetiraEspeciais(string Campo)
        {
            // Only the listed accented vowels and ç are mapped, and all other non-ASCII characters
            // pass through unchanged; for example, "Ação" becomes "Acao".
            Campo = Campo.Replace("ç", "c").Replace("Ç", "C");
            Campo = Campo.Replace("Õ", "O").Replace("õ", "o").Replace("Ô", "O").Replace("ô", "o").Replace("Ó", "O").Replace("ó", "o").Replace("Ò", "O").Replace("ò", "o").Replace("Ö", "O").Replace("ö", "o");
            Campo = Campo.Replace("Ã", "A").Replace("ã", "a").Replace("Â", "A").Replace("â", "a").Replace("Á", "A").Replace("á", "a").Replace("À", "A").Replace("à", "a").Replace("Ä", "A").Replace("ä", "a");
            Campo = Campo.Replace("Ê", "E").Replace("ê", "e").Replace("É", "E").Replace("é", "e").Replace("È", "E").Replace("è", "e").Replace("Ë", "E").Replace("ë", "e");
            Campo = Campo.Replace("Î", "I").Replace("î", "i").Replace("Í", "I").Replace("í", "i").Replace("Ì", "I").Replace("ì", "i").Replace("Ï", "I").Replace("ï", "i");
            Campo = Campo.Replace("Û", "U").Replace("û", "u").Replace("Ú", "U").Replace("ú", "u").Replace("Ù", "U").Replace("ù", "u").Replace("Ü", "U").Replace("ü", "u");
            // Tabs and line breaks are removed outright, not replaced by spaces, so "a\r\nb"
            // becomes "ab"; on a whole XML document this also removes the whitespace between tags.
            Campo = Campo.Replace("\t", "").Replace("\n", "").Replace("\r", "");

            // The company code is read again on every call and decides how ampersands are handled.
            int empresa = Convert.ToInt32(v_appSettings.GetValue("lormero.midaTra.CodigoEmpresa", typeof(int)));
            // Company 10007 keeps every entity and escapes bare ampersands instead, so "A & B
            // &amp; C" becomes "A &amp; B &amp; C".
            if (empresa != 10007)
            {
                // The &amp; entity goes first, then any stray & that starts no other entity, so
                // escaped characters such as &lt; stay as they are.
                Campo = Campo.Replace("&amp;", "");
                // For other companies, "A & B &lt;c&gt; &amp; &nbsp;" loses the bare & and the
                // &amp; but keeps &lt; and &gt;, giving "A  B &lt;c&gt;  nbsp;", because nbsp is
                // not among the kept entities.
                Campo = System.Text.RegularExpressions.Regex.Replace(Campo, "&(?!(lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "");
            }
            else
                Campo = System.Text.RegularExpressions.Regex.Replace(Campo, "&(?!(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");

            return Campo;
        }
    }
}
