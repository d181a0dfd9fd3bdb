using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.PY.Pajak2024
{
    /// <summary>
    /// The payroll run (PayrollRun) with the income tax rules of 2024 (PP 58/2023): in January to
    /// November the month's taxable gross times the effective rate (TER) of the category of the
    /// employee's tax status (PHRPYPTKP.TERCategory; PHRPYTAXRATE rules TERA, TERB, TERC); in
    /// December, or in the period the employee leaves, the tax of the year by Article 17 on the
    /// year's taxable gross less the occupational cost and the PTKP, less the tax withheld for the
    /// earlier months of the year.
    /// </summary>
    public class PayrollExecution : PayrollRun
    {
        protected override string TaxRule { get { return "PY2024"; } }

        public void PayrollRunExecution(Dictionary<string, object> param, out SolreraResult result)
        {
            result = Run(param);
        }

        protected override decimal ComputeTax(TaxCase tax)
        {
            string d = tax.Period.EndDate;
            var ptkp = Ptkp(tax.TaxStatus, d);
            decimal gross = tax.Regular + tax.Irregular;
            if (tax.Period.Id.EndsWith("12") || tax.LastPeriod)
            {
                decimal yearly = YearToDate(tax, TaxableGross) + gross;
                decimal due = Article17(yearly - OccupationalCost(yearly, MonthsPaid(tax) + 1), (decimal)ptkp["Amount"], d);
                return Math.Round(due - YearToDate(tax, IncomeTax), 0, MidpointRounding.AwayFromZero);
            }
            var bracket = Brackets("TER" + ptkp["TERCategory"], d).FirstOrDefault(b => gross <= (decimal)b["UpTo"]);
            return bracket == null ? 0 : Math.Round(gross * (decimal)bracket["Rate"] / 100, 0, MidpointRounding.AwayFromZero);
        }
    }
}
