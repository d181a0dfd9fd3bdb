/*
 * Defines a flat record of compensation values, nested inside a host class so callers refer to it
 * as CompensationDataContract.PHRCMTRFIXEDCAL. Each value is a string in a private field, exposed
 * through a get/set property marked as a data member, so a data contract serializer can carry the
 * whole row between layers. Nothing here computes, parses or validates. Every value comes out
 * exactly as the caller set it, and the properties can be assigned in any order.
 */
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Access.Data;
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Runtime.Serialization;

namespace SoldeVex.PriveBex.Business.Compensation
{
    /// <summary>
    /// Holds no state of its own; apart from the empty constructor, its only member is the nested
    /// record type.
    /// </summary>
    public class CompensationDataContract
    {
        /// <summary>
        /// Empty parameterless constructor. The nested type can be used through the class name
        /// without creating an instance of this host.
        /// </summary>
        public CompensationDataContract()
        {
        }
        #region PHRCMTRFIXEDCAL
        /// <summary>
        /// Both attributes are applied. A data contract serializer follows the DataContract rules
        /// and writes only the DataMember properties, while serializers that honor Serializable
        /// copy the private fields by name. Renaming either a field or a property therefore changes
        /// the stored or transmitted shape.
        /// </summary>
        [Serializable]
        [DataContract]
        public class PHRCMTRFIXEDCAL
        {
            /// <summary>
            /// The class declares no constructor, so every backing field starts as null, and a
            /// property that is never set is serialized as a null value.
            /// </summary>
            private string _startdate;
            private string _enddate;
            private string _scenario;
            private string _employeegroup;
            private string _employeeid;
            private string _companyid;
            private string _hiringdate;
            private string _position;
            private string _organization;
            private string _job;
            private string _costcenter;
            private string _employeetype;
            private string _employeesubtype;
            private string _payrollgroup;
            private string _payrolltype;
            private string _payrollarea;
            private string _payrollclass;
            private string _payrollgrade;
            /// <summary>
            /// Scores, years of service and ratios are kept as text. Any arithmetic must parse them
            /// first, and the culture used for parsing decides how a decimal separator is read.
            /// </summary>
            private string _performancescore;
            private string _kpiscore;
            private string _competencyscore;
            private string _yearofservice;
            private string _salaryratio;
            private string _wagetypetarget;
            /// <summary>
            /// Amounts are also stored as text, so no rounding or precision is applied here;
            /// whatever digits a caller writes are kept as sent.
            /// </summary>
            private string _amount;
            private string _percentageincrease;
            private string _amountincrease;
            private string _prorate;
            private string _proratenumber;
            private string _amounttotal;
            private string _amountadjustment;
            private string _payrolldate;
            private string _notes;
            /// <summary>
            /// The audit fields are plain settable strings. Nothing here stamps them, so the caller
            /// must fill in the creator, change user and dates itself.
            /// </summary>
            private string _createby;
            private string _createdate;
            private string _changeby;
            private string _changedate;

            /// <summary>
            /// With no Name or Order given, each data member is serialized under its property name,
            /// and a data contract serializer orders such members alphabetically rather than in
            /// declaration order.
            /// </summary>
            [DataMember]
            public string StartDate
            {
                // Getters and setters pass the string reference through unchanged, with no
                // trimming or null check.
                get { return this._startdate; }
                set { this._startdate = value; }
            }
            [DataMember]
            public string EndDate
            {
                get { return this._enddate; }
                set { this._enddate = value; }
            }
            [DataMember]
            public string Scenario
            {
                get { return this._scenario; }
                set { this._scenario = value; }
            }
            /// <summary>
            /// This property is spelled EmpoyeeGroup while its backing field is _employeegroup.
            /// Because the data member takes the property name, the property spelling is what
            /// appears in serialized data.
            /// </summary>
            [DataMember]
            public string EmpoyeeGroup
            {
                get { return this._employeegroup; }
                set { this._employeegroup = value; }
            }
            [DataMember]
            public string EmployeeID
            {
                get { return this._employeeid; }
                set { this._employeeid = value; }
            }
            [DataMember]
            public string CompanyID
            {
                get { return this._companyid; }
                set { this._companyid = value; }
            }
            [DataMember]
            public string HiringDate
            {
                get { return this._hiringdate; }
                set { this._hiringdate = value; }
            }
            [DataMember]
            public string Position
            {
                get { return this._position; }
                set { this._position = value; }
            }
            [DataMember]
            public string Organization
            {
                get { return this._organization; }
                set { this._organization = value; }
            }
            [DataMember]
            public string Job
            {
                get { return this._job; }
                set { this._job = value; }
            }
            [DataMember]
            public string CostCenter
            {
                get { return this._costcenter; }
                set { this._costcenter = value; }
            }
            [DataMember]
            public string EmployeeType
            {
                get { return this._employeetype; }
                set { this._employeetype = value; }
            }
            [DataMember]
            public string EmployeeSubType
            {
                get { return this._employeesubtype; }
                set { this._employeesubtype = value; }
            }
            [DataMember]
            public string PayrollGroup
            {
                get { return this._payrollgroup; }
                set { this._payrollgroup = value; }
            }
            [DataMember]
            public string PayrollType
            {
                get { return this._payrolltype; }
                set { this._payrolltype = value; }
            }
            [DataMember]
            public string PayrollArea
            {
                get { return this._payrollarea; }
                set { this._payrollarea = value; }
            }
            [DataMember]
            public string PayrollClass
            {
                get { return this._payrollclass; }
                set { this._payrollclass = value; }
            }
            [DataMember]
            public string PayrollGrade
            {
                get { return this._payrollgrade; }
                set { this._payrollgrade = value; }
            }
            [DataMember]
            public string PerformanceScore
            {
                get { return this._performancescore; }
                set { this._performancescore = value; }
            }
            [DataMember]
            public string KPIScore
            {
                get { return this._kpiscore; }
                set { this._kpiscore = value; }
            }
            [DataMember]
            public string CompetencyScore
            {
                get { return this._competencyscore; }
                set { this._competencyscore = value; }
            }
            [DataMember]
            public string YearOfService
            {
                get { return this._yearofservice; }
                set { this._yearofservice = value; }
            }
            [DataMember]
            public string SalaryRatio
            {
                get { return this._salaryratio; }
                set { this._salaryratio = value; }
            }
            [DataMember]
            public string WageTypeTarget
            {
                get { return this._wagetypetarget; }
                set { this._wagetypetarget = value; }
            }
            /// <summary>
            /// Amount, PercentageIncrease, AmountIncrease, ProrateNumber, AmountTotal and
            /// AmountAdjustment are independent strings. Setting one never updates another, so a
            /// caller that changes an input must recompute any total and assign it itself.
            /// </summary>
            [DataMember]
            public string Amount
            {
                get { return this._amount; }
                set { this._amount = value; }
            }
            [DataMember]
            public string PercentageIncrease
            {
                get { return this._percentageincrease; }
                set { this._percentageincrease = value; }
            }
            [DataMember]
            public string AmountIncrease
            {
                get { return this._amountincrease; }
                set { this._amountincrease = value; }
            }
            /// <summary>
            /// Prorate and ProrateNumber are separate members, and no link between them is enforced
            /// here.
            /// </summary>
            [DataMember]
            public string Prorate
            {
                get { return this._prorate; }
                set { this._prorate = value; }
            }
            [DataMember]
            public string ProrateNumber
            {
                get { return this._proratenumber; }
                set { this._proratenumber = value; }
            }
            [DataMember]
            public string AmountTotal
            {
                get { return this._amounttotal; }
                set { this._amounttotal = value; }
            }
            [DataMember]
            public string AmountAdjustment
            {
                get { return this._amountadjustment; }
                set { this._amountadjustment = value; }
            }
            [DataMember]
            public string PayrollDate
            {
                get { return this._payrolldate; }
                set { this._payrolldate = value; }
            }
            [DataMember]
            public string Notes
            {
                get { return this._notes; }
                set { this._notes = value; }
            }
            [DataMember]
            public string CreateBy
            {
                get { return this._createby; }
                set { this._createby = value; }
            }
            /// <summary>
            /// CreateDate and ChangeDate are strings, so their format is whatever the writer chose.
            /// Comparing them as text orders them chronologically only when every writer uses the
            /// same sortable format.
            /// </summary>
            [DataMember]
            public string CreateDate
            {
                get { return this._createdate; }
                set { this._createdate = value; }
            }
            [DataMember]
            public string ChangeBy
            {
                get { return this._changeby; }
                set { this._changeby = value; }
            }
            [DataMember]
            public string ChangeDate
            {
                get { return this._changedate; }
                set { this._changedate = value; }
            }
        }
        #endregion
    }
}
