/*
 * Declares the database calls: a full or differential product XML export, and an import of three
 * XML parts, each with a command timeout.
 */
using System;

namespace Dravodor.UpdateProductDatabasePlugin.Repository
{
  public interface IUpdateProductDatabaseRepository
  {
    ProductDTO GetProductXml(int timeout);
    ProductDTO GetProductXmlDifferential(int timeout);
    Boolean HurtImport(DTO.HurtImportDTO dto, int timeout);
  }
}
