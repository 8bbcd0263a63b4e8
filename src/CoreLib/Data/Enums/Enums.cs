namespace RENRILIO.CoreLib.Data.Enums
{
    /// <summary>
    /// The order matters: TarantoolWriter sends the types up to Allergy.
    /// </summary>
    public enum RENRILIODataType
    {
        Protocol,
        Entity,
        Fact,
        DrugPanelDose,
        Allergy,
        Warning,
    }

    public enum RENRILIODataStatus
    {
        Valid,
        MarkedToDelete,
        Deleted,
        User,
        System,
    }

    /// <summary>
    /// Names of Tarantool's stored functions that add data.
    /// </summary>
    public enum AddDataFuncNames
    {
        renrilio_save_records,
    }
}
