/*
 * Defines the XML shape of an exported color configuration: a ColorConfigurationExport root with a
 * product attribute, media families, a media catalog and special media entries. Each family
 * carries parameter details and print modes, and each print mode carries its parameters. Scalar
 * fields become attributes, and each list becomes a wrapper element holding named item elements,
 * so these names fix the format of the document that RestoreColorConfiguration receives.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData
{  
  public class MediaPrintModeDescriptor
  {
    [XmlAttribute("name")]
    public string Name;

    [XmlAttribute("description")]
    public string Description;

    [XmlAttribute("id")]
    public int Id;

    [XmlAttribute("factoryInstalled")]
    public bool FactoryInstalled;

    [XmlAttribute("defaultPrintMode")]
    public bool DefaultPrintMode;

    [XmlAttribute("enabled")]
    public bool Enabled;

    /// <summary>
    /// Unlike the family lists, these element names are lowercase, and changing them would stop
    /// existing documents from reading back.
    /// </summary>
    [XmlArray("parameters")]
    [XmlArrayItem("parameter")]
    public List<Parameter> Parameters;
  }

  public class MediaFamilyDescriptor
  {
    [XmlAttribute("name")]
    public string Name;

    [XmlAttribute("description")]
    public string Description;

    [XmlAttribute("id")]
    public int Id;

    [XmlAttribute("factoryInstalled")]
    public bool FactoryInstalled;

    [XmlAttribute("defaultMediaFamily")]
    public bool DefaultMediaFamily;
    
    [XmlArray("ParameterDetails")]
    [XmlArrayItem("ParameterDetail")]
    public List<ParameterDetail> ParameterDetails;

    [XmlArray("PrintModes")]
    [XmlArrayItem("PrintMode")]
    public List<MediaPrintModeDescriptor> Printmodes;
  }

  public class SpecialMediaDescriptor
  {
    /// <summary>
    /// XmlSerializer writes this enum in the attribute by member name.
    /// </summary>
    [XmlAttribute("id")]
    public SpecialMediaId Id;

    [XmlElement("Media")]
    public Media Media;
  }

  [XmlRoot("ColorConfigurationExport")]
  public class ColorConfigurationExport
  {
    [XmlAttribute("product")]
    public string Product;  // Product key

    [XmlArray("MediaFamilies")]
    [XmlArrayItem("MediaFamily")]
    public List<MediaFamilyDescriptor> MediaFamilies;

    [XmlArray("MediaCatalog")]
    [XmlArrayItem("Media")]
    public List<Media> MediaCatalog;

    [XmlArray("SpecialMediaCatalog")]
    [XmlArrayItem("SpecialMedia")]
    public List<SpecialMediaDescriptor> SpecialMediaCatalog;
  }
}
