namespace Administration.Data.Utility
{
    /// <summary>
    /// Marks a record property that is not a spreadsheet column: the import template, validation
    /// and export pass it over.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelIgnoreAttribute : Attribute
    {
    }
}
