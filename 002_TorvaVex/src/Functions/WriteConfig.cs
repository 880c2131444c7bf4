using System;
using System.Data;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

namespace TorvaVex.Functions
{
	public class WriteConfig
	{

		#region 属性
		public const string CONFIG_FILE_NAME = "Defaults.xh";
		public const string CONFIG_FILE_NAME_COPY = "Defaults_Copy.xh";


		private DataSet config;

		/// <summary>
		/// 读取数据的目录
		/// </summary>
		public string DataPath;


		private string config_file_name;

		/// <summary>
		/// 配置文件名。
		/// </summary>
		public String ConfigFileName
		{
			get { return config_file_name; }
			set { config_file_name = value; }
		}

		private string config_file_name_copy;

		/// <summary>
		/// 配置文件备份文件名。
		/// </summary>
		public String ConfigFileNameCopy
		{
			get { return config_file_name_copy; }
			set { config_file_name_copy = value; }
		}


		private readonly object syncLock = new object();
		#endregion


		/// <summary>
		/// Builds the empty schema: one table "ConfigTable" inside a DataSet named "Config", with
		/// four string columns, so GroupID is kept as text (for example 3 becomes "3") and the
		/// filters below compare it inside quotes.
		/// </summary>
		public WriteConfig()
		{
			Type ColType = typeof( string );
			DataTable table = new DataTable( "ConfigTable" );

			table.Columns.Add( "GroupID", ColType );
			table.Columns.Add( "Namespace", ColType );
			table.Columns.Add( "Variablename", ColType );
			table.Columns.Add( "Variablevalue", ColType );

			config = new DataSet( "Config" );
			config.Tables.Add( table );
		}

		#region Public Methods

#region 新增
        /// <summary>
        /// 复制旧的配置文件
        /// </summary>
        public void CopyXml(string oldpath, string pXmlPath)
        {
            // Copies every child of the old file's root Config element into the target file's
            // root, replacing what was there. Both files must already exist and have a Config
            // root, or the indexer yields null and the assignment throws.
            var doc = new XmlDocument();
            doc.Load(oldpath);
           
            var xmldoc = new XmlDocument();
            xmldoc.Load(pXmlPath);
            xmldoc["Config"].InnerXml = doc["Config"].InnerXml;
            xmldoc.Save(pXmlPath);
        }

        /// <summary>
        /// 新增Config参数
        /// </summary>
        public void SaveXml(string pXmlPath)
        {
            // Creates or overwrites pXmlPath with a standalone declaration and an empty Config
            // root, which gives CopyXml a target file to fill.
            var doc = new XmlDocument();
            XmlNode head = doc.CreateXmlDeclaration("1.0", "", "yes");
            doc.AppendChild(head);
             XmlNode config = doc.CreateElement("Config");
             doc.AppendChild(config);
            doc.Save(pXmlPath);
        }
#endregion


#region 新增
        /// <summary>
		/// 将内存中的配置数据写入指定的配置文件中
		/// </summary>
		public bool WriteConfigFile( string configFileName )
		{
			try
			{
				lock ( syncLock )
				{
					// WriteXml writes each row as a ConfigTable element under a Config root. The
					// default mode adds no schema, so every value is read back as a string.
					config.WriteXml( configFileName );
					return true;
				}
			}
			catch ( Exception e )
			{
				// Any failure reaches the caller, so a returned true means the write finished.
				throw ( e );
			}
		}

		/// <summary>
		/// 将内存中的配置数据写入默认的配置文件中
		/// </summary>
		public bool WriteConfigFile()
		{
		    // Relies on ConfigFileName having been set beforehand. Nothing in this class assigns
		    // it.
		    WriteConfigFile( ConfigFileName );
		    return true;
		}
#endregion

#region
		/// <summary>
		/// 从指定配置文件中载入配置数据到内存，覆盖原内存中的配置数据
		/// </summary>
		public Boolean ReadConfig( string configFileName )
		{
			try
			{
				lock ( syncLock )
				{
					// ReadXml adds rows to what is already loaded, so clearing first makes the
					// file replace the old contents instead of merging with them.
					config.Clear();
					config.ReadXml( configFileName );
					return true;
				}
			}
			catch ( Exception e )
			{
				throw ( e );
			}
		}

		/// <summary>
		/// 从默认的配置文件中载入配置数据到内存，覆盖原内存中的配置数据
		/// </summary>
		public Boolean ReadConfig()
		{
		    ReadConfig( ConfigFileName );
		    return true;
		}
#endregion

		/// <summary>
		/// 装载某个命名空间下的配置数据
		/// </summary>
		public SortedList<string, string> LoadConfigList( int GroupID, string nameSpace )
		{
			SortedList<string, string> ListValue = GetValues( GroupID, nameSpace );
			// Turns an empty result into null, so callers need only one check for "nothing under
			// this namespace".
			if ( ListValue == null || ListValue.Count == 0 )
				return null;
			else
				return ListValue;
		}

		/// <summary>
		/// 更新或设置一个配置参数
		/// </summary>
		public bool SetOrUpdateValue( int GroupID, string nameSpace, string strVariable, string strValue )
		{
			lock ( syncLock )
			{
				DataTable table;
				DataRow[] rowArr;
				DataRow newRow;

				table = config.Tables[0];

				// The key is the triple GroupID, Namespace and Variablename. For example (3,
				// "a'b", "x") gives the filter GroupID = '3' and Namespace = 'a''b' and
				// Variablename = 'x'.
				rowArr = table.Select( "GroupID = '" + GroupID +
						"' and Namespace = '" + EscapeFilterValue( nameSpace ) +
						"' and Variablename = '" + EscapeFilterValue( strVariable ) + "'" );

				// No match adds a new row and one match updates its value. More than one match
				// means duplicate keys, so the method throws and changes nothing.
				switch ( rowArr.Length )
				{
					case 0:
						newRow = table.NewRow();
						newRow["GroupID"] = GroupID;
						newRow["Namespace"] = nameSpace;
						newRow["Variablename"] = strVariable;
						newRow["Variablevalue"] = strValue;

						table.Rows.Add( newRow );
						// Marks the table unchanged right away, so no pending row states build up
						// between writes.
						table.AcceptChanges();
						return true;

					case 1:
						rowArr[0]["Variablevalue"] = strValue;
						table.AcceptChanges();
						return true;

					default:
						throw ( new ArgumentException( "" ) );
				}
			}
		}

		/// <summary>
		/// 获取指定命名空间、变量名的值
		/// </summary>
		public String GetValue( int GroupID, string nameSpace, string strVariable )
		{
			lock ( syncLock )
			{
				DataTable table;
				DataRow[] rowArr;

				table = config.Tables[0];

				rowArr = table.Select( "GroupID = '" + GroupID +
						"'  and Namespace = '" + EscapeFilterValue( nameSpace ) +
						"' and Variablename = '" + EscapeFilterValue( strVariable ) + "'" );

				// Any count other than exactly one returns "". A missing key, a duplicated key and
				// a stored empty value all look the same to the caller.
				if ( rowArr.GetLength( 0 ) == 1 )
				{
					return ( rowArr[0]["Variablevalue"].ToString() );
				}
				else
					return ( "" );
			}
		}


		public SortedList<string, string> GetValues( int GroupID, string nameSpace )
		{
			lock ( syncLock )
			{
				DataTable table;
				DataRow[] rowArr;

				table = config.Tables[0];

				rowArr = table.Select( "GroupID = '" + GroupID +
						"' and Namespace = '" + EscapeFilterValue( nameSpace ) + "'" );
				if ( rowArr != null )
				{
					SortedList<string, string> valueList = new SortedList<string, string>();
					foreach ( DataRow row in rowArr )
					{
						string var = row["Variablename"].ToString();
						string val = row["Variablevalue"].ToString();
						// If a variable name appears more than once, the first row Select returned
						// is kept. SortedList orders the keys with the default string comparer.
						if ( !valueList.ContainsKey( var ) )
							valueList.Add( var, val );
					}
					return valueList;
				}
				else
					return null;
			}
		}
		#endregion

		/// <summary>
		/// Doubles each single quote so the value stays a single literal inside a DataTable.Select
		/// filter. Null is passed through unchanged.
		/// </summary>
		private static string EscapeFilterValue( string value )
		{
			return value == null ? null : value.Replace( "'", "''" );
		}
       
	}
}
