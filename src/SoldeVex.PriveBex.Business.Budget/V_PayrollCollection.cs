/*
 * Holds one payroll budget line: a period, company, employee group, cost element, object, wage
 * type, cost center and amounts. Each property only reads or writes its own backing field, with no
 * validation and no calculation between them.
 */
namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// Setting NewAmount, PercentIncrease or AmountIncrease never updates the others. Any caller
    /// that needs them consistent must set each one itself.
    /// </summary>
    public class V_PayrollCollection
    {
        /// <summary>
        /// The period bounds are strings, so any text is stored as given. Sorting or comparing them
        /// works on the characters, not on dates.
        /// </summary>
        private string _DtPeriodStart;
        private string _DtPeriodEnd;
        /// <summary>
        /// All string fields start as null on a new instance until set.
        /// </summary>
        private string _CompanyID;
        private string _CompanyName;
        private string _EmpGroup;
        private string _CostElementGroupID;
        private string _CostElementGroupName;
        private string _CostElementID;
        private string _CostElementName;
        private string _ObjectType;
        private string _ObjectID;
        private string _ObjectDescription;
        private string _WageType;
        private string _WageTypeName;
        /// <summary>
        /// The decimal amounts start at 0, so an unset amount cannot be told apart from a real
        /// zero.
        /// </summary>
        private decimal _Basemount;
        private decimal _PercentIncrease;
        private decimal _NewAmount;
        private decimal _AmountIncrease;
        private decimal _BudgetAmount;
        private string _CostCenterGroup;
        private string _CostCenterGroupName;
        private string _CostCenter;
        private string _CostCenterName;
        /// <summary>
        /// Starts as false on a new instance.
        /// </summary>
        private bool _ReadFromTarif;

      /// <summary>
      /// Plain pass-through property, as are all that follow in this class.
      /// </summary>
      public string DtPeriodStart
        {
            get { return _DtPeriodStart; }
            set { _DtPeriodStart = value; }
        }
      public string DtPeriodEnd
      {
          get { return _DtPeriodEnd; }
          set { _DtPeriodEnd = value; }
      }
      public string CompanyID
      {
          get { return _CompanyID; }
          set { _CompanyID = value; }
      }
      public string CompanyName
      {
          get { return _CompanyName; }
          set { _CompanyName = value; }
      }
      public string EmpGroup
      {
          get { return _EmpGroup; }
          set { _EmpGroup = value; }
      }
      public string CostElementGroupID
      {
          get { return _CostElementGroupID; }
          set { _CostElementGroupID = value; }
      }
      public string CostElementGroupName
      {
          get { return _CostElementGroupName; }
          set { _CostElementGroupName = value; }
      }
      public string CostElementID
      {
          get { return _CostElementID; }
          set { _CostElementID = value; }
      }
      public string CostElementName
      {
          get { return _CostElementName; }
          set { _CostElementName = value; }
      }
      public string ObjectType
      {
          get { return _ObjectType; }
          set { _ObjectType = value; }
      }
      public string ObjectID
      {
          get { return _ObjectID; }
          set { _ObjectID = value; }
      }
      public string ObjectDescription
      {
          get { return _ObjectDescription; }
          set { _ObjectDescription = value; }
      }
      public string WageType
      {
          get { return _WageType; }
          set { _WageType = value; }
      }
      public string WageTypeName
      {
          get { return _WageTypeName; }
          set { _WageTypeName = value; }
      }
      public decimal Basemount
      {
          get { return _Basemount; }
          set { _Basemount = value; }
      }
      public decimal PercentIncrease
      {
          get { return _PercentIncrease; }
          set { _PercentIncrease = value; }
      }
      public decimal NewAmount
      {
          get { return _NewAmount; }
          set { _NewAmount = value; }
      }
      public decimal AmountIncrease
      {
          get { return _AmountIncrease; }
          set { _AmountIncrease = value; }
      }
      public decimal BudgetAmount
      {
          get { return _BudgetAmount; }
          set { _BudgetAmount = value; }
      }
      public string CostCenterGroup
      {
          get { return _CostCenterGroup; }
          set { _CostCenterGroup = value; }
      }
      public string CostCenterGroupName
      {
          get { return _CostCenterGroupName; }
          set { _CostCenterGroupName = value; }
      }
      public string CostCenter
      {
          get { return _CostCenter; }
          set { _CostCenter = value; }
      }
      public string CostCenterName
      {
          get { return _CostCenterName; }
          set { _CostCenterName = value; }
      }
      public bool ReadFromTarif
      {
          get { return _ReadFromTarif; }
          set { _ReadFromTarif = value; }
      }
      
    }
}
