/*
 * Pairs a success flag with the product XML that one export query returned.
 */
using System;

namespace Dravodor.UpdateProductDatabasePlugin
{
  public class ProductDTO
  {
    public bool IsSuccess { get; set; }
    public String Xml { get; set; }
  }
}
