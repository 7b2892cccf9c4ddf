namespace EasyBLE
{
    /// <summary>
    /// A tab showing one component's name, link, licence name and licence text, bound to its
    /// DataContext.
    /// </summary>
    public partial class LicenseTab
    {
        public LicenseTab()
        {
            InitializeComponent();
        }
    }
}
