/*
 * Holds one position row by company, with pay grade range, job catalog, salaries, cost center,
 * description and organisation ID, using the field names as they stand. The using System directive
 * is needed for the Nullable<decimal> fields.
 */
using System;

namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// Each property only reads or writes its own backing field, with no checks.
    /// </summary>
    public class V_PosBbyCompany
    {
        private string _pay_grade;
        private string _pay_grade_end;
        private string _company_id;
        private string _object;
        private string _job_catalog;
        /// <summary>
        /// Both salary fields are nullable, so an absent value stays null instead of becoming 0.
        /// </summary>
        private Nullable<decimal> _monthly_salary;
        private Nullable<decimal> _min_salary;
        private string _cost_center;
        private string _ObjectDescription;
        private string _IdOrganisasi;

       public string pay_grade
       {
           get { return _pay_grade; }
           set { _pay_grade = value; }
       }
       public string pay_grade_end
       {
           get { return _pay_grade_end; }
           set { _pay_grade_end = value; }
       }
       public string company_id
       {
           get { return _company_id; }
           set { _company_id = value; }
       }
       /// <summary>
       /// The @ prefix lets the C# keyword object serve as the property name, so reflection sees a
       /// property named "object".
       /// </summary>
       public string @object
       {
           get { return _object; }
           set { _object = value; }
       }
       public string job_catalog
       {
           get { return _job_catalog; }
           set { _job_catalog = value; }
       }
       public Nullable<decimal> monthly_salary
       {
           get { return _monthly_salary; }
           set { _monthly_salary = value; }
       }
       public Nullable<decimal> min_salary
       {
           get { return _min_salary; }
           set { _min_salary = value; }
       }
       public string cost_center
       {
           get { return _cost_center; }
           set { _cost_center = value; }
       }
       public string ObjectDescription
       {
           get { return _ObjectDescription; }
           set { _ObjectDescription = value; }
       }
       public string IdOrganisasi
       {
           get { return _IdOrganisasi; }
           set { _IdOrganisasi = value; }
       }

    }
}
