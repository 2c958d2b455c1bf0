/*
 * Runs one SQL command against whichever connection the attached Transporte holds and loads the
 * result into a fresh DataTable. ExecuteQuery uses ODBC when OdbcDbConnection is set and OLE DB
 * otherwise. On any failure it writes the full exception to the Application event log, creating
 * the configured source if needed, and then rethrows. Transporte must be assigned before the call.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Configuration;
using System.Data.Odbc;
using System.Diagnostics;


namespace midaTra
{
	class Query
	{
		private static AppSettingsReader v_appSettings = new AppSettingsReader ();
		private string m_strCommand;
		private DataTable m_objTable;
		private Transporte transport;

		public string Command
		{
			get
			{
				return m_strCommand;
			}
			set
			{
				m_strCommand = value;
			}
		}
		public DataTable Table
		{
			get
			{
				return m_objTable;
			}
			set
			{
				m_objTable = value;
			}
		}
    public Transporte transporte {
      get {return this.transport;}
      set {this.transport = value;}
    }

		public Query()
		{
			m_strCommand = string.Empty;
			m_objTable = null;

		}
		public Query(string strCommand, Transporte transporte)
		{
			m_strCommand = strCommand;
			m_objTable = null;
			this.transporte = transporte;
		}

		public void ExecuteQuery()
		{
			OleDbCommand objOleCommand = null;
			OleDbDataAdapter objOleAdap = null;
			OdbcCommand objOdbcCommand = null;
			OdbcDataAdapter objOdbcAdap = null;
			try
			{
				// ODBC takes precedence when both connections are set. A null Transporte throws
				// inside the try, so it is also logged and rethrown.
				if (null == transporte.OdbcDbConnection)
				{
					objOleCommand = new OleDbCommand(m_strCommand, transporte.oleDbConnection);
					objOleAdap = new OleDbDataAdapter(objOleCommand);
					// Table is replaced before Fill runs, so a failed Fill leaves Table holding a
					// new, empty or partly filled table rather than the previous result.
					m_objTable = new DataTable();
					objOleAdap.Fill(m_objTable);
				}
				else
				{
					objOdbcCommand = new OdbcCommand(m_strCommand, transporte.OdbcDbConnection);
					objOdbcAdap = new OdbcDataAdapter(objOdbcCommand);
					m_objTable = new DataTable();
					objOdbcAdap.Fill(m_objTable);
				}
			}
			catch (Exception ex)
			{
				if (!EventLog.SourceExists (v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof (string)).ToString ()))
					EventLog.CreateEventSource (v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof (string)).ToString (), "Application");
				EventLog objEventLog = new EventLog ();
				objEventLog.Source = v_appSettings.GetValue("lormero.midaTra.NomeSource", typeof (string)).ToString ();
				objEventLog.WriteEntry("Falha no serviço executando query, descrição erro: " + ex.ToString(), EventLogEntryType.Error);
				// Only the message is carried forward; the original exception type and stack trace
				// survive only in the event log entry.
				throw new Exception (ex.Message);
			}
			finally
			{
				// Only the per-call commands and adapters are disposed; the connections stay open
				// and belong to Transporte.
				if (objOdbcAdap != null) objOdbcAdap.Dispose();
				if (objOdbcCommand != null) objOdbcCommand.Dispose();
				if (objOleAdap != null) objOleAdap.Dispose();
				if (objOleCommand != null) objOleCommand.Dispose();
			}
		}
	}
}
