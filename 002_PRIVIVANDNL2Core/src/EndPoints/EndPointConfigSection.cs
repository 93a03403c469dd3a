/*
 * Maps an app.config section to a list of name/value parameter elements, read through Parameters.
 */
using System.Configuration;

namespace PRIVIVAN.DNL2.Core.Config
{
    /// <summary>
    /// app.config section endPoints/&lt;EndPointClass&gt;: a list of &lt;add name=".." value=".."/&gt;.
    /// </summary>
    public class EndPointConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The empty property name together with IsDefaultCollection lets the add elements sit
        /// directly inside the section, with no wrapping collection element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public ParameterCollection Parameters
        {
            get { return (ParameterCollection)base[""]; }
        }
    }

    public class ParameterCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ParameterElement();
        }

        /// <summary>
        /// Name is the key the collection indexes and compares elements by, so lookups go by the
        /// name attribute.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ParameterElement)element).Name;
        }
    }

    public class ParameterElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("value", IsRequired = true)]
        public string Value
        {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }
}
