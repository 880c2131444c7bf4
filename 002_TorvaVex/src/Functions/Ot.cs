using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using DBLib;

namespace TorvaVex.Functions
{
    /// <summary>
    /// Texts from the TRANSLATION table for the current UI language, with the caller's default
    /// text when there is none. Loaded texts are kept per language and group.
    /// </summary>
    public static class Ot
    {
        private static Dictionary<string, Dictionary<string, string>> Cache = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The text of key in group for the current UI language, or defaultText when there is
        /// none or the database cannot be read.
        /// </summary>
        public static string Gtm(Tg group, string key, string defaultText)
        {
            try
            {
                string language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                Dictionary<string, string> texts;
                if (!Cache.TryGetValue(language + "|" + group, out texts))
                    texts = LoadTextKeyOnlineTranslation(language, group);
                string text;
                if (texts.TryGetValue(key, out text))
                    return text;
            }
            catch (Exception)
            {
            }
            return defaultText;
        }

        /// <summary>
        /// A text that is a group of its own: its key is the group's name.
        /// </summary>
        public static string Gtm(Tg group, string defaultText)
        {
            return Gtm(group, group.ToString(), defaultText);
        }

        public static string Gtt(Tg group, string key, string defaultText)
        {
            return Gtm(group, key, defaultText);
        }

        /// <summary>
        /// Reads all texts of one language and group from the database (key → text) and keeps
        /// them for Gtm.
        /// </summary>
        public static Dictionary<string, string> LoadTextKeyOnlineTranslation(string language, Tg group)
        {
            BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
            Dictionary<string, string> texts = new Dictionary<string, string>();
            using (DbConnection connection = baseDbConnection.GetNewConnection())
            {
                DataTable table = new DataTable();
                GetTranslationAdapter("SELECT TEXTKEY, TEXT FROM TRANSLATION", language, group, connection).Fill(table);
                foreach (DataRow row in table.Rows)
                    texts[row["TEXTKEY"].ToString()] = row["TEXT"].ToString();
            }
            Cache[language + "|" + group] = texts;
            return texts;
        }

        /// <summary>
        /// Writes text under key, adding the row or changing the text already there. With onlyAdd
        /// an existing text stays and false is returned.
        /// </summary>
        public static bool AddOrChangeOnlineTranslation(string language, Tg group, string key, string text, bool onlyAdd)
        {
            BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
            using (DbConnection connection = baseDbConnection.GetNewConnection())
            {
                DbDataAdapter adapter = GetTranslationAdapter("SELECT * FROM TRANSLATION", language, group, connection);
                DbParameter parameter = adapter.SelectCommand.CreateParameter();
                parameter.ParameterName = "TEXTKEY";
                parameter.Value = key;
                adapter.SelectCommand.Parameters.Add(parameter);
                adapter.SelectCommand.CommandText += " AND TEXTKEY = @TEXTKEY";
                DataTable table = new DataTable();
                adapter.Fill(table);
                if (table.Rows.Count > 0)
                {
                    if (onlyAdd)
                        return false;
                    table.Rows[0]["TEXT"] = text;
                }
                else
                    table.Rows.Add(null, language, group.ToString(), key, text);
                adapter.Update(table);
            }
            Cache.Remove(language + "|" + group);
            return true;
        }

        /// <summary>
        /// An adapter for select plus the filter on LANGUAGE and TEXTGROUP.
        /// </summary>
        private static DbDataAdapter GetTranslationAdapter(string select, string language, Tg group, DbConnection connection)
        {
            DbDataAdapter adapter = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(select + " WHERE LANGUAGE = @LANGUAGE AND TEXTGROUP = @TEXTGROUP", connection);
            DbParameter parameter = adapter.SelectCommand.CreateParameter();
            parameter.ParameterName = "LANGUAGE";
            parameter.Value = language;
            adapter.SelectCommand.Parameters.Add(parameter);
            parameter = adapter.SelectCommand.CreateParameter();
            parameter.ParameterName = "TEXTGROUP";
            parameter.Value = group.ToString();
            adapter.SelectCommand.Parameters.Add(parameter);
            return adapter;
        }
    }
}
