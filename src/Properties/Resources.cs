/*
 * Gives typed access to one string of this assembly's EasyBLE.Properties.Resources table, looked
 * up by name on each read; a missing name gives null.
 */
namespace EasyBLE.Properties
{
    /// <summary>
    /// Reads the strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly System.Resources.ResourceManager ResourceManager =
            new System.Resources.ResourceManager("EasyBLE.Properties.Resources", typeof(Resources).Assembly);

        internal static string Apache_License_2_0
        {
            get { return ResourceManager.GetString("Apache_License_2_0"); }
        }
    }
}
