/*
 * Keeps an in-memory table of suggestions, each an integer ID with English text, and offers
 * lookup, insert and replace on it. Callers fill a NominalValueStruct, then add it with
 * AddSuggestionRow or replace any rows with the same ID through ChangeSuggestionData, which reuses
 * AddSuggestionRow for the insert. Each method reports failure by returning false and putting the
 * exception text in its out string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TorvaVex.Functions
{
    public class SuggestionValue
    {
        //--------------------------------------------------------------------------------
        // " TABLES IN CLASS
        //--------------------------------------------------------------------------------       
        internal System.Data.DataTable TabSuggestion;
        public SuggestionValue()
        {
            // The other methods select and fill by these two column names, so renaming a column
            // here means changing them too; the GetType calls resolve to int and string.
            TabSuggestion = new System.Data.DataTable("TabSuggestion");
            TabSuggestion.Columns.Add("SuggestionID", System.Type.GetType("System.Int32")); 
            TabSuggestion.Columns.Add("SuggestionEnglish", System.Type.GetType("System.String"));
        }

        //--------------------------------------------------------------------------------
        // " INTERNAL VARIABLES 
        //--------------------------------------------------------------------------------        
        //[STRUCTURES]
        public struct NominalValueStruct
        {
            /// <summary>
            /// Carries one row's values between callers and the table; the two fields map one to
            /// one onto the two columns.
            /// </summary>
            public int SuggestionID;
            public string SuggestionEnglish;
        };


        //--------------------------------------------------------------------------------
        // " Check if NominalValueID Exists
        //-------------------------------------------------------------------------------- 
        internal bool CheckNominalValueIDExists(int NominalValueID, out bool IDAlreadyExists, out string Fehlerstring)
        {
            // The return value only says whether the lookup ran; the answer is in IDAlreadyExists,
            // so true with IDAlreadyExists false means the ID is free. For ID 5 the filter reads
            // "SuggestionID = 5".
            Fehlerstring = string.Empty;
            IDAlreadyExists = false;
            try
            {

               
                DataRow[] tableSelectRow = TabSuggestion.Select("SuggestionID = " + NominalValueID.ToString());
                if (tableSelectRow.Length > 0)
                {
                   IDAlreadyExists = true;
                }
                return true;

               
            }
            catch (System.Exception ex)
            {
               
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Add Nominalvalue Table-Row
        //--------------------------------------------------------------------------------        
        //[SUBROUTINE]
        internal bool AddSuggestionRow(NominalValueStruct SuggestionData, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // No duplicate check is made here, so adding the same ID twice leaves two rows;
                // call CheckNominalValueIDExists first where IDs must stay unique.
                System.Data.DataRow SuggestionRow = TabSuggestion.NewRow();
                SuggestionRow["SuggestionID"] = SuggestionData.SuggestionID;
                SuggestionRow["SuggestionEnglish"] = SuggestionData.SuggestionEnglish;
                TabSuggestion.Rows.Add(SuggestionRow);


                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Change Nominalvalue Data
        //--------------------------------------------------------------------------------        
        //[FUNCTION]
        internal bool ChangeSuggestionData(NominalValueStruct SuggestionData, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
              
                // Every row with the given ID is removed before one new row is added, so
                // duplicates collapse into a single row and an unknown ID becomes a new row at the
                // end of the table. If the add fails, the removed rows stay removed.
                DataRow[] tableSelectRow = TabSuggestion.Select("SuggestionID = '" + SuggestionData.SuggestionID + "'");
               
                for (int i = 0; i < tableSelectRow.Length; i++)
                {
                   
                    TabSuggestion.Rows.Remove(tableSelectRow[i]);
                  
                }
                // Neue Einträge in Tabelle
               
                if (!AddSuggestionRow(SuggestionData, out Fehlerstring))
                {
                    return false;
                }
               
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

    }
}
