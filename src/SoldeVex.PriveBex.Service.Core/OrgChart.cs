using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.ExportImportExcel;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using ORM = SoldeVex.PriveBex.Business.ORM.ORM;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Organisation charts: the unit ObjectID (class O) and the units below it (PHROM0002 direction
    /// B up to the parent) down to param_layer levels (blank or 0: all), valid at some day of
    /// StartDate..EndDate, top down and by ObjectID. One item per unit: ObjectID, ParentID ("" at
    /// the top), ObjectDescription, Abbreviation, Layer (0 at the top), Template (as given, the box
    /// template of the client's chart) and, when Staff is "1" or "true", the holder of the unit's
    /// head position (PositionHead '1'): PositionID, PositionDescription, EmployeeID, EmployeeName.
    /// </summary>
    public class OrgChart
    {
        /// <summary>data = the items as JSON.</summary>
        public SolreraResult GenerateItemChart(string StartDate, string EndDate, string ObjectID, string Template, string Token, string param_layer, string Staff)
        {
            var result = new SolreraResult();
            try
            {
                result.data = JSONHelper.objectToJson(Items(StartDate, EndDate, ObjectID, Template, Token, param_layer, Staff));
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        /// <summary>The items as an Excel file (one row each) under appSettings UploadFolder; data = its path.</summary>
        public SolreraResult DownloadChart(string StartDate, string EndDate, string ObjectID, string Template, string Token, string param_layer, string Staff)
        {
            var result = new SolreraResult();
            try
            {
                var items = Items(StartDate, EndDate, ObjectID, Template, Token, param_layer, Staff);
                var table = new DataTable("OrgChart");
                foreach (string column in items[0].Keys) table.Columns.Add(column);
                foreach (var item in items) table.Rows.Add(item.Values.ToArray());
                string path = SystUtility.GetAppSet("UploadFolder") + "OrgChart_" + ObjectID + "_" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + ".xlsx";
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                new ExcelExport().ExportDataTable(table, path);
                result.data = path;
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        private static List<Dictionary<string, object>> Items(string StartDate, string EndDate, string ObjectID, string Template, string Token, string param_layer, string Staff)
        {
            UserData.GetByToken((Token ?? "").Replace(" ", "+"));
            IDatabase db = DatabaseFactory.Create();
            int layers;
            if (!int.TryParse(param_layer, out layers) || layers <= 0) layers = int.MaxValue;
            bool staff = new[] { "1", "true" }.Contains((Staff ?? "").Trim().ToLowerInvariant());
            var items = new List<Dictionary<string, object>>();
            var level = new List<(string ID, string Parent)> { (ObjectID, "") };
            for (int layer = 0; level.Count > 0; layer++)
            {
                var next = new List<(string ID, string Parent)>();
                foreach (var (id, parent) in level)
                {
                    var unit = Latest(db, "PHROM0001", ORM.Where("ObjectID", id, "ObjectClass", "O"), StartDate, EndDate);
                    if (unit == null && layer == 0) throw new ArgumentException("There is no unit " + ObjectID + " in " + StartDate + ".." + EndDate + ".");
                    if (unit == null || items.Any(i => (string)i["ObjectID"] == id)) continue;
                    var item = new Dictionary<string, object>
                    {
                        { "ObjectID", id }, { "ParentID", parent }, { "ObjectDescription", unit["ObjectDescription"] }, { "Abbreviation", unit["Abbreviation"] },
                        { "Layer", layer }, { "Template", Template }
                    };
                    if (staff) Holder(db, id, StartDate, EndDate, item);
                    items.Add(item);
                    if (layer < layers)
                        next.AddRange(db.GetData("PHROM0002", ORM.InPeriod(ORM.Where("RelationshipObject", id, "RelationshipClass", "O", "ObjectClass", "O", "RelationshipDirectory", "B"), StartDate, EndDate))
                            .Select(r => r["ObjectID"].ToString()).Distinct().OrderBy(c => c, StringComparer.Ordinal).Select(c => (c, id)));
                }
                level = next;
            }
            return items;
        }

        /// <summary>The head position among the unit's positions (relations O to P) and the employee holding it (relation P to E), latest in the period.</summary>
        private static void Holder(IDatabase db, string unit, string from, string to, Dictionary<string, object> item)
        {
            var head = db.GetData("PHROM0002", ORM.InPeriod(ORM.Where("ObjectID", unit, "ObjectClass", "O", "RelationshipClass", "P"), from, to))
                .Select(r => Latest(db, "PHROM0001", ORM.Where("ObjectID", r["RelationshipObject"].ToString(), "ObjectClass", "P", "PositionHead", "1"), from, to))
                .FirstOrDefault(p => p != null);
            var holder = head == null ? null : Latest(db, "PHROM0002", ORM.Where("ObjectID", head["ObjectID"].ToString(), "ObjectClass", "P", "RelationshipClass", "E"), from, to);
            var person = holder == null ? null : Latest(db, "PHRPA0001", ORM.Where("EmployeeID", holder["RelationshipObject"].ToString()), from, to);
            item["PositionID"] = head == null ? "" : head["ObjectID"];
            item["PositionDescription"] = head == null ? "" : head["ObjectDescription"];
            item["EmployeeID"] = holder == null ? "" : holder["RelationshipObject"];
            item["EmployeeName"] = person == null ? "" : person["FullName"];
        }

        /// <summary>The row of the latest start among those valid in from..to; null when none.</summary>
        private static Dictionary<string, object> Latest(IDatabase db, string table, List<WhereClause> where, string from, string to)
        {
            return db.GetData(table, ORM.InPeriod(where, from, to)).OrderByDescending(r => r["StartDate"].ToString(), StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
