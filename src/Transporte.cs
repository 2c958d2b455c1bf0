/*
 * Carries the connections that Query reads, which uses OdbcDbConnection when it is non-null and
 * oleDbConnection otherwise, plus a ManualResetEvent. Nothing here opens, closes or signals any of
 * them.
 */
using System.Data.Odbc;
using System.Data.OleDb;
using System.Threading;


namespace midaTra
{
  class Transporte
  {
    private ManualResetEvent fimThreadAtiva;
    private OleDbConnection v_oleDbConnection;
    private OdbcConnection v_OdbcDbConnection;
    public ManualResetEvent fimThread
    {
      get {return this.fimThreadAtiva; }
      set {this.fimThreadAtiva = value; }
    }
    public OleDbConnection oleDbConnection
    {
      get { return v_oleDbConnection; }
      set { v_oleDbConnection = value; }
    }
    public OdbcConnection OdbcDbConnection
    {
      get {return v_OdbcDbConnection;}
      set { v_OdbcDbConnection = value;}
    }
  }
}
