/*
 * Exposes menu and home-widget lookups as ASMX web methods, each of which fetches content from a
 * lower layer and wraps it in a SolreraResult. GenerateMenu and GenerateAllMenu delegate to a
 * Service.Core.Development created for that request. The other four call the shared
 * DevelopmentMenu.Instance and then encode its string according to OutputType. Only "JSON" and
 * "XML" are recognised; any other value, including different casing, leaves data as an empty
 * string while success is still true. No method here catches exceptions, so a failure in a lower
 * layer reaches the caller as a SOAP fault.
 */
using Solrera.Business.ORM.Factory;
using SoldeVex.PriveBex.Business;
using SoldeVex.PriveBex.Core.Application.Domain;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Development;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Web;
using System.Web.UI;
using System.Web.Services;
using Solrera.Data;
using SoldeVex.PriveBex.Service.Core;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Development : System.Web.Services.WebService
    {
        [WebMethod]
        public SolreraResult GenerateMenu(string parent_id, string menutype, string langId, string UserName, string OutputType)
        {
            // The service's own SolreraResult is returned unchanged, so success and message come
            // entirely from Service.Core.Development and not from this method.
            Service.Core.Development dvl = new Service.Core.Development();
            SolreraResult Hasil = dvl.GenerateMenu(parent_id, menutype, langId, UserName, OutputType);
            dvl = null;
            return Hasil;
        }

        [WebMethod]
        public SolreraResult GetMobileMenu(string langId, string menutype, string UserName, string OutputType)
        {
            // The business layer returns a string, which is then passed to the helper as an
            // object, so the caller receives the helper's encoding of that string rather than the
            // text itself.
            string menuJson = Business.Development.DevelopmentMenu.Instance.GetMobileMenu(langId, menutype, UserName);
            string data = "";

            switch (OutputType)
            {
                case "JSON":
                    data = Common.JSONHelper.objectToJson(menuJson);
                    break;
                case "XML":
                    // The XML helper returns a wrapper whose data member is turned into text with
                    // ToString; if that member is null, this line throws NullReferenceException.
                    data = Common.XMLHelper.Serialize(menuJson).data.ToString();
                    break;
            }
            // success is set to true unconditionally; nothing about the outcome of GetMobileMenu
            // is checked.
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;
        }

        [WebMethod]
        public SolreraResult GetWidget(string Token, string isMobile, string OutputType)
        {
            // isMobile is forwarded as an unparsed string, so GetWidget decides which values it
            // accepts.
            string widgetJson = Business.Development.DevelopmentMenu.Instance.GetWidget(Token, isMobile);
            string data = "";

            switch (OutputType)
            {
                case "JSON":
                    data = Common.JSONHelper.objectToJson(widgetJson);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(widgetJson).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;
        }

        [WebMethod]
        public SolreraResult GetMenuBottom(string Token, string OutputType)
        {
            string menuJson = Business.Development.DevelopmentMenu.Instance.GetMenuBottom(Token);
            string data = "";

            switch (OutputType)
            {
                case "JSON":
                    data = Common.JSONHelper.objectToJson(menuJson);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(menuJson).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;
        }

        [WebMethod]
        public SolreraResult GetWidgetHomeDesktop(string Token, string isMobile, string OutputType)
        {
            string widgetJson = Business.Development.DevelopmentMenu.Instance.GetWidgetHomeDesktop(Token);
            string data = "";

            switch (OutputType)
            {
                case "JSON":
                    data = Common.JSONHelper.objectToJson(widgetJson);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(widgetJson).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;
        }
        [WebMethod]
        public SolreraResult GenerateAllMenu(string langId, string OutputType)
        {
            // OutputType is forwarded so that the service does the encoding itself; this method
            // has no switch and reports success as true whatever string comes back.
            string data = new Service.Core.Development().GenerateAllMenu(langId, OutputType);
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;
        }
    }
}
