/*
 * Describes one package of a file: its path, its number out of the total, and its import.
 */
using System;

namespace Dravodor.VarastoStore.Model.PluginManagement.DTOs
{
    public class SendPostDataDto
    {
        public string FileToSendFullPath { get; set; }

        public int PackageNumber { get; set; }

        public int TotalPackages { get; set; }

        public Guid ImportId { get; set; }

    }
}
