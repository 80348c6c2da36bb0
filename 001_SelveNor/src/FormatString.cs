/*
 * Keeps a format mask's default text, set once by the constructor and read back unchanged through
 * DefaultValue.
 */
namespace SelveNor
{
    /// <summary>
    /// A translatable format mask.
    /// </summary>
    public class FormatString
    {
        private readonly string defaultValue;

        public FormatString(string defaultValue)
        {
            this.defaultValue = defaultValue;
        }

        public string DefaultValue
        {
            get { return this.defaultValue; }
        }
    }
}
