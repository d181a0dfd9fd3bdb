/*
 * Wraps Json.NET serialization with default settings, for any object or a DataSet.
 */
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Common
{
    public static class JSONHelper
    {
        public static string objectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static string DatasetToJson(System.Data.DataSet ds)
        {
            return JsonConvert.SerializeObject(ds);
        }
    }
}
