using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    public partial class InsertData
    {
        /// <summary>
        /// Saves organisation objects (rows of tableName, e.g. PHROM0001) below a parent object:
        /// Insert adds them, any other action changes them. A new row without ObjectID gets the next
        /// number of the table's row in PCMBSENTERPRISENUMBERDOC. With a parent, the object is
        /// related to it for the row's dates (PHROM0002, type 001: B from the object up, A from the
        /// parent down). Each row is committed on its own; a failure throws and leaves the rows
        /// saved before it. The flags are not used.
        /// </summary>
        public void SaveMaintainORM(IDatabase db, string parentObjectId, string parentObjectClass, bool flag1, bool flag2, string tableName, List<Dictionary<string, object>> data, bool flag3, ActionSave action, UserData user, string token, bool flag4, bool flag5, ref string message, ref SolreraMessage result)
        {
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            foreach (var given in data)
            {
                var row = new Dictionary<string, object>(given, StringComparer.OrdinalIgnoreCase);
                bool insert = action == ActionSave.Insert;
                if (insert && (!row.ContainsKey("ObjectID") || string.IsNullOrWhiteSpace(row["ObjectID"].ToString())))
                    row["ObjectID"] = NextObjectID(db, tableName, user.UserName, now);
                if (insert) { row["CreateBy"] = user.UserName; row["CreateDate"] = now; }
                row["ChangeBy"] = user.UserName;
                row["ChangeDate"] = now;
                var rows = new List<Dictionary<string, object>> { row };
                new SolreraDataTable(db, tableName) { NewDataRows = insert ? rows : null, UpdateDataRows = insert ? null : rows }.Save();

                if (!insert || string.IsNullOrWhiteSpace(parentObjectId)) continue;
                var relations = new List<Dictionary<string, object>>
                {
                    Relation(row["ObjectID"], row["ObjectClass"], "B", parentObjectClass, parentObjectId, row),
                    Relation(parentObjectId, parentObjectClass, "A", row["ObjectClass"], row["ObjectID"], row)
                };
                new SolreraDataTable(db, "PHROM0002") { NewDataRows = relations }.Save();
            }
            message = "";
            result.type = MessageType.Success;
        }

        private static Dictionary<string, object> Relation(object id, object objectClass, string direction, object relClass, object relObject, Dictionary<string, object> row)
        {
            return new Dictionary<string, object>
            {
                { "ObjectID", id }, { "ObjectClass", objectClass }, { "RelationshipType", "001" }, { "RelationshipDirectory", direction },
                { "RelationshipClass", relClass }, { "RelationshipObject", relObject }, { "StartDate", row["StartDate"] }, { "EndDate", row["EndDate"] },
                { "CreateBy", row["ChangeBy"] }, { "CreateDate", row["ChangeDate"] }, { "ChangeBy", row["ChangeBy"] }, { "ChangeDate", row["ChangeDate"] }
            };
        }

        private static string NextObjectID(IDatabase db, string tableName, string userName, string now)
        {
            var where = Where("TableName", tableName);
            var numbering = db.GetData("PCMBSENTERPRISENUMBERDOC", where).FirstOrDefault();
            if (numbering == null) throw new InvalidOperationException("No numbering for table " + tableName + " in PCMBSENTERPRISENUMBERDOC.");
            string current = numbering["CurrentID"].ToString();
            string next = (long.Parse(current) + 1).ToString().PadLeft(current.Length, '0');
            where.AddRange(Where("FieldName", numbering["FieldName"]));
            db.UpdateData("PCMBSENTERPRISENUMBERDOC", new List<SolreraDataField>
            {
                new SolreraDataField { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = next },
                new SolreraDataField { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = userName },
                new SolreraDataField { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = now }
            }, where);
            return next;
        }
    }
}
