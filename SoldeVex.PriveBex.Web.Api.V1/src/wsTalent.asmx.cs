/*
 * Exposes SOAP web methods for talent calculation, succession planning and career planning, each
 * passing its arguments to the shared TalentImplementation.Instance. TalentCalculation lets the
 * business call fill mr by ref and then stores its return value as JSON. The two planning methods
 * return the SolreraResult built by the implementation unchanged.
 */
using SoldeVex.PriveBex.Business.Talent;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using Newtonsoft.Json;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for wsTalent
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Talent : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult TalentCalculation(string EmpID, string Job, string Token, string MenuId)
        {
            SolreraResult mr = new SolreraResult();
            // The call runs before the assignment, so any success or message it writes into mr
            // through ref stays in place. Its return value is then turned into JSON by JSONHelper
            // and stored on mr.data.
            mr.data = JSONHelper.objectToJson(TalentImplementation.Instance.TalentCalculation(EmpID, Job, Token, MenuId, ref mr));
            return mr;
        }

        [WebMethod]
        public SolreraResult SuccesionPlanning(string Job, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeStatus, string EmployeeType, string EmployeeSubType, string PayrollGroup, string PayGradeFrom, string PayGradeTo, string Organization, string PayType, string PayArea, string PayClass,
                                              string JobEmployee, string JobLevel, string JobFamily, string JobFunction, string Token, string MenuId)
        {
            SolreraResult mr = new SolreraResult();
            // The new SolreraResult created above is replaced by the one the implementation
            // returns.
            mr = TalentImplementation.Instance.SuccesionPlanning(Job, CompanyID, EmployeeArea, EmployeeOffice, EmployeeStatus, EmployeeType, EmployeeSubType, PayrollGroup, PayGradeFrom, PayGradeTo, Organization, PayType, PayArea, PayClass,
                                            JobEmployee, JobLevel, JobFamily, JobFunction, Token, MenuId);
            return mr;
        }

        [WebMethod]
        public SolreraResult CareerPlanning(string EmpID, string GradeFrom, string GradeTo, string PayrollType, string PayrollArea, string PayrollClass, string Job, string JobFamily, string JobLevel, string JobFunction, string Token, string MenuId)
        {
            SolreraResult mr = new SolreraResult();
            // As in SuccesionPlanning, the implementation's result goes back to the caller
            // unchanged.
            mr = TalentImplementation.Instance.CareerPlanning(EmpID, GradeFrom, GradeTo, PayrollType, PayrollArea, PayrollClass, Job, JobFamily, JobLevel, JobFunction, Token, MenuId);
            return mr;
        }
    }
}
