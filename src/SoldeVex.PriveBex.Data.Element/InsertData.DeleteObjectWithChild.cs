using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    public partial class InsertData
    {
        /// <summary>
        /// Delimits or deletes the organisation object (its PHROM0001 row starting StartDate) and
        /// every object below it (PHROM0002 relations followed down). _Action 3
        /// (Delete, as ActionSave) deletes the objects' rows and relations overlapping
        /// StartDate..EndDate; any other action delimits those valid on DelimitDate: EndDate =
        /// DelimitDate. All in one transaction; success sets message type Confirmation.
        /// </summary>
        public void DeleteObjectWithChild(string ObjectID, string ObjectClass, string StartDate, string EndDate, string DelimitDate, string _Action, string Token, ref SolreraMessage message)
        {
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                UserData user = UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                ActionSave action;
                bool delete = Enum.TryParse(_Action, true, out action) && action == ActionSave.Delete;
                string from = delete ? StartDate : DelimitDate, to = delete ? EndDate : DelimitDate;
                var top = Where("ObjectID", ObjectID);
                top.AddRange(Where("ObjectClass", ObjectClass));
                top.AddRange(Where("StartDate", StartDate));
                if (!db.GetData("PHROM0001", top).Any())
                    throw new ArgumentException("There is no object " + ObjectClass + " " + ObjectID + " starting " + StartDate + ".");

                // A child is related to its parent by a B row (ObjectID = child, RelationshipObject =
                // parent, as the budget walks up the tree) or by an A row from the parent down.
                var tree = new List<(string ID, string Class)> { (ObjectID, ObjectClass) };
                for (int i = 0; i < tree.Count; i++)
                {
                    var children = db.GetData("PHROM0002", TreeWhere("RelationshipObject", "RelationshipClass", tree[i], from, to).Concat(Where("RelationshipDirectory", "B")))
                        .Select(r => (r["ObjectID"].ToString(), r["ObjectClass"].ToString()))
                        .Concat(db.GetData("PHROM0002", TreeWhere("ObjectID", "ObjectClass", tree[i], from, to).Concat(Where("RelationshipDirectory", "A")))
                        .Select(r => (r["RelationshipObject"].ToString(), r["RelationshipClass"].ToString())));
                    foreach (var child in children)
                        if (!tree.Contains(child)) tree.Add(child);
                }

                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var delimit = new List<SolreraDataField>
                {
                    new SolreraDataField { FieldName = "EndDate", FieldDataType = DataType.String, DataValue = DelimitDate },
                    new SolreraDataField { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName },
                    new SolreraDataField { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = now }
                };
                var objects = new SolreraDataTable(db, "PHROM0001") { DeleteDataRows = new List<Dictionary<string, object>>() };
                var relations = new SolreraDataTable(db, "PHROM0002") { DeleteDataRows = new List<Dictionary<string, object>>() };
                db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                foreach (var node in tree)
                    foreach (var (table, id, cls) in new[] { (objects, "ObjectID", "ObjectClass"), (relations, "ObjectID", "ObjectClass"), (relations, "RelationshipObject", "RelationshipClass") })
                    {
                        string name = table == objects ? "PHROM0001" : "PHROM0002";
                        var where = TreeWhere(id, cls, node, from, to);
                        if (delete) table.DeleteDataRows.AddRange(db.GetData(name, where));
                        else db.UpdateData(name, delimit, where);
                    }
                objects.SaveNonCommit(Token);
                relations.SaveNonCommit(Token);
                db.Database.CommitTransaction();
                message.type = MessageType.Confirmation;
                message.text = tree.Count + " object(s) " + (delete ? "deleted." : "delimited on " + DelimitDate + ".");
            }
            catch (Exception ex)
            {
                db.Database.RollBackTransaction();
                message.type = MessageType.Error;
                message.text = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }
            finally
            {
                db.Database.CloseTransaction();
            }
        }

        /// <summary>Rows of the object node (in the id/class columns) valid at some day of from..to.</summary>
        private static List<WhereClause> TreeWhere(string idField, string classField, (string ID, string Class) node, string from, string to)
        {
            var where = Where(idField, node.ID);
            where.AddRange(Where(classField, node.Class));
            where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = to });
            where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = from });
            return where;
        }
    }
}
