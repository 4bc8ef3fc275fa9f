namespace SMS.Provider.Constants
{
    /// <summary>
    /// Input type names for InputPropertyAttribute; const because they are used in attribute arguments.
    /// </summary>
    public static class TypesConstants
    {
        public const string STRING = "string";
        public const string BOOLEAN = "bool";
    }
}
