/*
 * Stores preferences as XML in the settings folder. Load falls back to defaults on any read or
 * parse failure. Save writes a .tmp file first and only swaps it over settings.xml once
 * serialization has finished.
 */
using System;
using System.IO;
using System.Xml.Serialization;
namespace SecretCapture {
 public sealed class Preferences{
  public bool ShowPreview=true;
  public string LastSaveDirectory="";
  internal static Preferences Load(){try{using(var s=File.OpenRead(Path.Combine(Product.SettingsDirectory,"settings.xml")))return(Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(s);}catch(Exception){return new Preferences();}}
  internal void Save(){Directory.CreateDirectory(Product.SettingsDirectory);var destination=Path.Combine(Product.SettingsDirectory,"settings.xml");var temporary=destination+".tmp";using(var s=File.Create(temporary))new XmlSerializer(typeof(Preferences)).Serialize(s,this);if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination);}
 }
}
