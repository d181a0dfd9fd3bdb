/*
 * Handles ASP.NET application lifecycle events. Only Application_Start does work: it loads log4net
 * settings once, before requests are served.
 */
using System;
using System.Web;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    public class Global : System.Web.HttpApplication
    {
		/// <summary>
		/// The logger is named after the declaring type, found through reflection, so the class
		/// name is not written out by hand.
		/// </summary>
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected void Application_Start(object sender, EventArgs e)
        {
            // With no arguments, log4net reads its configuration section from the application's
            // config file.
            log4net.Config.XmlConfigurator.Configure();

        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }
    }
}
