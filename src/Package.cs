/*
 * Data holder for a package entry: three string properties and three int values, named in
 * lowercase as they stand.
 */
using System.Xml.Serialization;
using System.Management;

namespace Zalrazo
{
  public class Package
  {
    public string root { get; set; }
    public string ver { get; set; }
    public string package { get; set; }
    public int size { get; set; }
    public int expanded { get; set; }
    public int files { get; set; }
  }
}
