/*
 * Plain settings object for the example, marked for both XmlSerializer and DataContractSerializer
 * so ExampleConfigurationManager can store and load it and the cmdlets can pass it through the
 * pipeline.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ComponentModel;

namespace CALVERA.SharePoint.CacheRefresh.Examples.Configuration
{
    [XmlRoot("ExampleConfiguration", IsNullable = false)]
    [DataContract(Name = "ExampleConfiguration", Namespace = "http://schemas.contoso.example/cacherefresh")]
    [XmlType(Namespace = "contoso.example:cacherefresh")]
    [Serializable]
    public class ExampleConfiguration
    {
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor.
        /// </summary>
        public ExampleConfiguration() { }

        /// <summary>
        /// Getter and Setter for the Configuration Example Name
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        [DefaultValue("An Example Value")]
        public String ExampleConfigurationName { get; set; }

        /// <summary>
        ///  Getter and Setter for the Configuration Example Value 
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        [DefaultValue(1)]
        public Int32 ExampleConfigurationValue { get; set; }

        /// <summary>
        /// When unset it holds DateTime.MinValue, which EmitDefaultValue still writes out.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public DateTime ExampleConfigurationStartDate { get; set; }

        /// <summary>
        /// Stamped with DateTime.Now by the manager's Configuration setter and by the list event
        /// receiver before each save.
        /// </summary>
        [DataMember]
        public DateTime Modified { get; set; }

        [DataMember]
        public DateTime Created { get; set; }
    }
}
