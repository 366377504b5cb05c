namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// Describes the types that are possible for <see cref="ClientPlaceholder"/>s.
    /// </summary>
    /// <remarks>
    /// <para>Derived from <see cref="MFilesAPI.MFDataType"/> with extensions.</para>
    /// </remarks>
    public enum ExpansionContextType
    {
        /// <summary>
        /// Undefined value.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// No items.
        /// </summary>
        None = 1,

        /// <summary>
        /// Any type of item.
        /// </summary>
        /// <remarks>Not included in <see cref="MFilesAPI.MFDataType"/>.</remarks>
        Any = 2,

        /// <summary>
        /// Use the last value.
        /// </summary>
        /// <remarks>Not included in <see cref="MFilesAPI.MFDataType"/>.</remarks>
        PassThrough = 3,

        /// <summary>
        /// An M-Files object.
        /// </summary>
        Object = 4,

        /// <summary>
        /// A standard text.
        /// </summary>
        Text = 5,

        /// <summary>
        /// An integer.
        /// </summary>
        Integer = 6,

        /// <summary>
        /// A floating-point value.
        /// </summary>
        Float = 7,

        /// <summary>
        /// True or false.
        /// </summary>
        Boolean = 8,

        /// <summary>
        /// Date with time.
        /// </summary>
        Timestamp = 9,

        /// <summary>
        /// Date value.
        /// </summary>
        Date = 10,

        /// <summary>
        /// Time value.
        /// </summary>
        Time = 11,

        /// <summary>
        /// An item from a lookup.
        /// </summary>
        ValueListItem = 12,

        /// <summary>
        /// A user from the user database.
        /// </summary>
        UserAccount = 13,

        /// <summary>
        /// A user group from the user database.
        /// </summary>
        UserGroup = 14,

        /// <summary>
        /// Similar to object expansion, but respects the expansion value
        /// (<see cref="ClientPlaceholderOption.ExpansionValue"/>).
        /// </summary>
        File = 15,

        /// <summary>
        /// Similar to object expansion, where the value is that of the expanded
        /// property.
        /// </summary>
        PropertyValue = 16,
    }
}
