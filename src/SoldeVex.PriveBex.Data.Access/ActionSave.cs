namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// Save actions. Clients send the number: 0 NoAction, 1 Insert / WithAdd / Save, 2 Update /
    /// WithoutAdd, 3 Delete / DeleteAndNew, 4 Default.
    /// </summary>
    public enum ActionSave
    {
        NoAction = 0,
        Insert = 1,
        Update = 2,
        Delete = 3,
        Default = 4,
        WithAdd = Insert,
        WithoutAdd = Update,
        DeleteAndNew = Delete,
        Save = WithAdd
    }
}
