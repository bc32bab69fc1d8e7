/*
 * Carries three XML strings, unpacked from central's archive, into one import call.
 */
using System;

namespace Dravodor.UpdateProductDatabasePlugin.DTO
{
  public class HurtImportDTO
  {
    public String Towary { get; set; }
    public String TowaryKlasy { get; set; }
    public String Klasyfikacje { get; set; }
  }
}
