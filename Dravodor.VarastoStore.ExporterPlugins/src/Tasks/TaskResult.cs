/*
 * Immutable result of an export task: the full path of the written file and the date read from its
 * XML, which is null when no date was parsed.
 */
using System;

namespace Dravodor.VarastoStore.ExporterPlugins.Tasks
{
    public class TaskResult
    {
        public TaskResult(string fileName, DateTime? data)
        {
            this.FileName = fileName;
            this.Data = data;
        }
        public string FileName { get; }
        public DateTime? Data { get; }
    }
}
