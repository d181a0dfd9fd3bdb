using System;
using System.Collections.Generic;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>
    /// The payroll run (PayrollRun) with the income tax the tax tables hold: each month the taxable
    /// regular pay is annualised, less the occupational cost and the PTKP of the tax status
    /// (PHRPYPTKP), taxed by the Article 17 brackets (PHRPYTAXRATE rule PPH17) and a twelfth of it
    /// withheld; irregular pay of the month is taxed in full on top (the yearly tax with it less the
    /// yearly tax without it).
    /// </summary>
    public class PayrollExecution : PayrollRun
    {
        protected override string TaxRule { get { return "PY"; } }

        public void PayrollRunExecution(Dictionary<string, object> param, ref SolreraResult result)
        {
            result = Run(param);
        }

        protected override decimal ComputeTax(TaxCase tax)
        {
            string d = tax.Period.EndDate;
            decimal ptkp = (decimal)Ptkp(tax.TaxStatus, d)["Amount"];
            decimal regular = tax.Regular * 12, all = regular + tax.Irregular;
            decimal onRegular = Article17(regular - OccupationalCost(regular, 12), ptkp, d);
            decimal onAll = Article17(all - OccupationalCost(all, 12), ptkp, d);
            return Math.Round(onRegular / 12 + onAll - onRegular, 0, MidpointRounding.AwayFromZero);
        }
    }
}
