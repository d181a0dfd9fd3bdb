using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// Table access of the business code: rows come back as case-insensitive dictionaries, SQL NULL
    /// as DBNull.Value.
    /// </summary>
    public interface IDatabase
    {
        IEnumerable<Dictionary<string, object>> GetData(string tableName, IEnumerable<WhereClause> where);

        IEnumerable<Dictionary<string, object>> GetData(string tableName, IEnumerable<string> fields, IEnumerable<WhereClause> where);

        IEnumerable<Dictionary<string, object>> GetDataDictionaryByQuery(string sql, ref string message);

        IEnumerable<TableStructure> GetTableStructure(string tableName);

        IEnumerable<TableKey> GetTableKey(string tableName);

        IEnumerable<TableCatalog> GetTableCatalog(string tableName);

        IEnumerable<TableIndentity> GetTableIndentity(string tableName);

        int UpdateData(string tableName, IEnumerable<SolreraDataField> fields, IEnumerable<WhereClause> where);
    }
}
