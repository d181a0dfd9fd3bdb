using System.Data;
using System.IO;
using System.Xml.Serialization;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Common
{
    public static class XMLHelper
    {
        /// <summary>The object as XML text in data: a DataTable or DataSet as its own XML, any other object through XmlSerializer.</summary>
        public static SolreraResult Serialize(object obj)
        {
            var writer = new StringWriter();
            if (obj is DataTable table)
            {
                if (string.IsNullOrEmpty(table.TableName)) table.TableName = "Table";
                table.WriteXml(writer);
            }
            else if (obj is DataSet ds)
            {
                ds.WriteXml(writer);
            }
            else
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
            return new SolreraResult { success = true, data = writer.ToString() };
        }

        public static string SerializeStringify(DataSet ds)
        {
            return Serialize(ds).data.ToString();
        }
    }
}
