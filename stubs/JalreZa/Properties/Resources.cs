// Stands in for the JalreZa framework: its texts.
namespace JalreZa.Properties
{
    public static class Resources
    {
        /// <summary>
        /// The message of a required value that is missing; {0} is the field's name.
        /// </summary>
        public static string ValueRequiredRule => "{0} is required.";
    }
}
