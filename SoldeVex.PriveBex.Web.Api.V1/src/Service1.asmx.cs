/*
 * Implements IService1 with an echo method and a method that adjusts and returns a composite
 * object.
 */
using System;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    public class Service1 : IService1
    {
        public string GetData(int value)
        {
            return string.Format("You entered: {0}", value);
        }

        /// <summary>
        /// Throws on null. When BoolValue is true it appends "Suffix" to StringValue on the
        /// caller's own instance and returns that same object.
        /// </summary>
        public CompositeType GetDataUsingDataContract(CompositeType composite)
        {
            if (composite == null)
            {
                throw new ArgumentNullException("composite");
            }
            if (composite.BoolValue)
            {
                composite.StringValue += "Suffix";
            }
            return composite;
        }
    }
}
