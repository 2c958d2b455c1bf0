using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.IO;
using System.Configuration;
using System.Diagnostics;

namespace midaTra
{
	/// <summary>
	/// One template section of the invoice XML; child sections are merged into the parent's body
	/// under ParentNode, and RootSection supplies the access-key values.
	/// </summary>
	class Section
	{
		private string m_strOuterNode;
		private string m_strBody;
		private string m_strParentNode;
		private string m_strNumeroAleatorio;
		private string m_strDigitoVerificador;
		private string[] m_strKeys;
		private Dictionary<string, Section> m_objInnerSections;
		private Query m_objQuery;
		private Query m_objQueryEmail;
		private DataRow[] m_objEmails;
		private Section m_objRootSection;

		public string OuterNode
		{
			get
			{
				return m_strOuterNode;
			}
			set
			{
				m_strOuterNode = value;
			}
		}
		public string Body
		{
			get
			{
				return m_strBody;
			}
			set
			{
				m_strBody = value;
			}
		}
		public string ParentNode
		{
			get
			{
				return m_strParentNode;
			}
			set
			{
				m_strParentNode = value;
			}
		}
		public string NumeroAleatorio
		{
			get
			{
				return m_strNumeroAleatorio;
			}
		}
		public string DigitoVerificador
		{
			get
			{
				return m_strDigitoVerificador;
			}
		}
		public string[] Keys
		{
			get
			{
				return m_strKeys;
			}
			set
			{
				m_strKeys = value;
			}
		}
		public Section RootSection
		{
			get
			{
				return m_objRootSection;
			}
			set
			{
				m_objRootSection = value;
			}
		}
		internal Dictionary<string, Section> InnerSections
		{
			get
			{
				return m_objInnerSections;
			}
			set
			{
				m_objInnerSections = value;
			}
		}
		internal Query Query
		{
			get
			{
				return m_objQuery;
			}
			set
			{
				m_objQuery = value;
			}
		}
		internal Query QueryEmail
		{
			get
			{
				return m_objQueryEmail;
			}
			set
			{
				m_objQueryEmail = value;
			}
		}

		public Section()
		{
			m_objInnerSections = new Dictionary<string, Section>();
		}

		/// <summary>
		/// Fills this section's template with one row, then appends the rendered children whose key
		/// columns match that row.
		/// </summary>
		public string MontaXML(DataRow objLinha)
		{
			string strXML = m_strBody;
			DataRow[] arrSubLinhas = null;
			AppSettingsReader v_AppSettings = new AppSettingsReader ();

			XmlDocument objXMLDoc = new XmlDocument();
			objXMLDoc.LoadXml("<root><elem></elem></root>");
			XmlNode objXMLNode = objXMLDoc.DocumentElement.FirstChild;
			// Placeholders are replaced only when they are a whole tag text or a whole quoted
			// attribute value, so longer names containing them are left alone.
			strXML = strXML.Replace(string.Format(">{0}<", "ALEATORIO"), string.Format(">{0}<", m_objRootSection.NumeroAleatorio));
			strXML = strXML.Replace(string.Format(">{0}<", "DIGITO_VERIFICADOR"), string.Format(">{0}<", m_objRootSection.DigitoVerificador));
			strXML = strXML.Replace(string.Format("\"{0}\"", "ALEATORIO"), string.Format("\"{0}\"", m_objRootSection.NumeroAleatorio));
			strXML = strXML.Replace(string.Format("\"{0}\"", "DIGITO_VERIFICADOR"), string.Format("\"{0}\"", m_objRootSection.DigitoVerificador));
			string numeroNota;
			bool tag;
			
			
			foreach (DataColumn objCol in m_objQuery.Table.Columns)
			{
				numeroNota = "";
				//Verifica se o caption procurado é tag ou propriedade
				tag = true;
				// A caption that stands as a whole quoted value is an attribute value; otherwise, or
				// when not found, it is treated as a tag. IndexOf > 0 also treats a caption at
				// position zero as a tag.
				if (strXML.IndexOf(objCol.Caption) > 0)
				{
					if (strXML.IndexOf("\"" + objCol.Caption + "\"") >= 0)
						tag = false;
					else
						tag = true;
				}
				else
					tag = true;
				//OBSERVACOES carregada de arquivo -> move para diretorio de processados
				if (objCol.ColumnName == "OBSERVACOES")
				{
					foreach (DataColumn objSubCol in m_objQuery.Table.Columns)
					{
						if (objSubCol.ColumnName == "NUMERO_NOTA")
						{
							numeroNota = objLinha[objSubCol].ToString();
							break;
						}
					}
					// When observations come from files, the column value is overwritten, with an
					// empty string if no file exists for the invoice number.
					if (Convert.ToBoolean(v_AppSettings.GetValue("lormero.midaTra.CarregaNF.CarregaOBSArquivo", typeof(Boolean))))
					{						
						string[] arquivoOBS = Directory.GetFiles(Convert.ToString(v_AppSettings.GetValue("lormero.midaTra.CarregaNF.PathObservacao", typeof(string))), numeroNota+"_obs.txt");

						string observacaoCompleta = "";
						if (arquivoOBS.Length > 0)
						{
							try
							{
								TextReader trArquivoOBS = new StreamReader(arquivoOBS[0]);
								observacaoCompleta = trArquivoOBS.ReadToEnd();
								trArquivoOBS.Close();
								trArquivoOBS.Dispose();
								trArquivoOBS = null;
							}
							catch (Exception exReadArqOBS)
							{
								if (!EventLog.SourceExists(v_AppSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
									EventLog.CreateEventSource(v_AppSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
								EventLog eLogReadArqOBS = new EventLog();
								eLogReadArqOBS.Source = v_AppSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
								eLogReadArqOBS.WriteEntry("Falha abrindo arquivo de observações da NFe:" + exReadArqOBS.ToString()+" NF eletrônica: "+ numeroNota, EventLogEntryType.Error);
							}
							try
							{
								// The file is moved even if reading failed, so a failed read is
								// not retried on the next run.
								File.Move(arquivoOBS[0], Convert.ToString(v_AppSettings.GetValue("lormero.midaTra.CarregaNF.PathObservacao.Processado", typeof(string))) + "\\" + numeroNota+"_obs.txt");
							}
							catch (Exception exMoveArqOBS)
							{
								if (!EventLog.SourceExists(v_AppSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString()))
									EventLog.CreateEventSource(v_AppSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString(), "Application");
								EventLog eLogMoveArqOBS = new EventLog();
								eLogMoveArqOBS.Source = v_AppSettings.GetValue("lormero.midaTra.NomeSource", typeof(string)).ToString();
								eLogMoveArqOBS.WriteEntry("Falha movendo arquivo de observação para processados: " + exMoveArqOBS.ToString() + " NF eletrônica: " + numeroNota, EventLogEntryType.Error);
							}
						}
						objLinha[objCol] = observacaoCompleta;
					}
				}
				// DBNull and the literal text "NULL" (any case) both remove the element or
				// attribute instead of filling it.
				if (typeof(System.DBNull) != objLinha[objCol].GetType())
				{
					//Aloca o valor da coluna para a classe carregada do XML 
					if (objLinha[objCol].ToString().ToUpper () != "NULL")
					{
						// Setting InnerText and reading InnerXml escapes &, < and > for element
						// content.
						objXMLNode.InnerText = objLinha[objCol].ToString ();
						//Troca os valores no xml original e que estão dentro de tags
						strXML = strXML.Replace(string.Format(">{0}<", objCol.Caption), string.Format(">{0}<", objXMLNode.InnerXml));
						strXML = strXML.Replace(string.Format(">{0}<", "{" + objCol.Caption + "}"), string.Format(">{0}<", objXMLNode.InnerXml ));
						strXML = strXML.Replace("{" + objCol.Caption + "}", objXMLNode.InnerXml);
						//Troca os valores no xml original que estão dentro de propriedades
						strXML = strXML.Replace(string.Format("\"{0}\"", objCol.Caption), string.Format("\"{0}\"", System.Security.SecurityElement.Escape(objLinha[objCol].ToString()))).Replace("|", "");
					}
					else
					{
						//Retira os campos null com tag do xml
						strXML = RetiraValor(strXML, objCol, tag);
					}
				}
				else
				{
						//Retira os campos null com tag do xml
					strXML = RetiraValor(strXML, objCol, tag);
				}
			}
			//Neste loop é montado o XML partindo da raiz.
			string strAux = null;
			foreach (KeyValuePair<string, Section> objParIS in m_objInnerSections)
			{
				strAux = string.Empty;

				//mantém a relação com as sub linhas relativas a linha atual (na mesma tabela/consulta)
				for (int i = 0; i < m_strKeys.Length; i++)
				{
					strAux += m_strKeys[i];
					strAux += " = '";
					//Trata as datas para a consulta de acordo com valores SQL.
					if (typeof(DateTime) == objLinha[m_strKeys[i].Trim()].GetType()) strAux += Convert.ToDateTime(objLinha[m_strKeys[i].Trim()]).ToString("yyyy-MM-dd HH:mm:ss");
					else strAux += objLinha[m_strKeys[i].Trim()].ToString().Replace("'", "''");
					strAux += "' AND ";
				}
				// Removes the trailing "AND "; an empty Keys array would make this Substring
				// throw.
				strAux = strAux.Substring(0, strAux.Length - 4);
				arrSubLinhas = objParIS.Value.Query.Table.Select(strAux);
				
				if (null != m_objQueryEmail)
				{
					// The e-mails are overwritten for each child section, so only the rows of the
					// last child filter remain.
					m_objEmails = m_objQueryEmail.Table.Select(strAux);
				}
				strAux = string.Empty;
				//Se possui registros...
				if (0 < arrSubLinhas.Length)
				{
					//concatena os XMLs das seções pai e filhos
					for (int i = 0; i < arrSubLinhas.Length; i++) strAux += objParIS.Value.MontaXML(arrSubLinhas[i]);
					//se existir, apendar um nó chamado igual ao OuterNode
					if (0 != objParIS.Value.OuterNode.Trim().Length) strAux = string.Format("<{0}>{1}</{2}>", objParIS.Value.OuterNode.Trim(), strAux, objParIS.Value.OuterNode.Trim());
				}
				//seja inserido ou não, os valores concatenados acima, no XML pai
				//eles são substituídos na tag nodo pai no final/abertura para não alterar o XML no momento da montagem
				strXML = strXML.Replace(string.Format("</{0}>", objParIS.Value.ParentNode.Trim()), string.Format("{0}</{1}>", strAux, objParIS.Value.ParentNode.Trim()));
			}
			return strXML;
		}

		/// <summary>
		/// Builds the 44-digit access key: UF(2), year-month(4), CNPJ(14), model(2), series(3),
		/// number(9), emission type 1, code(8), check digit(1).
		/// </summary>
		public void InsereCodigoNotaFiscal(DataRow dr)
		{
			m_strNumeroAleatorio = GeranumeroAleatorio(Convert.ToInt32(dr["CODIGOUF"]));
			// Throws if the generated value is shorter than 8 characters.
			m_strNumeroAleatorio = m_strNumeroAleatorio.Substring(0, 8);
			string strChave = null;

			strChave = dr["CODIGOUF"].ToString();
			strChave += dr["anomes"].ToString();
			strChave += dr["CNPJ"].ToString().Replace("-", "").Replace(".", "").Replace("/", "");
			strChave += dr["MODELO"].ToString();
			strChave += string.Format("{0:000}", Convert.ToInt32(dr["SERIE"]));
			strChave += string.Format("{0:000000000}", Convert.ToInt32(dr["NUMERO_NOTA"]));
			strChave += "1";
			strChave += m_strNumeroAleatorio;
			m_strDigitoVerificador = RetornaDV(strChave);
			strChave += m_strDigitoVerificador;
			strChave = "NFe" + strChave;
			// Replaces every "CodigoNota" in the body with "NFe" followed by the key.
			Body = Body.Replace("CodigoNota", strChave);
		}
		/// <summary>
		/// Concatenates seconds, the UF code, two characters of a sine value and three random
		/// characters; a "-" anywhere becomes "5".
		/// </summary>
		protected string GeranumeroAleatorio(int UFemp)
		{
			Random aleatorio = new Random();
			string aleat = aleatorio.Next(-100, Int32.MaxValue).ToString();

			if (aleat.Length < 3)
				aleat = "0" + aleat;
			else if (aleat.Length > 3)
				aleat = aleat.Substring(0, 3);

			//Retorna numero caracteres
			return (DateTime.Now.ToString("ss") + UFemp.ToString() + ("0" + Math.Sin(DateTime.Now.DayOfYear).ToString()).Substring(0, 2) + aleat).Replace("-", "5");
		}
		protected string RetornaCodUF(string UF)
		{
			if (UF == "AC")
				return "12";
			else if (UF == "AL")
				return "27";
			else if (UF == "AM")
				return "13";
			else if (UF == "AP")
				return "16";
			else if (UF == "BA")
				return "29";
			else if (UF == "CE")
				return "23";
			else if (UF == "DF")
				return "53";
			else if (UF == "ES")
				return "32";
			else if (UF == "GO")
				return "52";
			else if (UF == "MA")
				return "21";
			else if (UF == "MT")
				return "51";
			else if (UF == "MS")
				return "50";
			else if (UF == "MG")
				return "31";
			else if (UF == "PA")
				return "15";
			else if (UF == "PB")
				return "25";
			else if (UF == "PR")
				return "41";
			else if (UF == "PE")
				return "26";
			else if (UF == "PI")
				return "22";
			else if (UF == "RJ")
				return "33";
			else if (UF == "RS")
				return "43";
			else if (UF == "RN")
				return "24";
			else if (UF == "RO")
				return "11";
			else if (UF == "RR")
				return "14";
			else if (UF == "SC")
				return "42";
			else if (UF == "SP")
				return "35";
			else if (UF == "SE")
				return "28";
			else if (UF == "TO")
				return "17";
			else
				return "35";
		}
		/// <summary>
		/// Check digit using weights 2 to 9 repeated from the rightmost digit; only the first 43
		/// characters are read, so the input must have at least 43 digits.
		/// </summary>
		protected  string RetornaDV(string chaveAcesso)
		{
			//Multiplica cada algarismo pela seqüência de multiplicadores de 2 a 9
			int[] intChave = new int[chaveAcesso.Length];
			int i = 0;
			for (int ivar = 43; ivar > 0; ivar--)
			{
				intChave[i] = Convert.ToInt32(chaveAcesso.Substring(ivar - 1, 1));
				i++;
			}
			i = 2;
			for (int ivar = 0; ivar < intChave.Length; ivar++)
			{
				intChave[ivar] = intChave[ivar] * i;
				if (i == 9) i = 2;
				else i++;
			}
			//Apura o total da soma
			i = 0;
			for (int ivar = 0; ivar < intChave.Length; ivar++)
			{
				i += intChave[ivar];
			}
			//mod = Resto
			i = i % 11;
			// Remainders 0 and 1 give 11 and 10, which both become 0; for example, a sum of 200
			// gives remainder 2 and digit 9.
			i = 11 - i;
			if (i > 9) i = 0;

			return i.ToString();
		}
		/// <summary>
		/// Returns the addresses separated by ";" with a trailing ";"; throws if no e-mail query
		/// has been run.
		/// </summary>
		public string DevolveEmails()
		{
			string strEmails = string.Empty;
			foreach (DataRow dr in m_objEmails)
			{
				strEmails += dr["EMAIL"].ToString();
				strEmails += ";";
			}
			return strEmails;
		}
		/// <summary>
		/// For a tag, removes from the "&lt;" before the caption, found as a whole tag text or in
		/// braces, through the next "&gt;"; for an attribute, removes the attribute name and the
		/// quoted value that is the caption back to the preceding space.
		/// </summary>
		private string RetiraValor(string strXML, DataColumn objColuna, bool blnTag)
		{
			int intIndice;
			string strAux;

			if (blnTag)
			{
				//Captura posição do caption na string que possuí o XML inteiro
				// caso não seja encontrado, retornar o próprio valor
				string strMarca = strXML.IndexOf(">" + objColuna.Caption + "<") >= 0 ? ">" + objColuna.Caption + "<" : "{" + objColuna.Caption + "}";
				intIndice = strXML.IndexOf(strMarca) + 1;
				if (0 == intIndice) return strXML;

				//Captura a string do caption até o fim do XML
				strAux = strXML.Substring(intIndice, strXML.Length - intIndice);
				//captura a substring a partir da posição do > até o fim da string captura anterior
				intIndice = strAux.IndexOf(">") +1;
				strAux = strAux.Substring(intIndice, strAux.Length - intIndice );
				//Por fim capturar a string que possui o XML inteiro mais uma vez
				intIndice = strXML.IndexOf(strMarca) + 1;
				//Captura a string do início do XML até a posição do caption e sobe mais uma casa para remover o caption inteiro
				strXML = strXML.Substring(0, intIndice);
				strXML = strXML.Substring(0, strXML.LastIndexOf("<"));
				strXML = strXML.Trim()+ strAux.Trim();
			}
			else
			{
				intIndice = strXML.IndexOf("\"" + objColuna.Caption + "\"") + 1;
				if (0 == intIndice) return strXML;
				strAux = strXML.Substring(intIndice, strXML.Length - intIndice);
				intIndice = strAux.IndexOf("\"") + 1;
				strAux = strAux.Substring(intIndice, strAux.Length - intIndice);
				intIndice = strXML.IndexOf("\"" + objColuna.Caption + "\"") + 1;
				strXML = strXML.Substring(0, intIndice);
				strXML = strXML.Substring(0, strXML.LastIndexOf("\""));
				string strAux2 = strXML;
				for (int i = strXML.Length - 1; i > 1; i--)
				{
				    if (strXML.Substring(i, 1) != " ")
						strAux2 = strAux2.Substring(0, strAux2.Length - 1);
					else
					{
						strXML = strAux2;
						break;
					}
				}
				strXML = strXML.Trim()+" "+ strAux.Trim();
			}
			return strXML;
		}
		/// <summary>
		/// Removes elements whose opening tag is immediately followed by their closing tag; tags
		/// containing "=" are skipped.
		/// </summary>
		private string RemoveTagsVazias(string strXML)
		{
			int intPos = 0, intFim = 0, intAux1 = 0, intAux2 = 0;
			string strTag, strAux1, strAux2;
			while (true)
			{
				intPos = strXML.IndexOf('<', intPos);
				if (-1 == intPos) break;
				intFim = strXML.IndexOf('>', intPos + 1);
				strTag = strXML.Substring(intPos + 1, intFim - intPos - 1);
				if (-1 != strTag.IndexOf('=')) { intPos += 1; continue; }
				intAux1 = strXML.IndexOf("<" + strTag + ">");
				intAux2 = strXML.IndexOf("</" + strTag + ">");
				// Only the first occurrence of the tag name is compared, so later empty elements
				// with the same name remain.
				if (intAux1 + strTag.Length + 2 == intAux2)
				{
					strAux1 = strXML.Substring(0, intPos);
					strAux2 = strXML.Substring(intAux2 + strTag.Length + 3);
					strXML = strAux1.Trim() + strAux2.Trim();
				}
				intPos += 1;
			}
			return strXML;
		}
	}
}
