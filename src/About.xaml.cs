/*
 * Fills the About window. The About constructor reads product details from an Informations
 * instance and copies them into labels. It then gives the stateless tab a ComponentData object as
 * its data context. Informations collects its strings in its own constructor by scanning the entry
 * assembly's custom attributes and matching each one by type name. A network deployment version,
 * when there is one, then replaces the file version.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace EasyBLE
{
	public partial class About
	{
		/// <summary>
		/// DataContext is set before InitializeComponent, so bindings in the markup see this window
		/// while the tree is built. The six labels are then filled by direct assignment, not by
		/// binding, so any value Informations could not find shows as an empty string.
		/// </summary>
		public About()
		{
		    DataContext = this;
            InitializeComponent();

            Informations myInformations = new Informations();
            LabelTitle.Content = myInformations.Title;
            LabelCompany.Content = myInformations.Company;
            LabelCopyright.Content = myInformations.Copyright;
            LabelTrademark.Content = myInformations.Trademark;
            LabelDescription.Content = myInformations.Description;
            LabelVersion.Content = myInformations.Version;

            // Becomes the data context of the tab assigned below. The license text comes from the
            // project's resources, not from assembly attributes.
            ComponentData cd = new ComponentData();
            cd.ComponentName = "stateless - A C# Hierarchical State Machine";
            cd.ComponentHttp = "http://code.google.com/p/stateless/";
            cd.ComponentLicense = "Apache License 2.0";
            cd.ComponentText = Properties.Resources.Apache_License_2_0;

            TabStateless.DataContext = cd;
		}    
	}
	
	public class Informations : DependencyObject
	{
        /// <summary>
        /// Each of the six values is a dependency property registered with an empty-string default,
        /// so an attribute the constructor does not find reads back as "" rather than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(Informations), new UIPropertyMetadata(""));
        public string Title
		{
			get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
		}

        public static readonly DependencyProperty CompanyProperty = DependencyProperty.Register("Company", typeof(string), typeof(Informations), new UIPropertyMetadata(""));
        public string Company
		{
			get { return (string)GetValue(CompanyProperty); }
            set { SetValue(CompanyProperty, value); }
		}
		
	    public static readonly DependencyProperty CopyrightProperty = DependencyProperty.Register("Copyright", typeof(string), typeof(Informations), new UIPropertyMetadata(""));
        public string Copyright
		{
			get { return (string)GetValue(CopyrightProperty); }
            set { SetValue(CopyrightProperty, value); }
		}
		
		public static readonly DependencyProperty TrademarkProperty = DependencyProperty.Register("Trademark", typeof(string), typeof(Informations), new UIPropertyMetadata(""));
        public string Trademark
		{
			get { return (string)GetValue(TrademarkProperty); }
            set { SetValue(TrademarkProperty, value); }
		}
		
		public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(Informations), new UIPropertyMetadata(""));
        public string Description
		{
			get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
		}
		
		public static readonly DependencyProperty VersionProperty = DependencyProperty.Register("Version", typeof(string), typeof(Informations), new UIPropertyMetadata(""));
        public string Version
		{
			get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
		}
        /// <summary>
        /// Reads the assembly that started the process, not the one holding this class, so the
        /// values are the application's own attributes. When GetEntryAssembly returns null, every
        /// property keeps its default.
        /// </summary>
        public Informations()
        {
            // read assembly attributes, all can be customized via project properties
            System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            if (Equals(entryAssembly, null)) return;

            object[] attributes = entryAssembly.GetCustomAttributes(true);
            if(null == attributes) return;

            foreach (System.Attribute attribute in attributes)
            {
                // Attribute.TypeId is by default the attribute's own type, so its ToString gives
                // the full type name compared here. An attribute type that overrides TypeId would
                // not match and would fall to the trace branch.
                if (attribute.TypeId.ToString().Equals("System.Reflection.AssemblyTitleAttribute"))
                {
                    Title = ((System.Reflection.AssemblyTitleAttribute)attribute).Title;
                }
                else if (attribute.TypeId.ToString().Equals("System.Reflection.AssemblyCompanyAttribute"))
                {
                    Company = ((System.Reflection.AssemblyCompanyAttribute)attribute).Company;
                }
                else if (attribute.TypeId.ToString().Equals("System.Reflection.AssemblyCopyrightAttribute"))
                {
                    Copyright = ((System.Reflection.AssemblyCopyrightAttribute)attribute).Copyright;
                }
                else if (attribute.TypeId.ToString().Equals("System.Reflection.AssemblyTrademarkAttribute"))
                {
                    Trademark = ((System.Reflection.AssemblyTrademarkAttribute)attribute).Trademark;
                }
                else if (attribute.TypeId.ToString().Equals("System.Reflection.AssemblyDescriptionAttribute"))
                {
                    Description = ((System.Reflection.AssemblyDescriptionAttribute)attribute).Description;
                }
                else if (attribute.TypeId.ToString().Equals("System.Reflection.AssemblyFileVersionAttribute"))
                {
                    // The file version is used, not the assembly version, and the deployment check
                    // below can still replace it.
                    Version = ((System.Reflection.AssemblyFileVersionAttribute)attribute).Version;
                }
                else
                {
                    // Attributes of any other type are only written to trace output.
                    Trace.WriteLine(attribute.TypeId.ToString());
                }
            }

            // get version information for ClickOnce deployed apps
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
               // Assigned last, so for a ClickOnce network deployment the deployment version wins
               // over the file version read above.
               Version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
        }
	}
    /// <summary>
    /// Plain holder without change notification, so its values must be set before it becomes a
    /// DataContext, as the About constructor does.
    /// </summary>
    class ComponentData
    {
        public string ComponentName { get; set; }
        public string ComponentHttp { get; set; }
        public string ComponentLicense { get; set; }
        public string ComponentText { get; set; }
    }

}
