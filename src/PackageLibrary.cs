/*
 * Pairs a package name with a version string and has no behavior.
 */
using System;
using System.Xml.Serialization;
using System.Management;

namespace Zalrazo
{
  public class PackageLibrary
  {
    public string PackageName { get; set; }
    public string Version { get; set; }
  }
}
