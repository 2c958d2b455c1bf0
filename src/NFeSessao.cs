/*
 * Holds four independently settable values, an SQL text, an XML text, a parent name and a
 * DataTable; each property reads and writes its own field with no checks or logic.
 */
using System.Data;

namespace midaTra
{
	class NFeSessao
	{
		private string m_strSQL;
		private string m_strXML;
		private string m_strPai;
		private DataTable m_objTabela; 

		public string SQL
		{
			get
			{
				return m_strSQL;
			}
			set
			{
				m_strSQL = value;
			}
		}
		public string XML
		{
			get
			{
				return m_strXML;
			}
			set
			{
				m_strXML = value;
			}
		}
		public string Pai
		{
			get
			{
				return m_strPai;
			}
			set
			{
				m_strPai = value;
			}
		}
		public DataTable Tabela
		{
			get
			{
				return m_objTabela;
			}
			set
			{
				m_objTabela = value;
			}
		}
	}
}
