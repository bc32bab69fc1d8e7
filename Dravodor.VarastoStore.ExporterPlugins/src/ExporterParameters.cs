/*
 * Holds the options for one export run: which tasks to perform, the date range, the IsCentral and
 * CenyCalosciowe flags, and FTP connection and logging settings. Both constructors default Tasks
 * to the same six codes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.ExporterPlugins
{
    public class ExporterParameters
	{
		public bool IsCentral { get; set; }
		public List<string> Tasks { get; set; }        
		public bool CenyCalosciowe { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }

		public bool FtpLogInfo { get; set; } = false;
		public bool FtpLogDebug { get; set; } = false;
        public string FtpHost { get; set; }
        public int FtpPort { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public string FtpFolder { get; set; }
        public bool FtpPassiveMode { get; set; }

        public string FtpLibrary { get; set; } = "winscp";
        /// <summary>
        /// Newtonsoft uses this constructor, so missing or null tasks give the default list, while
        /// an explicit empty list is kept and names no tasks.
        /// </summary>
        [JsonConstructor]
        public ExporterParameters(List<string> tasks)
        {
            Tasks = tasks ?? new List<string>
            {
                "CE",
                "SPRZ",
				"PAYBACK",
                "SM",
                "ZAK",
				"DS"
			};
        }

		public ExporterParameters()
		{
			Tasks = new List<string>
			{
				"CE",
				"SPRZ",
				"PAYBACK",
				"SM",
				"ZAK",
				"DS"
			};
		}
	}
}
