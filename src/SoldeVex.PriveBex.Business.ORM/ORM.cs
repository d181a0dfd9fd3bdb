using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SoldeVex.PriveBex.Business.AuthorizationObject;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.ExportImportExcel;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.ORM
{
    /// <summary>
    /// Organisational management. Objects are PHROM0001 rows (ObjectID, ObjectClass O unit, P
    /// position, J job, E employee, ...), their relations PHROM0002 rows: direction B from the lower
    /// object up to RelationshipObject, direction A from the upper one down.
    /// </summary>
    public class ORM
    {
        private static readonly ORM instance = new ORM();

        public static ORM Instance { get { return instance; } }

        /// <summary>
        /// The cost center of the object on keyDate: a position's (class P) from its details
        /// PHROM0006, any other object's from PHROM0004; an object without one takes that of the
        /// nearest unit above it (relation of direction B to class O), as the budget does.
        /// data = {ObjectID, ObjectClass, CostCenter, AssignedTo: the unit it was found at}.
        /// </summary>
        public SolreraResult GetCostCenter(string ObjectID, string ObjectClass, string keyDate)
        {
            var result = new SolreraResult();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                var seen = new HashSet<string>();
                for (string id = ObjectID, cls = ObjectClass; !string.IsNullOrEmpty(id) && seen.Add(cls + " " + id); cls = "O")
                {
                    string costCenter = db.GetData(cls == "P" ? "PHROM0006" : "PHROM0004", ValidOn(Where("ObjectID", id), keyDate))
                        .Select(r => r["CostCenter"].ToString()).FirstOrDefault(c => c != "");
                    if (costCenter != null)
                    {
                        result.data = JSONHelper.objectToJson(new Dictionary<string, object>
                        {
                            { "ObjectID", ObjectID }, { "ObjectClass", ObjectClass }, { "CostCenter", costCenter }, { "AssignedTo", id }
                        });
                        result.success = true;
                        return result;
                    }
                    var up = db.GetData("PHROM0002", ValidOn(Where("ObjectID", id, "ObjectClass", cls, "RelationshipDirectory", "B", "RelationshipClass", "O"), keyDate)).FirstOrDefault();
                    id = up == null ? null : up["RelationshipObject"].ToString();
                }
                result.message = Error("No cost center is assigned to " + ObjectClass + " " + ObjectID + " or a unit above it on " + keyDate + ".");
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>The objects of ObjectClass valid today that the user of Token may reach through menu MenuID (SUSERAUTH).</summary>
        public List<Dictionary<string, object>> GetORMAutorization(string ObjectClass, string MenuID, string Token)
        {
            UserData.GetByToken((Token ?? "").Replace(" ", "+"));
            return new AuthObject().ListObjectAuth(ObjectClass, MenuID);
        }

        /// <summary>
        /// The PHROM0001 rows valid at some day of StartDate..EndDate with ObjectID and ObjectClass,
        /// ObjectDescription and Abbreviation containing the text given (a blank filter takes all),
        /// and, with ObjectClassTarget, a relation to an object of that class in the period; ordered
        /// by class, id and start. data = the rows start..start+limit (all when limit is blank),
        /// totalRecords = all rows found. MenuID, TreeStructCode and page are not used.
        /// </summary>
        public SolreraResult SearchByObject(string StartDate, string EndDate, string ObjectID, string ObjectClass, string ObjectClassTarget, string ObjectDescription, string Abbreviation,
            string MenuID, string TreeStructCode, string page, string start, string limit, string Token)
        {
            var result = new SolreraResult();
            try
            {
                UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                IDatabase db = DatabaseFactory.Create();
                var where = InPeriod(Where("ObjectID", ObjectID, "ObjectClass", ObjectClass), StartDate, EndDate);
                foreach (var like in new[] { ("ObjectDescription", ObjectDescription), ("Abbreviation", Abbreviation) }.Where(l => !string.IsNullOrWhiteSpace(l.Item2)))
                    where.Add(new WhereClause { FieldName = like.Item1, Operator = WhereClauseOperator.Like, TargetValue = "%" + like.Item2.Trim() + "%" });
                var rows = db.GetData("PHROM0001", where).ToList();
                if (!string.IsNullOrWhiteSpace(ObjectClassTarget))
                {
                    var related = new HashSet<string>(db.GetData("PHROM0002", InPeriod(Where("ObjectClass", ObjectClass, "RelationshipClass", ObjectClassTarget), StartDate, EndDate))
                        .Select(r => r["ObjectClass"] + " " + r["ObjectID"]));
                    rows = rows.Where(r => related.Contains(r["ObjectClass"] + " " + r["ObjectID"])).ToList();
                }
                int from, count;
                if (!int.TryParse(start, out from) || from < 0) from = 0;
                if (!int.TryParse(limit, out count) || count <= 0) count = rows.Count;
                result.totalRecords = rows.Count;
                result.data = rows.OrderBy(r => r["ObjectClass"].ToString(), StringComparer.Ordinal).ThenBy(r => r["ObjectID"].ToString(), StringComparer.Ordinal)
                    .ThenBy(r => r["StartDate"].ToString(), StringComparer.Ordinal).Skip(from).Take(count).ToList();
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>The first sheet of the file into the ORM table tableName, as UploadData.UploadORMDataExecute.</summary>
        public UploadResult UploadORMMDTypeNew(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, out SolreraMessage message)
        {
            return UploadData.Instance.UploadORMDataExecute(tableName, "ORM", tmpFilePath, Token, forceAction, simulate, out message);
        }

        /// <summary>
        /// The export of GetData.ExportORMMDTypeDataExecute, with only the rows of objectClass when
        /// given and the table has an ObjectClass column, as an Excel file under appSettings
        /// UploadFolder; data = its path. MenuID is not used.
        /// </summary>
        public SolreraResult ExportORMMDType(string objectClass, string tableName, string periodSt, string periodEnd, string objStart, string objEnd, string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd, bool content, out SolreraMessage message, string MenuID, string Token)
        {
            var result = new SolreraResult();
            DataTable table = GetData.Instance.ExportORMMDTypeDataExecute(tableName, periodSt, periodEnd, objStart, objEnd, createBy, createSt, createEnd, changeBy, changeSt, changeEnd, content, out message, Token);
            if (message.type == MessageType.Error)
            {
                result.message = message;
                return result;
            }
            if (content && !string.IsNullOrWhiteSpace(objectClass) && table.Columns.Contains("ObjectClass"))
                foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => r["ObjectClass"].ToString() != objectClass.Trim()).ToList())
                    table.Rows.Remove(row);
            string path = SystUtility.GetAppSet("UploadFolder") + tableName + "_" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + ".xlsx";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            new ExcelExport().ExportDataTable(table, path);
            result.success = true;
            result.data = path;
            return result;
        }

        /// <summary>Whether the object may be deleted: refused while objects below it are related to it.</summary>
        public SolreraResult DeleteObjectRelationValidation(string ObjectID, string ObjectClass, string Token)
        {
            return Validate(ObjectID, ObjectClass, Token, false);
        }

        /// <summary>
        /// Whether the object and the objects of its class below it (its subtree) may be deleted
        /// together: refused while objects of other classes below them (positions, holders, ...)
        /// are related to them.
        /// </summary>
        public SolreraResult ValidasiObjectTree(string ObjectID, string ObjectClass, string Token)
        {
            return Validate(ObjectID, ObjectClass, Token, true);
        }

        /// <summary>success when nothing outside the tree is related to it from below (at any date); else the related objects in the message.</summary>
        private static SolreraResult Validate(string ObjectID, string ObjectClass, string Token, bool subtree)
        {
            var result = new SolreraResult();
            try
            {
                UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                IDatabase db = DatabaseFactory.Create();
                var tree = new List<(string ID, string Class)> { (ObjectID, ObjectClass) };
                var related = new List<(string ID, string Class)>();
                for (int i = 0; i < tree.Count; i++)
                    foreach (var below in Below(db, tree[i]))
                    {
                        var list = subtree && below.Class == ObjectClass ? tree : related;
                        if (!list.Contains(below)) list.Add(below);
                    }
                if (related.Count == 0) result.success = true;
                else result.message = Error(ObjectClass + " " + ObjectID + (subtree ? " and the objects below it" : "") + " cannot be deleted while related to "
                    + string.Join(", ", related.Select(r => r.Class + " " + r.ID)) + ".");
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>The objects below node: related up to it (direction B) or down from it (direction A).</summary>
        private static IEnumerable<(string ID, string Class)> Below(IDatabase db, (string ID, string Class) node)
        {
            return db.GetData("PHROM0002", Where("RelationshipObject", node.ID, "RelationshipClass", node.Class, "RelationshipDirectory", "B"))
                .Select(r => (r["ObjectID"].ToString(), r["ObjectClass"].ToString()))
                .Concat(db.GetData("PHROM0002", Where("ObjectID", node.ID, "ObjectClass", node.Class, "RelationshipDirectory", "A"))
                    .Select(r => (r["RelationshipObject"].ToString(), r["RelationshipClass"].ToString())))
                .Distinct().ToList();
        }

        /// <summary>field = value for each pair (field, value, field, value, ...) whose value is not blank.</summary>
        internal static List<WhereClause> Where(params string[] pairs)
        {
            var where = new List<WhereClause>();
            for (int i = 0; i < pairs.Length; i += 2)
                if (!string.IsNullOrWhiteSpace(pairs[i + 1]))
                    where.Add(new WhereClause { FieldName = pairs[i], Operator = WhereClauseOperator.Equal, TargetValue = pairs[i + 1].Trim() });
            return where;
        }

        /// <summary>Adds: valid on the day.</summary>
        internal static List<WhereClause> ValidOn(List<WhereClause> where, string day)
        {
            return InPeriod(where, day, day);
        }

        /// <summary>Adds: valid at some day of from..to (a blank end leaves that side open).</summary>
        internal static List<WhereClause> InPeriod(List<WhereClause> where, string from, string to)
        {
            if (!string.IsNullOrWhiteSpace(to)) where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanEqual, TargetValue = to.Trim() });
            if (!string.IsNullOrWhiteSpace(from)) where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.MoreThanEqual, TargetValue = from.Trim() });
            return where;
        }

        private static SolreraMessage Error(string text)
        {
            return new SolreraMessage { type = MessageType.Error, text = text };
        }
    }
}
